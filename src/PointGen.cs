/*
 * Makes repeated DunGen tiles rarer within a building and keeps the mod's settings in one place.
 * PointGenConfig binds every entry, removes stale keys from the file, and builds a clamped
 * SyncedSettings snapshot as Active; UseRemote can replace that snapshot with one from the host.
 * Before each table draw, the ChanceTablePatch prefix scales the weights of tile entries by
 * RoomPoints.Factor, the postfix counts the chosen tile, and the finalizer restores the original
 * weights. GenerateFloorPatch runs at every new floor: it clears the counts and subscribes to the
 * generator's status event. Each later generation attempt clears the counts again, and after too
 * many attempts the scaling is switched off.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using DunGen;
using HarmonyLib;
using UnityEngine;

namespace PointGen
{
    // ==================================================================
    //  КОНФИГ
    // ==================================================================
    public class PointGenConfig
    {
        // --- Rooms ---
        public readonly ConfigEntry<bool> RoomPointsEnabled;
        /// <summary>
        /// Factor raises 1 + this value to the number of extra copies. With 1.5 and one free copy,
        /// a second copy gets 1/2.5 = 0.4 and a third gets 1/6.25 = 0.16.
        /// </summary>
        public readonly ConfigEntry<float> RepeatCostGrowth;
        /// <summary>
        /// Clamped to at least 1 in LocalSettings. In Factor a tile counts as having extra copies
        /// once its placed count reaches this value, so with 1 the second copy is already
        /// penalised.
        /// </summary>
        public readonly ConfigEntry<int> FreeCopies;
        /// <summary>
        /// Used only for non-corridor tiles that have not been picked yet in the current attempt.
        /// Corridors with zero copies get a factor of exactly 1.
        /// </summary>
        public readonly ConfigEntry<float> NewRoomBonus;
        /// <summary>
        /// Final floor on the factor, applied after the corridor blend. LocalSettings clamps it to
        /// at least 0.0001, so a repeated tile's factor never reaches zero.
        /// </summary>
        public readonly ConfigEntry<float> MinWeightFactor;
        /// <summary>
        /// Blends a corridor's penalty toward 1: factor = 1 - scale × (1 - factor). For example,
        /// 0.4 with scale 0.15 becomes 1 - 0.15 × 0.6 = 0.91.
        /// </summary>
        public readonly ConfigEntry<float> CorridorPenaltyScale;
        /// <summary>
        /// IsCorridor tests each parsed keyword as a substring of the lowercased tile name.
        /// Changing this string clears the corridor cache on the next lookup.
        /// </summary>
        public readonly ConfigEntry<string> CorridorKeywords;
        /// <summary>
        /// Compared with the number of PreProcessing events since the floor began. With 3, fallback
        /// turns on at the fourth attempt; with 0 it never turns on.
        /// </summary>
        public readonly ConfigEntry<int> FallbackAfterAttempts;
        // --- Scrap ---
        public readonly ConfigEntry<bool> ScrapPointsEnabled;
        /// <summary>
        /// The scrap entries are bound here but never copied into SyncedSettings, so every game
        /// reads them from its own file.
        /// </summary>
        public readonly ConfigEntry<float> BudgetScale;
        public readonly ConfigEntry<float> LootRoomFraction;
        public readonly ConfigEntry<float> LootRoomBudgetMult;
        public readonly ConfigEntry<float> LootRoomWeightMult;
        public readonly ConfigEntry<float> ScrapCost;
        public readonly ConfigEntry<float> EmptyRoomBonus;
        public readonly ConfigEntry<float> OverBudgetWeight;
        // --- Fixes / v60 ---
        public readonly ConfigEntry<bool> NoMineshaft;
        /// <summary>
        /// Of the Artifice entries, only Enabled and MapSizeMultiplier are copied into the synced
        /// snapshot, the size clamped to at least 0.5. The scrap counts and the value multiplier
        /// stay local.
        /// </summary>
        public readonly ConfigEntry<bool> ArtificeEnabled;
        public readonly ConfigEntry<float> ArtificeSize;
        public readonly ConfigEntry<int> ArtificeMinScrap;
        public readonly ConfigEntry<int> ArtificeMaxScrap;
        public readonly ConfigEntry<float> ArtificeValueMult;
        public readonly ConfigEntry<bool> ManeaterFullDamage;
        public readonly ConfigEntry<float> ManeaterDamageMult;
        public readonly ConfigEntry<float> ManeaterHPMult;
        public readonly ConfigEntry<bool> SapsuckerEnabled;
        public readonly ConfigEntry<float> SapsuckerHPMult;
        public readonly ConfigEntry<float> SapsuckerAggroRangeMult;
        public readonly ConfigEntry<float> SapsuckerChaseAccelMult;
        /// <summary>
        /// Not copied into SyncedSettings; each game reads the egg value multiplier from its own
        /// file.
        /// </summary>
        public readonly ConfigEntry<float> SapsuckerEggValueMult;
        public readonly ConfigEntry<float> SapsuckerDoorPryMult;
        public readonly ConfigEntry<bool> FoxNoShip;
        public readonly ConfigEntry<float> FoxReleaseAfter;
        public readonly ConfigEntry<bool> FoxDropOnlyHeld;
        /// <summary>
        /// Bound under the local misc section and not copied into the synced snapshot.
        /// </summary>
        public readonly ConfigEntry<bool> FixGiftBox;
        public readonly ConfigEntry<float> ShovelDamageMult;
        public readonly ConfigEntry<float> KnifeDamageMult;
        public readonly ConfigEntry<float> CritChance;
        public readonly ConfigEntry<float> CritMultiplier;
        // --- Cadaver Bloom ---
        public readonly ConfigEntry<bool> CadaverEnabled;
        public readonly ConfigEntry<float> CadaverGrowthMult;
        public readonly ConfigEntry<float> CadaverSpreadMult;
        public readonly ConfigEntry<float> CadaverInfectChanceMult;
        public readonly ConfigEntry<float> CadaverInfectionSpeedMult;
        /// <summary>
        /// Neither this distance nor RemoveSavescumPenalty is copied into SyncedSettings; the other
        /// Cadaver Bloom entries are.
        /// </summary>
        public readonly ConfigEntry<float> MoldMinDistanceFromShip;
        public readonly ConfigEntry<bool> RemoveSavescumPenalty;
        // --- Visibility ---
        public readonly ConfigEntry<float> NightVisionRangeMult;
        public readonly ConfigEntry<float> NightVisionIntensityMult;
        public readonly ConfigEntry<float> FoggyWeatherMult;
        public readonly ConfigEntry<float> FogVisibilityMult;
        public readonly ConfigEntry<bool> RemoveIndoorFog;
        // --- Misc ---
        public readonly ConfigEntry<bool> RunInBackground;
        public readonly ConfigEntry<bool> CheapLogging;
        /// <summary>
        /// Read directly from the entry, not from Active, for example in RoomPoints.Reset to decide
        /// whether to build a summary.
        /// </summary>
        public readonly ConfigEntry<bool> DebugLog;

        /// <summary>
        /// Snapshot that room weighting reads through Plugin.Cfg.Active. It is set in the
        /// constructor, so it is never null afterwards, and each later assignment replaces it as a
        /// whole.
        /// </summary>
        public SyncedSettings Active { get; private set; }

        /// <summary>
        /// Each section and key pair is the identity of the entry in the file. Renaming either one
        /// creates a fresh entry with its default value and leaves the old line as an orphan, which
        /// RemoveOrphans then deletes.
        /// </summary>
        public PointGenConfig(ConfigFile cfg)
        {
            RoomPointsEnabled = cfg.Bind(
                "1. Rooms (sync from host)", "Enabled", true,
                "Система очков для комнат: чем чаще комната уже встречалась, "
                + "тем она 'дороже' и реже выпадает.");
            RepeatCostGrowth = cfg.Bind(
                "1. Rooms (sync from host)", "RepeatCostGrowth", 1.5f,
                "Насколько дорожает комната за каждую лишнюю копию. "
                + "Стоимость = (1 + X)^копий. 1.5 -> 2-я копия в 2.5 раза реже, 3-я в 6.25 раза.");
            FreeCopies = cfg.Bind(
                "1. Rooms (sync from host)", "FreeCopies", 1,
                "Сколько копий одной комнаты разрешено без штрафа.");
            NewRoomBonus = cfg.Bind(
                "1. Rooms (sync from host)", "NewRoomBonus", 1.5f,
                "Множитель шанса для комнат, которых ещё ни разу не было в этом здании.");
            MinWeightFactor = cfg.Bind(
                "1. Rooms (sync from host)", "MinWeightFactor", 0.02f,
                "Нижний предел множителя. Не ставь 0: генератору иногда нужна именно "
                + "эта комната, чтобы достроить здание.");
            CorridorPenaltyScale = cfg.Bind(
                "1. Rooms (sync from host)", "CorridorPenaltyScale", 0.15f,
                "Какую долю штрафа получают коридоры/лестницы "
                + "(0 = не штрафовать, 1 = как обычные комнаты).");
            CorridorKeywords = cfg.Bind(
                "1. Rooms (sync from host)", "CorridorKeywords",
                "hall,corridor,tunnel,stair,start,cap,connector",
                "Если имя тайла содержит одно из этих слов, он считается коридором.");
            FallbackAfterAttempts = cfg.Bind(
                "1. Rooms (sync from host)", "FallbackAfterAttempts", 3,
                "Защита от зависаний: если DunGen не смог собрать здание столько раз "
                + "подряд, штрафы за повторы отключаются до конца этой генерации. "
                + "0 = выключить защиту.");

            ScrapPointsEnabled = cfg.Bind(
                "2. Scrap (host only)", "Enabled", true,
                "Система очков для лута: у каждой комнаты свой бюджет, "
                + "лут растекается по зданию.");
            BudgetScale = cfg.Bind(
                "2. Scrap (host only)", "BudgetScale", 1.5f,
                "Бюджет комнаты = справедливая доля (лут луны / число комнат) x это значение. "
                + "Считается заново на каждой карте, так что работает одинаково "
                + "на маленьких и больших зданиях.");
            LootRoomFraction = cfg.Bind(
                "2. Scrap (host only)", "LootRoomFraction", 0.08f,
                "Доля комнат, которые станут 'лутовыми' (0.08 = примерно каждая "
                + "двенадцатая, минимум одна, если комнат 5+). 0 = без лутовых комнат.");
            LootRoomBudgetMult = cfg.Bind(
                "2. Scrap (host only)", "LootRoomBudgetMultiplier", 4f,
                "Во сколько раз бюджет лутовой комнаты больше обычной.");
            LootRoomWeightMult = cfg.Bind(
                "2. Scrap (host only)", "LootRoomWeightMultiplier", 5f,
                "Насколько охотнее лут идёт в лутовую комнату, пока у неё есть бюджет.");
            ScrapCost = cfg.Bind(
                "2. Scrap (host only)", "ScrapCost", 1f,
                "Сколько очков тратит один предмет.");
            EmptyRoomBonus = cfg.Bind(
                "2. Scrap (host only)", "EmptyRoomBonus", 2.5f,
                "Множитель шанса для комнат без лута.");
            OverBudgetWeight = cfg.Bind(
                "2. Scrap (host only)", "OverBudgetWeight", 0.08f,
                "Вес комнаты, которая уже потратила весь бюджет.");

            NoMineshaft = cfg.Bind(
                "3. Interiors (sync from host)", "RemoveMineshaft", true,
                "Убрать Шахту (v60): её шанс на всех лунах раздаётся Фабрике и Особняку, как в v56.");

            ArtificeEnabled = cfg.Bind(
                "4. Artifice", "Enabled", true,
                "Сделать Artifice снова эндгейм-луной.");
            ArtificeSize = cfg.Bind(
                "4. Artifice", "MapSizeMultiplier", 2f,
                "[sync] Размер здания. v56 = 2.0, сейчас 1.8.");
            ArtificeMinScrap = cfg.Bind(
                "4. Artifice", "MinScrap", 31,
                "[host] Мин. количество лута. v56 = 31, сейчас 26.");
            ArtificeMaxScrap = cfg.Bind(
                "4. Artifice", "MaxScrap", 37,
                "[host] Макс. количество лута. v56 = 37, сейчас 30.");
            ArtificeValueMult = cfg.Bind(
                "4. Artifice", "ScrapValueMultiplier", 1.15f,
                "[host] Множитель ценности лута на Artifice (1 = как в ванилле).");

            ManeaterFullDamage = cfg.Bind(
                "5. Maneater (sync from host)", "FullDamage", true,
                "Взрослый Людоед получает полный урон оружия, а не всегда 1 "
                + "(ванилла режет любой удар до 1).");
            ManeaterDamageMult = cfg.Bind(
                "5. Maneater (sync from host)", "DamageMultiplier", 1f,
                "Множитель урона по взрослому Людоеду.");
            ManeaterHPMult = cfg.Bind(
                "5. Maneater (sync from host)", "HPMultiplier", 1f,
                "Множитель здоровья Людоеда (1 = ванилла).");

            SapsuckerEnabled = cfg.Bind(
                "6. Sapsucker (sync from host)", "Enabled", true,
                "Ребаланс Гигантского дятла (Giant Sapsucker).");
            SapsuckerHPMult = cfg.Bind(
                "6. Sapsucker (sync from host)", "HPMultiplier", 0.6f,
                "Множитель здоровья. Меньше = проще убить.");
            SapsuckerAggroRangeMult = cfg.Bind(
                "6. Sapsucker (sync from host)", "AggroRangeMultiplier", 0.6f,
                "Множитель дистанции, с которой он кидается защищать гнездо "
                + "(<1 = подпускает ближе).");
            SapsuckerChaseAccelMult = cfg.Bind(
                "6. Sapsucker (sync from host)", "ChaseAccelerationMultiplier", 0.75f,
                "Как быстро он разгоняется в погоне (<1 = медленнее, проще убежать).");
            SapsuckerEggValueMult = cfg.Bind(
                "6. Sapsucker (sync from host)", "EggValueMultiplier", 2f,
                "[host] Множитель цены яиц. Ванилла: 40-70 у гнезда рядом с кораблём, "
                + "70-120 (иногда до 200) у дальнего.");
            SapsuckerDoorPryMult = cfg.Bind(
                "6. Sapsucker (sync from host)", "DoorBreakTimeMultiplier", 3f,
                "Во сколько раз дольше он вскрывает закрытую дверь корабля. 1 = ванилла.");

            FoxNoShip = cfg.Bind(
                "12. Kidnapper Fox (sync from host)", "NoShip", true,
                "Лиса не заходит в корабль и не охотится на тех, кто внутри.");
            FoxReleaseAfter = cfg.Bind(
                "12. Kidnapper Fox (sync from host)", "ReleaseAfterSeconds", 20f,
                "Через сколько секунд захвата лиса отпускает игрока. 0 = как в ванилле.");
            FoxDropOnlyHeld = cfg.Bind(
                "12. Kidnapper Fox (sync from host)", "DropOnlyHeldItem", true,
                "При захвате выпадает только предмет в руках, а не весь инвентарь.");
            FixGiftBox = cfg.Bind(
                "11. Misc (local)", "FixGiftBox", true,
                "Исправить ванильный баг: подарок, открытый вне корабля, давал ошибку, "
                + "и предмет из него мог зависнуть в воздухе у клиентов.");
            ShovelDamageMult = cfg.Bind(
                "7. Melee (sync from host)", "ShovelDamageMultiplier", 1f,
                "Базовый урон лопаты и знаков (Stop/Yield) по монстрам. 1 = ванилла.");
            KnifeDamageMult = cfg.Bind(
                "7. Melee (sync from host)", "KnifeDamageMultiplier", 1f,
                "Базовый урон ножа по монстрам. 1 = ванилла.");
            CritChance = cfg.Bind(
                "7. Melee (sync from host)", "CritChance", 0.15f,
                "Шанс тихого случайного крита лопатой/ножом (0.15 = 15%). "
                + "0 = выключить. По игрокам криты не проходят.");
            CritMultiplier = cfg.Bind(
                "7. Melee (sync from host)", "CritMultiplier", 2f,
                "Во сколько раз крит сильнее обычного удара.");

            CadaverEnabled = cfg.Bind(
                "8. Cadaver Bloom (sync from host)", "Enabled", true,
                "Ослабить Cadaver Bloom (v80).");
            CadaverGrowthMult = cfg.Bind(
                "8. Cadaver Bloom (sync from host)", "GrowthMultiplier", 0.5f,
                "Рост растений внутри комнаты. Вместе с SpreadMultiplier 0.5 x 0.5 "
                + "даёт примерно в 4 раза более медленное распространение.");
            CadaverSpreadMult = cfg.Bind(
                "8. Cadaver Bloom (sync from host)", "SpreadMultiplier", 0.5f,
                "Шанс перекинуться в соседнюю комнату.");
            CadaverInfectChanceMult = cfg.Bind(
                "8. Cadaver Bloom (sync from host)", "InfectChanceMultiplier", 0.5f,
                "Шанс подхватить заражение, стоя в растениях.");
            CadaverInfectionSpeedMult = cfg.Bind(
                "8. Cadaver Bloom (sync from host)", "InfectionSpeedMultiplier", 0.35f,
                "Скорость развития заражения. 0.35 = примерно в 3 раза дольше до цветения "
                + "(в соло ванилла и так даёт x0.45).");
            MoldMinDistanceFromShip = cfg.Bind(
                "9. Vain Shrouds / Fox (host only)", "MinDistanceFromShip", 90f,
                "Мин. расстояние от корабля до места, где начинают расти Vain Shrouds "
                + "(а с ними живёт Лиса). Ванилла = 40 м.");
            RemoveSavescumPenalty = cfg.Bind(
                "9. Vain Shrouds / Fox (host only)", "RemoveSavescumPenalty", true,
                "Убрать штраф за выход посреди дня: в ванилле с 5-го раза на луне "
                + "начинают расти Vain Shrouds.");

            NightVisionRangeMult = cfg.Bind(
                "10. Visibility (local)", "NightVisionRange", 1.5f,
                "Дальность 'ночного зрения' внутри зданий (в v80 её урезали). "
                + "1 = ванилла. Перезапусти лобби после изменения.");
            NightVisionIntensityMult = cfg.Bind(
                "10. Visibility (local)", "NightVisionBrightness", 1.5f,
                "Яркость 'ночного зрения' внутри зданий. 1 = ванилла.");
            FoggyWeatherMult = cfg.Bind(
                "10. Visibility (local)", "FoggyWeatherVisibility", 2f,
                "Видимость в туманную погоду. 2 = туман вдвое прозрачнее. 1 = ванилла.");
            FogVisibilityMult = cfg.Bind(
                "10. Visibility (local)", "AmbientFogVisibility", 1.5f,
                "Видимость в обычном тумане на лунах. 1 = ванилла.");
            RemoveIndoorFog = cfg.Bind(
                "10. Visibility (local)", "RemoveIndoorFog", true,
                "Убрать туман внутри зданий: случайное событие 'туман в здании' (2% в день, "
                + "20% при нашествии) и зональный туман внутри.");

            RunInBackground = cfg.Bind(
                "11. Misc (local)", "RunInBackground", true,
                "Игра продолжает работать после альт-таба. Иначе у хоста весь сервер замирает, "
                + "а на Steam Deck/Proton игра может 'зависнуть' после возврата.");
            CheapLogging = cfg.Bind(
                "11. Misc (local)", "CheapLogging", true,
                "Не собирать стек вызовов для обычных сообщений и предупреждений в логе. "
                + "Игра спамит сотнями предупреждений (особенно при генерации здания), и на "
                + "каждое Unity тратит время. Ошибки по-прежнему пишутся с полным стеком.");
            DebugLog = cfg.Bind(
                "99. Debug", "DebugLog", false,
                "Писать подробности в лог BepInEx.");

            // Runs after every Bind call, so only keys that no entry claimed are left in the
            // orphan set. Called earlier, it would also wipe the saved values of entries bound
            // after it.
            RemoveOrphans(cfg);
            // Fills Active from the local file so readers have settings before any host snapshot
            // arrives.
            UseLocal();
        }

        /// <summary>
        /// BepInEx не удаляет параметры, которые исчезли из кода, а складывает их
        /// в OrphanedEntries. Поэтому при обновлении файл конфига зарастал
        /// строками старых версий.
        /// </summary>
        private static void RemoveOrphans(ConfigFile cfg)
        {
            // Any failure here, including a missing property, only logs a warning and leaves the
            // file as it was.
            try
            {
                // The property is looked up by name through reflection. If it is not found, prop
                // is null, dict becomes null, and nothing is removed.
                var prop = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries");
                var dict = prop?.GetValue(cfg) as IDictionary;
                if (dict != null && dict.Count > 0)
                {
                    // The key names are copied before Clear so the log line can still list them
                    // afterwards.
                    var names = new List<string>();
                    foreach (var key in dict.Keys) names.Add(key.ToString());
                    dict.Clear();
                    // Saving rewrites the file from the remaining bound entries, which drops the
                    // orphan lines from disk.
                    cfg.Save();
                    Plugin.Log?.LogInfo($"[Config] удалены устаревшие параметры ({names.Count}): {string.Join(", ", names)}");
                }
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("[Config] не удалось почистить старые параметры: " + e.Message);
            }
        }

        /// <summary>
        /// Builds a new snapshot from the current entry values, clamping each number into a usable
        /// range. For example, FreeCopies 0 becomes 1, CorridorPenaltyScale 2 becomes 1, CritChance
        /// -0.1 becomes 0, and CritMultiplier 0.5 becomes 1. Entries not listed here are never
        /// synced.
        /// </summary>
        public SyncedSettings LocalSettings()
        {
            var s = new SyncedSettings
            {
                Enabled = RoomPointsEnabled.Value,
                RepeatCostGrowth = Math.Max(0f, RepeatCostGrowth.Value),
                FreeCopies = Math.Max(1, FreeCopies.Value),
                NewRoomBonus = Math.Max(0.01f, NewRoomBonus.Value),
                MinWeightFactor = Math.Max(0.0001f, MinWeightFactor.Value),
                CorridorPenaltyScale = Math.Max(0f, Math.Min(1f, CorridorPenaltyScale.Value)),
                CorridorKeywords = CorridorKeywords.Value,
                FallbackAfterAttempts = Math.Max(0, FallbackAfterAttempts.Value),

                NoMineshaft = NoMineshaft.Value,
                ArtificeEnabled = ArtificeEnabled.Value,
                ArtificeSize = Math.Max(0.5f, ArtificeSize.Value),
                ManeaterFullDamage = ManeaterFullDamage.Value,
                ManeaterDamageMult = Math.Max(0f, ManeaterDamageMult.Value),
                ManeaterHPMult = Math.Max(0.05f, ManeaterHPMult.Value),
                SapsuckerEnabled = SapsuckerEnabled.Value,
                SapsuckerHPMult = Math.Max(0.05f, SapsuckerHPMult.Value),
                SapsuckerAggroRangeMult = Math.Max(0.1f, SapsuckerAggroRangeMult.Value),
                SapsuckerChaseAccelMult = Math.Max(0.1f, SapsuckerChaseAccelMult.Value),
                ShovelDamageMult = Math.Max(0f, ShovelDamageMult.Value),
                KnifeDamageMult = Math.Max(0f, KnifeDamageMult.Value),
                CritChance = Math.Max(0f, Math.Min(1f, CritChance.Value)),
                CritMultiplier = Math.Max(1f, CritMultiplier.Value),
                CadaverEnabled = CadaverEnabled.Value,
                CadaverGrowthMult = Math.Max(0f, CadaverGrowthMult.Value),
                CadaverSpreadMult = Math.Max(0f, CadaverSpreadMult.Value),
                CadaverInfectChanceMult = Math.Max(0f, CadaverInfectChanceMult.Value),
                CadaverInfectionSpeedMult = Math.Max(0.01f, CadaverInfectionSpeedMult.Value),
                SapsuckerDoorPryMult = Math.Max(0.1f, SapsuckerDoorPryMult.Value),
                FoxNoShip = FoxNoShip.Value,
                FoxReleaseAfter = Math.Max(0f, FoxReleaseAfter.Value),
                FoxDropOnlyHeld = FoxDropOnlyHeld.Value,
            };
            // Parse runs on every snapshot before it becomes Active, here and in UseRemote, so
            // local and remote settings reach IsCorridor in the same prepared state.
            s.Parse();
            return s;
        }

        public void UseLocal() { Active = LocalSettings(); }
        /// <summary>
        /// Host values are used as received. Only Parse runs on them; the clamps in LocalSettings
        /// are not applied again.
        /// </summary>
        public void UseRemote(SyncedSettings s) { s.Parse(); Active = s; }
    }

    // ==================================================================
    //  ОЧКИ ДЛЯ КОМНАТ
    // ==================================================================
    internal static class RoomPoints
    {
        /// <summary>
        /// Number of times each tile prefab has been picked in the current generation attempt.
        /// Reset clears it, and Factor reads it to price the next draw.
        /// </summary>
        private static readonly Dictionary<GameObject, int> Placed = new Dictionary<GameObject, int>();
        /// <summary>
        /// Keyed by prefab and never cleared, so each object's Tile lookup happens once for the
        /// whole session.
        /// </summary>
        private static readonly Dictionary<GameObject, bool> TileCache = new Dictionary<GameObject, bool>();

        /// <summary>
        /// Проверяет, что объект - сам тайл DunGen. Результат запоминается,
        /// чтобы не искать компонент заново на каждом шаге генерации.
        /// </summary>
        public static bool IsTile(GameObject go)
        {
            if (go == null) return false;
            if (!TileCache.TryGetValue(go, out bool r))
            {
                // A prefab counts as a tile only if the Tile component is on its root object, not
                // on a child.
                r = go.GetComponent<Tile>() != null;
                TileCache[go] = r;
            }
            return r;
        }

        /// <summary>
        /// Corridor verdict for each prefab. It stays valid only while the keyword string in Active
        /// is the same one that was last seen.
        /// </summary>
        private static readonly Dictionary<GameObject, bool> CorridorCache =
            new Dictionary<GameObject, bool>();
        private static string _cachedKeywords;

        // Защита от зависаний DunGen.
        private static int _attempts;
        /// <summary>
        /// Once true, the prefix stops scaling weights and choices are no longer counted. Only
        /// BeginFloor clears it again.
        /// </summary>
        public static bool Fallback { get; private set; }

        /// <summary>
        /// Called from the GenerateNewFloor prefix. It starts the attempt count and the fallback
        /// state over, together with the counts.
        /// </summary>
        public static void BeginFloor()
        {
            _attempts = 0;
            Fallback = false;
            Reset("новый этаж");
        }

        /// <summary>OnGenerationStatusChanged(PreProcessing) срабатывает при каждом
        /// запуске генерации, в т.ч. при перезапусках DunGen внутри одной.</summary>
        private static void OnAttempt()
        {
            _attempts++;
            // The first attempt is normal, so only restarts are logged.
            if (_attempts > 1)
            {
                Plugin.Debug($"[Rooms] DunGen перезапускает генерацию, попытка #{_attempts}");
            }

            int limit = Plugin.Cfg.Active.FallbackAfterAttempts;
            // With a limit of 3, attempts 1 to 3 keep the penalties and attempt 4 sets Fallback.
            // The !Fallback check makes the warning appear once per floor.
            if (!Fallback && limit > 0 && _attempts > limit)
            {
                Fallback = true;
                Plugin.Log.LogWarning(
                    $"[Rooms] здание не собралось {limit} раз подряд — штрафы за повторы отключены до конца этой генерации.");
            }
        }

        public static void Reset(string reason)
        {
            // The summary string is built only when debug logging is on and there is something to
            // report.
            if (Placed.Count > 0 && Plugin.Cfg.DebugLog.Value)
                Plugin.Debug("[Rooms] сброс (" + reason + "). Было: " + Summary());
            Placed.Clear();
        }

        public static bool IsCorridor(GameObject go)
        {
            var s = Plugin.Cfg.Active;
            // Comparing strings by value clears the cache after a new host snapshot or a local
            // change brings different keywords. Stale verdicts from the old keywords are never
            // reused.
            if (_cachedKeywords != s.CorridorKeywords)
            {
                CorridorCache.Clear();
                _cachedKeywords = s.CorridorKeywords;
            }
            if (!CorridorCache.TryGetValue(go, out bool r))
            {
                string name = go.name.ToLowerInvariant();
                r = s.ParsedKeywords.Any(k => name.Contains(k));
                CorridorCache[go] = r;
            }
            return r;
        }

        /// <summary>
        /// Default trace (growth 1.5, one free copy, bonus 1.5, floor 0.02). An unused room gets
        /// 1.5 and an unused corridor gets 1. A room with 3 copies gets 1/2.5³ = 0.064. A room with
        /// 5 copies gets 1/97.66 ≈ 0.0102, which the floor raises to 0.02.
        /// </summary>
        public static float Factor(GameObject go)
        {
            var s = Plugin.Cfg.Active;
            Placed.TryGetValue(go, out int copies);
            bool corridor = IsCorridor(go);
            float factor;
            if (copies == 0)
            {
                factor = corridor ? 1f : s.NewRoomBonus;
            }
            else
            {
                // Keeps the exponent at zero or above. With FreeCopies 3 and one copy, extra =
                // max(0, -1) = 0, so the cost is 1 and the factor is 1.
                int extra = Math.Max(0, copies - s.FreeCopies + 1);
                float cost = Mathf.Pow(1f + s.RepeatCostGrowth, extra);
                factor = 1f / cost;
                if (corridor)
                    factor = 1f - s.CorridorPenaltyScale * (1f - factor);
            }
            return Mathf.Max(factor, s.MinWeightFactor);
        }

        /// <summary>
        /// A missing key reads as 0 copies, so the first pick stores 1.
        /// </summary>
        public static void RegisterChoice(GameObject go)
        {
            Placed.TryGetValue(go, out int copies);
            Placed[go] = copies + 1;
        }

        public static string Summary()
        {
            // Entries whose key is null are skipped, and the rest are listed from most to least
            // picked as "name xN".
            return string.Join(", ", Placed
                .Where(p => p.Key != null)
                .OrderByDescending(p => p.Value)
                .Select(p => $"{p.Key.name} x{p.Value}"));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void HookGenerator(RoundManager rm)
        {
            // Each generator instance is subscribed only once. A different instance gets its own
            // subscription, and the earlier one is not unsubscribed.
            var generator = rm.dungeonGenerator != null ? rm.dungeonGenerator.Generator : null;
            if (generator == null || generator == _hooked) return;
            generator.OnGenerationStatusChanged += OnStatusChanged;
            _hooked = generator;
        }

        private static DungeonGenerator _hooked;

        /// <summary>
        /// The event order matters. PreProcessing first counts the attempt and then clears the
        /// counts, and MainPath clears them once more. Every attempt therefore prices tiles from
        /// zero, while Fallback and the attempt count carry over between attempts.
        /// </summary>
        private static void OnStatusChanged(DungeonGenerator generator,
                                            GenerationStatus status)
        {
            if (status == GenerationStatus.PreProcessing) OnAttempt();
            if (status == GenerationStatus.PreProcessing ||
                status == GenerationStatus.MainPath)
            {
                Reset("попытка генерации: " + status);
            }
            else if (status == GenerationStatus.Complete)
            {
                Plugin.Debug("[Rooms] итог: " + Summary());
            }
        }
    }

    /// <summary>
    /// Patches every GetRandom overload of GameObjectChanceTable that returns a GameObjectChance.
    /// Weights are scaled only for the duration of one draw.
    /// </summary>
    [HarmonyPatch]
    internal static class ChanceTablePatch
    {
        /// <summary>
        /// Original main-path and branch-path weights of one entry, kept so the finalizer can
        /// restore them.
        /// </summary>
        struct Saved
        {
            public GameObjectChance Entry;
            public float Main, Branch;
        }

        private static IEnumerable<MethodBase> TargetMethods()
        {
            return AccessTools.GetDeclaredMethods(typeof(GameObjectChanceTable))
                .Where(m => m.Name == "GetRandom" && m.ReturnType == typeof(GameObjectChance))
                .Cast<MethodBase>();
        }

        private static void Prefix(GameObjectChanceTable __instance, out List<Saved> __state)
        {
            __state = null;
            // When the feature is off or fallback is on, __state stays null, and neither the
            // postfix nor the finalizer does anything.
            if (!Plugin.Cfg.Active.Enabled || RoomPoints.Fallback) return;
            var weights = __instance?.Weights;
            // With fewer than two entries, scaling cannot change which entry is drawn.
            if (weights == null || weights.Count < 2) return;

            bool any = false;
            foreach (var w in weights)
            {
                if (w != null && RoomPoints.IsTile(w.Value))
                {
                    any = true;
                    break;
                }
            }
            // Tables that contain no tile prefabs are left as they are, and their draws are not
            // counted.
            if (!any) return;

            // Only entries that get scaled are saved, so the finalizer restores exactly those and
            // nothing else.
            __state = new List<Saved>(weights.Count);
            foreach (var w in weights)
            {
                if (w == null || w.Value == null) continue;
                if (!RoomPoints.IsTile(w.Value)) continue;

                __state.Add(new Saved { Entry = w, Main = w.MainPathWeight, Branch = w.BranchPathWeight });
                // The main-path and branch-path weights get the same factor, so a tile's standing
                // drops the same way on both kinds of path.
                float k = RoomPoints.Factor(w.Value);
                w.MainPathWeight *= k;
                w.BranchPathWeight *= k;
            }
        }

        private static void Postfix(GameObjectChance __result, List<Saved> __state)
        {
            // Only draws from tables that the prefix actually scaled are counted. While fallback
            // is on, picks are neither weighted nor counted.
            if (__state == null || __result == null || __result.Value == null) return;
            RoomPoints.RegisterChoice(__result.Value);
        }

        /// <summary>
        /// Runs even if GetRandom throws, so the scaled weights never stay in the table. Without
        /// it, each draw would multiply the factor into the weights again. Returning __exception
        /// unchanged passes any error on to the caller.
        /// </summary>
        private static Exception Finalizer(Exception __exception, List<Saved> __state)
        {
            if (__state != null)
            {
                foreach (var s in __state)
                {
                    s.Entry.MainPathWeight = s.Main;
                    s.Entry.BranchPathWeight = s.Branch;
                }
            }
            return __exception;
        }
    }

    [HarmonyPatch(typeof(RoundManager), "GenerateNewFloor")]
    internal static class GenerateFloorPatch
    {
        private static void Prefix(RoundManager __instance)
        {
            // Runs before the generator is hooked, so the attempt count is already zero when the
            // first PreProcessing event arrives.
            RoomPoints.BeginFloor();
            // Any failure in the fog scan request is swallowed so it cannot stop floor generation.
            try { VolumeFogScanner.RequestScan(8f, 20f); } catch { }

            // If subscribing fails, the counts are cleared only once per floor, and fallback can
            // never turn on because OnAttempt is never called.
            try { RoomPoints.HookGenerator(__instance); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Не удалось подписаться на статус DunGen, сброс только по новому этажу: " + e.Message);
            }
        }
    }
}
