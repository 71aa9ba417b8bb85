/*
 * Applies Harmony patches that rebalance level generation, monsters, melee hits and mold
 * placement, and syncs their settings from host to clients. Balance caches each Artifice level's
 * original size and scrap range the first time it sees the level, so turning the option off
 * restores them. The generation patches change shared game data in a prefix and undo the temporary
 * part in a finalizer that runs even if the game method throws. Monster patches scale fields once
 * in Start postfixes and adjust arguments or HP around individual calls. ConfigSync needs a fixed
 * order: handlers are registered in StartOfRound.Awake, then the client asks for settings in
 * Start, and the host answers with a packet read back field by field in the same order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace PointGen
{
    /// <summary>Общие константы баланса.</summary>
    internal static class Balance
    {
        /// <summary>Id интерьера Mineshaft.</summary>
        public const int MineshaftId = 4;

        /// <summary>
        /// The name is matched as a case-insensitive substring, so any planet whose name contains
        /// "Artifice" counts; a null level or name gives false.
        /// </summary>
        public static bool IsArtifice(SelectableLevel level)
        {
            return level != null && level.PlanetName != null &&
                   level.PlanetName.IndexOf("Artifice", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Исходные значения (чтобы выключение настройки вернуло как на релизе).
        private static readonly Dictionary<SelectableLevel, float> OrigSize = new Dictionary<SelectableLevel, float>();
        /// <summary>
        /// Entries are keyed by level instance and written only once, so the first value seen stays
        /// the baseline even after this code has changed the level.
        /// </summary>
        private static readonly Dictionary<SelectableLevel, Vector2Int> OrigScrap = new Dictionary<SelectableLevel, Vector2Int>();

        /// <summary>Артифис: крупный/маленький размер за множителем. 1 = как на релизе.</summary>
        public static void ApplyArtificeSize(SelectableLevel level)
        {
            if (!IsArtifice(level)) return;
            // The cache must be filled before the field is changed; on later calls the field
            // already holds the modified multiplier and would no longer be the original.
            if (!OrigSize.ContainsKey(level)) OrigSize[level] = level.factorySizeMultiplier;

            SyncedSettings s = Plugin.Cfg.Active;
            // The value is set, not multiplied, so repeated calls do not stack. Example: enabled
            // with ArtificeSize 1.5 gives 1.5 every time; disabled gives back the cached value.
            level.factorySizeMultiplier = s.ArtificeEnabled ? s.ArtificeSize : OrigSize[level];
            Plugin.Debug("[Balance] Artifice size = " + level.factorySizeMultiplier);
        }

        /// <summary>Артифис: сколько лута спавнится (диапазон minScrap..maxScrap).</summary>
        public static void ApplyArtificeScrap(SelectableLevel level)
        {
            if (!IsArtifice(level)) return;
            // x keeps the original minScrap and y the original maxScrap.
            if (!OrigScrap.ContainsKey(level))
                OrigScrap[level] = new Vector2Int(level.minScrap, level.maxScrap);

            // The enable flag and scrap range here come from local config entries, while
            // ApplyArtificeSize reads Plugin.Cfg.Active.
            PointGenConfig cfg = Plugin.Cfg;
            if (cfg.ArtificeEnabled.Value)
            {
                // The clamps keep min at 0 or more and max at least min + 1. Example: config
                // 20..15 becomes 20..21, and a min of -5 becomes 0.
                level.minScrap = Math.Max(0, cfg.ArtificeMinScrap.Value);
                level.maxScrap = Math.Max(level.minScrap + 1, cfg.ArtificeMaxScrap.Value);
            }
            else
            {
                level.minScrap = OrigScrap[level].x;
                level.maxScrap = OrigScrap[level].y;
            }
            Plugin.Debug("[Balance] Artifice scrap = " + level.minScrap + ".." + level.maxScrap);
        }
    }

    /// <summary>Перед генерацией интерьера задаёт размер Артифиса и временно
    /// убирает Mineshaft из пула текущей луны, если есть другие варианты.</summary>
    [HarmonyPatch(typeof(RoundManager), "GenerateNewFloor")]
    internal static class InteriorPatch
    {
        /// <summary>
        /// __state carries each removed Mineshaft entry with its original rarity to Finalizer, so
        /// the pool change lasts only for this one GenerateNewFloor call.
        /// </summary>
        private static void Prefix(RoundManager __instance, out List<KeyValuePair<IntWithRarity, int>> __state)
        {
            // An out parameter must be set before any return or exception; null tells Finalizer
            // there is nothing to restore.
            __state = null;
            try
            {
                SelectableLevel level = __instance.currentLevel;
                // The size is set here so it is already in place when floor generation runs.
                Balance.ApplyArtificeSize(level);

                IntWithRarity[] flow = level != null ? level.dungeonFlowTypes : null;
                // With fewer than two entries there is nothing to fall back to, so the pool is
                // left alone.
                if (!Plugin.Cfg.Active.NoMineshaft || flow == null || flow.Length < 2) return;

                // Only entries that are not Mineshaft and have a positive weight are summed.
                // Example: {Mineshaft 100, other 0} sums to 0 and nothing changes; {Mineshaft 100,
                // other 30} sums to 30, so Mineshaft gets weight 0.
                int other = 0;
                foreach (IntWithRarity f in flow)
                    if (f != null && f.id != Balance.MineshaftId && f.rarity > 0) other += f.rarity;
                // This guard keeps the pool from ending up with every weight at zero.
                if (other <= 0) return;

                __state = new List<KeyValuePair<IntWithRarity, int>>();
                foreach (IntWithRarity f in flow)
                {
                    // Every entry with the Mineshaft id is zeroed, duplicates included, and each
                    // one is saved separately so all of them can be restored.
                    if (f != null && f.id == Balance.MineshaftId)
                    {
                        __state.Add(new KeyValuePair<IntWithRarity, int>(f, f.rarity));
                        f.rarity = 0;
                    }
                }
                if (__state.Count > 0)
                    Plugin.Debug("[Balance] Шахта убрана на " + level.PlanetName);
            }
            catch (Exception e) { Plugin.Log.LogError("[Balance] InteriorPatch: " + e); }
        }

        /// <summary>
        /// The finalizer runs even when GenerateNewFloor throws, so the shared IntWithRarity
        /// objects always get their weights back. Returning the incoming exception passes it on
        /// unchanged.
        /// </summary>
        private static Exception Finalizer(Exception __exception, List<KeyValuePair<IntWithRarity, int>> __state)
        {
            if (__state != null)
                foreach (KeyValuePair<IntWithRarity, int> entry in __state)
                    entry.Key.rarity = entry.Value;
            return __exception;
        }
    }

    /// <summary>Артифис: сколько лута спавнится и насколько он дороже.
    /// Множитель цены ставим в Prefix и возвращаем в Finalizer.</summary>
    [HarmonyPatch(typeof(RoundManager), "SpawnScrapInLevel")]
    internal static class ArtificeScrapPatch
    {
        /// <summary>
        /// -1 means nothing was changed. Finalizer restores the multiplier only when the saved
        /// value is 0 or more.
        /// </summary>
        private static void Prefix(RoundManager __instance, out float __state)
        {
            __state = -1f;
            try
            {
                SelectableLevel level = __instance.currentLevel;
                Balance.ApplyArtificeScrap(level);

                if (Plugin.Cfg.ArtificeEnabled.Value && Balance.IsArtifice(level))
                {
                    __state = __instance.scrapValueMultiplier;
                    // The value is multiplied, not set, so it builds on the round's current
                    // multiplier, with a floor of 0.1. Example: base 0.4 and config 2 give 0.8
                    // while scrap spawns, and 0.4 again afterwards.
                    __instance.scrapValueMultiplier *=
                        Math.Max(0.1f, Plugin.Cfg.ArtificeValueMult.Value);
                }
            }
            catch (Exception e) { Plugin.Log.LogError("[Balance] ArtificeScrapPatch: " + e); }
        }

        /// <summary>
        /// The original value is put back even if spawning throws, so the boost never carries over
        /// into later rounds.
        /// </summary>
        private static Exception Finalizer(Exception __exception, RoundManager __instance, float __state)
        {
            if (__state >= 0f) __instance.scrapValueMultiplier = __state;
            return __exception;
        }
    }

    /// <summary>Людоед (Maneater): множитель HP и полный урон по взрослому
    /// (с добиванием, если HP упало до нуля).</summary>
    [HarmonyPatch(typeof(CaveDwellerAI))]
    internal static class ManeaterPatch
    {
        /// <summary>
        /// HP is scaled once at spawn with no enable flag, and never drops below 1. Example: 4 ×
        /// 1.5 = 6, while 4 × 0.1 rounds to 0 and becomes 1.
        /// </summary>
        [HarmonyPatch("Start"), HarmonyPostfix]
        private static void StartPostfix(CaveDwellerAI __instance)
        {
            SyncedSettings s = Plugin.Cfg.Active;
            int before = __instance.enemyHP;
            __instance.enemyHP = Math.Max(1, Mathf.RoundToInt(before * s.ManeaterHPMult));
            Plugin.Debug("[Balance] Людоед HP " + before + " -> " + __instance.enemyHP);
        }

        /// <summary>
        /// This is a snapshot taken before HitEnemy runs, because the original method can change
        /// state and HP before the postfix sees them.
        /// </summary>
        private struct HitState
        {
            public bool AdultHit;
            public int HpBefore;
        }

        [HarmonyPatch("HitEnemy"), HarmonyPrefix]
        private static void HitPrefix(CaveDwellerAI __instance, out HitState __state)
        {
            // Состояние 0 — детёныш; взрослость запоминаем до вызова метода.
            __state = new HitState
            {
                AdultHit = __instance.currentBehaviourStateIndex != 0 &&
                           !__instance.inSpecialAnimation &&
                           !__instance.isEnemyDead,
                HpBefore = __instance.enemyHP
            };
        }

        /// <summary>
        /// The postfix removes fullDamage − 1 more HP, which counts one point as already dealt by
        /// HitEnemy. Example: force 3 and mult 2 give fullDamage 6 and extra 5. A force of 0 is
        /// treated as 1. With force 1 and mult 1, extra is 0 and nothing happens.
        /// </summary>
        [HarmonyPatch("HitEnemy"), HarmonyPostfix]
        private static void HitPostfix(CaveDwellerAI __instance, int force, HitState __state)
        {
            SyncedSettings s = Plugin.Cfg.Active;
            if (!s.ManeaterFullDamage || !__state.AdultHit) return;

            int fullDamage = Math.Max(1, Mathf.RoundToInt(Math.Max(1, force) * s.ManeaterDamageMult));
            int extra = fullDamage - 1;
            if (extra <= 0) return;

            __instance.enemyHP -= extra;
            Plugin.Debug("[Balance] Людоед получил " + fullDamage + " урона, HP " +
                         __state.HpBefore + " -> " + __instance.enemyHP);

            // The kill is forced only when HP before the hit was at least 2, so one point alone
            // would not have killed it, and only on the owner. Example: HpBefore 5 and fullDamage
            // 6 leave -1, so the kill is forced. With HpBefore 1 the original code handles the
            // death.
            if (__state.HpBefore - 1 > 0 && __instance.enemyHP <= 0 && __instance.IsOwner)
                __instance.KillEnemyOnOwnerClient(false);
        }
    }

    /// <summary>Дятел (Sapsucker): при включённой настройке — множители HP,
    /// разгона погони, радиуса защиты гнезда и дистанции агрессии, длительности
    /// взлома двери, а также цены яиц из гнезда.</summary>
    [HarmonyPatch(typeof(GiantKiwiAI))]
    internal static class SapsuckerPatch
    {
        /// <summary>
        /// This flag is static and shared by all instances. It is true only while SpawnNestEggs
        /// runs, so egg prices change only for RPCs sent from inside that call.
        /// </summary>
        private static bool _eggsPending;

        [HarmonyPatch("Start"), HarmonyPostfix]
        private static void StartPostfix(GiantKiwiAI __instance)
        {
            SyncedSettings s = Plugin.Cfg.Active;
            if (!s.SapsuckerEnabled) return;

            int before = __instance.enemyHP;
            __instance.enemyHP = Math.Max(1, Mathf.RoundToInt(before * s.SapsuckerHPMult));
            // These fields are multiplied once per instance in Start. SapsuckerAggroRangeMult also
            // scales aggroDistance on every AttackIfThreatened call.
            __instance.chaseAccelerationMultiplier *= s.SapsuckerChaseAccelMult;
            __instance.protectNestRadius *= s.SapsuckerAggroRangeMult;
            __instance.pryOpenDoorAnimLength *= s.SapsuckerDoorPryMult;
            Plugin.Debug("[Balance] Дятел HP " + before + " -> " + __instance.enemyHP +
                         ", разгон x" + s.SapsuckerChaseAccelMult +
                         ", радиус гнезда " + __instance.protectNestRadius.ToString("0.#"));
        }

        // Цены яиц меняем только в RPC, вызванном из SpawnNestEggs.

        [HarmonyPatch("SpawnNestEggs"), HarmonyPrefix]
        private static void SpawnEggsPrefix()
        {
            _eggsPending = true;
        }

        [HarmonyPatch("SpawnNestEggs"), HarmonyFinalizer]
        private static Exception SpawnEggsFinalizer(Exception __exception)
        {
            // The finalizer clears the flag even if SpawnNestEggs throws or never sends the RPC,
            // so a later RPC from elsewhere is not rescaled.
            _eggsPending = false;
            return __exception;
        }

        [HarmonyPatch("SpawnEggsClientRpc"), HarmonyPrefix]
        private static void EggRpcPrefix(int[] eggScrapValues)
        {
            if (!_eggsPending || eggScrapValues == null) return;
            // The flag is cleared on first use, so only the first RPC in each SpawnNestEggs call
            // is scaled, even when scaling ends up skipped.
            _eggsPending = false;

            // The multiplier has a floor of 0, and values within 0.001 of 1 are skipped. These
            // settings come from local config entries, not Active.
            float mult = Math.Max(0f, Plugin.Cfg.SapsuckerEggValueMult.Value);
            if (!Plugin.Cfg.SapsuckerEnabled.Value || Math.Abs(mult - 1f) < 0.001f)
                return;

            for (int i = 0; i < eggScrapValues.Length; ++i)
            {
                int before = eggScrapValues[i];
                // The array is changed in place before the RPC body runs, so that body sees the
                // new values. Example: 50 × 1.5 = 75, while 3 × 0 becomes 1.
                eggScrapValues[i] = Math.Max(1, Mathf.RoundToInt(before * mult));
                Plugin.Debug("[Balance] яйцо " + i + ": " + before + " -> " + eggScrapValues[i]);
            }
        }

        [HarmonyPatch("AttackIfThreatened"), HarmonyPrefix]
        private static void AggroPrefix(ref float aggroDistance)
        {
            SyncedSettings s = Plugin.Cfg.Active;
            if (!s.SapsuckerEnabled) return;

            // Only the argument for this call changes; nothing is stored, so the multiplier never
            // compounds across calls.
            aggroDistance *= s.SapsuckerAggroRangeMult;
        }
    }

    /// <summary>Удар по врагу (EnemyAI.HitEnemyOnLocalClient): множитель урона
    /// лопаты и ножа и шанс крита.</summary>
    [HarmonyPatch(typeof(EnemyAI), "HitEnemyOnLocalClient")]
    internal static class MeleePatch
    {
        /// <summary>
        /// The frame number and its crit result are shared by every hit on this client. All hits in
        /// the same frame, such as one swing hitting two enemies, get the same outcome.
        /// </summary>
        private static int _rollFrame = -1;
        private static bool _rollCrit;

		/// <summary>
		/// Only a held Shovel or KnifeItem is changed; hits with anything else, or with no player,
		/// keep their force.
		/// </summary>
		private static void Prefix(ref int force, GameNetcodeStuff.PlayerControllerB playerWhoHit)
        {
            if (playerWhoHit == null) return;

            GrabbableObject held = playerWhoHit.currentlyHeldObjectServer;
            if (held == null) return;

            SyncedSettings s = Plugin.Cfg.Active;

            float mult;
            if (held is Shovel) mult = s.ShovelDamageMult;
            else if (held is KnifeItem) mult = s.KnifeDamageMult;
            else return;

            // Крит бросается один раз за кадр: удар по нескольким врагам
            // сразу не даёт нескольких шансов.
            if (_rollFrame != Time.frameCount)
            {
                _rollFrame = Time.frameCount;
                // A chance of 0 or less never crits, and 0.25 crits on about one roll in four. The
                // roll happens only for shovel or knife hits, because other hits return earlier.
                _rollCrit = s.CritChance > 0f && UnityEngine.Random.value < s.CritChance;
            }
            if (_rollCrit) mult *= s.CritMultiplier;

            int before = force;
            // Example: force 1 with mult 1.5 and a ×2 crit gives 3; with mult 0.4 and no crit, 0.4
            // rounds to 0 and becomes 1.
            force = Math.Max(1, Mathf.RoundToInt(force * mult));
            if (force != before)
                Plugin.Debug("[Balance] " + held.GetType().Name + ": урон " + before + " -> " + force + (_rollCrit ? " (КРИТ)" : ""));
        }
    }

    /// <summary>Синхронизация настроек хост -> клиент.
    /// Пакет версионируется: при расхождении с хостом будет предупреждение
    /// в логе (иначе игроки молча получают разные здания).</summary>
    internal static class ConfigSync
    {
        private const string RequestMsg = "PointGen_Request";
        private const string SettingsMsg = "PointGen_Settings";
        /// <summary>
        /// This byte is written first in both packets. Clients discard a settings packet whose
        /// first byte does not match.
        /// </summary>
        private const byte ProtocolVersion = 7;

        /// <summary>
        /// The host registers only the request handler and clients only the settings handler, so
        /// each side handles just the message it expects.
        /// </summary>
        public static void Register()
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || nm.CustomMessagingManager == null) return;

            // Локальные настройки нужны ещё до ответа хоста. Иначе клиент,
            // чей запрос потерялся, навсегда остаётся со стандартными значениями.
            Plugin.Cfg.UseLocal();

            if (nm.IsServer)
            {
                nm.CustomMessagingManager.RegisterNamedMessageHandler(RequestMsg, OnRequest);
            }
            else
            {
                nm.CustomMessagingManager.RegisterNamedMessageHandler(SettingsMsg, OnSettings);
            }
        }

        /// <summary>
        /// Only a pure client sends the request; the host and a game with no network return at
        /// once. The payload is a single version byte, and OnRequest replies without reading it.
        /// </summary>
        public static void RequestFromHost()
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || nm.IsServer || !nm.IsClient || nm.CustomMessagingManager == null) return;

            using FastBufferWriter writer = new FastBufferWriter(1, Unity.Collections.Allocator.Temp);
            byte ver = ProtocolVersion;
            writer.WriteValueSafe(in ver);
            nm.CustomMessagingManager.SendNamedMessage(RequestMsg, NetworkManager.ServerClientId, writer);
            Plugin.Debug("[Sync] запросил настройки у хоста");
        }

        /// <summary>
        /// The reply goes only to the client that asked. The write order is the wire format:
        /// OnSettings reads the same fields in the same sequence, so every change must be made in
        /// both places.
        /// </summary>
        private static void OnRequest(ulong clientId, FastBufferReader reader)
        {
            NetworkManager nm = NetworkManager.Singleton;

            // Шлём настройки из конфига хоста, а не активные.
            SyncedSettings r = Plugin.Cfg.LocalSettings();

            using FastBufferWriter writer = new FastBufferWriter(256, Unity.Collections.Allocator.Temp, 4096);
            byte v = ProtocolVersion;
            writer.WriteValueSafe(in v);
            writer.WriteValueSafe(in r.Enabled);
            writer.WriteValueSafe(in r.RepeatCostGrowth);
            writer.WriteValueSafe(in r.FreeCopies);
            writer.WriteValueSafe(in r.NewRoomBonus);
            writer.WriteValueSafe(in r.MinWeightFactor);
            writer.WriteValueSafe(in r.CorridorPenaltyScale);
            // A null keyword list is sent as an empty string, so the client never reads null for
            // this field.
            writer.WriteValueSafe(r.CorridorKeywords ?? "");
            writer.WriteValueSafe(in r.FallbackAfterAttempts);
            writer.WriteValueSafe(in r.NoMineshaft);
            writer.WriteValueSafe(in r.ArtificeEnabled);
            writer.WriteValueSafe(in r.ArtificeSize);
            writer.WriteValueSafe(in r.ManeaterFullDamage);
            writer.WriteValueSafe(in r.ManeaterDamageMult);
            writer.WriteValueSafe(in r.ManeaterHPMult);
            writer.WriteValueSafe(in r.SapsuckerEnabled);
            writer.WriteValueSafe(in r.SapsuckerHPMult);
            writer.WriteValueSafe(in r.SapsuckerAggroRangeMult);
            writer.WriteValueSafe(in r.SapsuckerChaseAccelMult);
            writer.WriteValueSafe(in r.ShovelDamageMult);
            writer.WriteValueSafe(in r.KnifeDamageMult);
            writer.WriteValueSafe(in r.CritChance);
            writer.WriteValueSafe(in r.CritMultiplier);
            writer.WriteValueSafe(in r.CadaverEnabled);
            writer.WriteValueSafe(in r.CadaverGrowthMult);
            writer.WriteValueSafe(in r.CadaverSpreadMult);
            writer.WriteValueSafe(in r.CadaverInfectChanceMult);
            writer.WriteValueSafe(in r.CadaverInfectionSpeedMult);
            writer.WriteValueSafe(in r.SapsuckerDoorPryMult);
            writer.WriteValueSafe(in r.FoxNoShip);
            writer.WriteValueSafe(in r.FoxReleaseAfter);
            writer.WriteValueSafe(in r.FoxDropOnlyHeld);
            nm.CustomMessagingManager.SendNamedMessage(SettingsMsg, clientId, writer);
            Plugin.Debug("[Sync] отправил настройки клиенту " + clientId);
        }

        /// <summary>
        /// A version mismatch or any read error leaves the client on the local settings chosen in
        /// Register.
        /// </summary>
        private static void OnSettings(ulong senderId, FastBufferReader reader)
        {
            try
            {
                reader.ReadValueSafe(out byte ver);
                if (ver != ProtocolVersion)
                {
                    Plugin.Log.LogWarning("[Sync] у хоста другая версия PointGen (протокол " + ver + "), здания могут не совпасть!");
                    return;
                }

                SyncedSettings r = new SyncedSettings();
                reader.ReadValueSafe(out r.Enabled);
                reader.ReadValueSafe(out r.RepeatCostGrowth);
                reader.ReadValueSafe(out r.FreeCopies);
                reader.ReadValueSafe(out r.NewRoomBonus);
                reader.ReadValueSafe(out r.MinWeightFactor);
                reader.ReadValueSafe(out r.CorridorPenaltyScale);
                reader.ReadValueSafe(out r.CorridorKeywords);
                reader.ReadValueSafe(out r.FallbackAfterAttempts);
                reader.ReadValueSafe(out r.NoMineshaft);
                reader.ReadValueSafe(out r.ArtificeEnabled);
                reader.ReadValueSafe(out r.ArtificeSize);
                reader.ReadValueSafe(out r.ManeaterFullDamage);
                reader.ReadValueSafe(out r.ManeaterDamageMult);
                reader.ReadValueSafe(out r.ManeaterHPMult);
                reader.ReadValueSafe(out r.SapsuckerEnabled);
                reader.ReadValueSafe(out r.SapsuckerHPMult);
                reader.ReadValueSafe(out r.SapsuckerAggroRangeMult);
                reader.ReadValueSafe(out r.SapsuckerChaseAccelMult);
                reader.ReadValueSafe(out r.ShovelDamageMult);
                reader.ReadValueSafe(out r.KnifeDamageMult);
                reader.ReadValueSafe(out r.CritChance);
                reader.ReadValueSafe(out r.CritMultiplier);
                reader.ReadValueSafe(out r.CadaverEnabled);
                reader.ReadValueSafe(out r.CadaverGrowthMult);
                reader.ReadValueSafe(out r.CadaverSpreadMult);
                reader.ReadValueSafe(out r.CadaverInfectChanceMult);
                reader.ReadValueSafe(out r.CadaverInfectionSpeedMult);
                reader.ReadValueSafe(out r.SapsuckerDoorPryMult);
                reader.ReadValueSafe(out r.FoxNoShip);
                reader.ReadValueSafe(out r.FoxReleaseAfter);
                reader.ReadValueSafe(out r.FoxDropOnlyHeld);

                // Settings are applied only after every field has been read; a short or corrupt
                // packet throws first, so partial settings are never used.
                Plugin.Cfg.UseRemote(r);
                Plugin.Log.LogInfo("[Sync] настройки получены от хоста.");
            }
            catch (Exception e) { Plugin.Log.LogError("[Sync] не удалось прочитать настройки хоста: " + e); }
        }
    }
        
    /// <summary>Регистрация обработчиков — в StartOfRound.Awake,
    /// запрос настроек у хоста — в StartOfRound.Start.</summary>
    [HarmonyPatch(typeof(StartOfRound))]
    internal static class StartOfRoundPatch
    {
        [HarmonyPatch("Awake"), HarmonyPostfix]
        private static void AwakePostfix()
        {
            // The client's settings handler is registered here, before Start sends the request, so
            // it already exists when the reply arrives. Errors are logged so StartOfRound keeps
            // running.
            try { ConfigSync.Register(); }
            catch (Exception e) { Plugin.Log.LogError("[Sync] Register: " + e); }
        }

        // Клиент просит настройки у хоста только когда сеть уже готова.
        [HarmonyPatch("Start"), HarmonyPostfix]
        private static void StartPostfix()
        {
            try { ConfigSync.RequestFromHost(); }
            catch (Exception e) { Plugin.Log.LogError("[Sync] Request: " + e); }
        }
    }

    /// <summary>Cadaver Growths: множители шанса роста, шанса и скорости
    /// заражения; множитель распространения встраивается в GrowInTiles.</summary>
    [HarmonyPatch(typeof(CadaverGrowthAI))]
    internal static class CadaverPatch
    {
        /// <summary>
        /// These three multipliers are applied once per instance. The spread multiplier is not used
        /// here; SpreadFactor applies it on each GrowInTiles pass.
        /// </summary>
        [HarmonyPatch("Start"), HarmonyPostfix]
        private static void StartPostfix(CadaverGrowthAI __instance)
        {
            SyncedSettings s = Plugin.Cfg.Active;
            if (!s.CadaverEnabled) return;

            __instance.GrowthChancePerInterval *= s.CadaverGrowthMult;
            __instance.ChanceToInfectMultiplier *= s.CadaverInfectChanceMult;
            __instance.InfectionSpeedMultiplier *= s.CadaverInfectionSpeedMult;
            Plugin.Debug("[Fix] Cadaver: рост x" + s.CadaverGrowthMult +
                         ", распространение x" + s.CadaverSpreadMult +
                         ", шанс заражения x" + s.CadaverInfectChanceMult +
                         ", скорость заражения x" + s.CadaverInfectionSpeedMult);
        }

        // После Mathf.Clamp(float,float,float), которому передан baseSpreadChance,
        // домножаем результат на SpreadFactor().
        [HarmonyPatch("GrowInTiles"), HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> GrowTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = instructions.ToList();
            MethodInfo clamp = AccessTools.Method(typeof(Mathf), "Clamp",
                new Type[] { typeof(float), typeof(float), typeof(float) });
            FieldInfo spreadField = AccessTools.Field(typeof(CadaverGrowthAI), "baseSpreadChance");
            MethodInfo hook = AccessTools.Method(typeof(CadaverPatch), "SpreadFactor");
            int count = 0;
            // The search starts at 2 because it checks the instruction two before each Clamp call
            // for a load of baseSpreadChance.
            for (int i = 2; i < code.Count; ++i)
            {
                if (!code[i].Calls(clamp) || !code[i - 2].LoadsField(spreadField, false)) continue;

                // The inserted call pushes SpreadFactor() on top of the Clamp result, and Mul
                // replaces both with their product; i += 2 skips the two new instructions.
                code.Insert(i + 1, new CodeInstruction(OpCodes.Call, hook));
                code.Insert(i + 2, new CodeInstruction(OpCodes.Mul));
                ++count;
                i += 2;
            }
            // If nothing matched, the method is left unchanged and only the Start multipliers
            // apply.
            if (count == 0) Plugin.Log.LogWarning(
                "[Fix] Cadaver: не нашёл шанс распространения (игра обновилась?). Работают только остальные множители.");
            return code;
        }

        /// <summary>
        /// This is called on every patched pass, so it follows the current Active settings without
        /// patching again. It returns 1 when disabled, which makes the multiplication have no
        /// effect.
        /// </summary>
        public static float SpreadFactor()
        {
            SyncedSettings s = Plugin.Cfg.Active;
            return s.CadaverEnabled ? s.CadaverSpreadMult : 1f;
        }

    }

	/// <summary>Vain Shrouds: если стартовый узел плесени ближе к кораблю,
    /// чем MoldMinDistanceFromShip, хост переносит его на первый достаточно
    /// далёкий узел (или на самый далёкий из найденных).</summary>
    [HarmonyPatch(typeof(RoundManager), "GenerateNewLevelClientRpc")]
    internal static class MoldDistancePatch
    {
        /// <summary>
        /// The ref parameter lets the prefix change the start node before the RPC body uses it.
        /// </summary>
        private static void Prefix(RoundManager __instance, ref int moldStartPosition, int[] syncDestroyedMold)
        {
            try
            {
                float minDistance = Plugin.Cfg.MoldMinDistanceFromShip.Value;
                // Thresholds of 40 or less turn the move off, and a negative start position is
                // left alone.
                if (minDistance <= 40f || moldStartPosition < 0) return;
                if (!__instance.IsServer) return;
                // Уже уничтоженная плесень синхронизируется вместе с позицией — не трогаем.
                if (syncDestroyedMold != null && syncDestroyedMold.Length > 0) return;

                GameObject[] nodes = __instance.outsideAINodes;
                Transform ship = StartOfRound.Instance != null ? StartOfRound.Instance.shipLandingPosition : null;
                // The bounds check keeps nodes[moldStartPosition] from throwing below.
                if (nodes == null || nodes.Length == 0 || ship == null || moldStartPosition >= nodes.Length) return;

                Vector3 shipPosition = ship.position;
                if (Vector3.Distance(nodes[moldStartPosition].transform.position, shipPosition) >= minDistance) return;

                int replacement = moldStartPosition;
                // -1 makes the first non-null candidate the fallback. If every node is null, the
                // original index stays and the log shows -1.
                float replacementDistance = -1f;
                // Every node is visited once, starting after the current one and wrapping around,
                // with the start node checked last. The first node at least minDistance away wins;
                // otherwise the farthest one seen is used. Example: 5 nodes, start 3, order
                // 4,0,1,2,3.
                for (int offset = 1; offset <= nodes.Length; ++offset)
                {
                    int candidate = (moldStartPosition + offset) % nodes.Length;
                    if (nodes[candidate] == null) continue;

                    float distance = Vector3.Distance(nodes[candidate].transform.position, shipPosition);
                    if (distance >= minDistance) { replacement = candidate; replacementDistance = distance; break; }
                    if (distance > replacementDistance) { replacement = candidate; replacementDistance = distance; }
                }

                Plugin.Debug("[Fix] Vain Shrouds: узел #" + moldStartPosition +
                             " слишком близко к кораблю, перенёс на #" + replacement +
                             " (" + replacementDistance.ToString("0") + " м)");

                moldStartPosition = replacement;
                if (StartOfRound.Instance.currentLevel != null)
                {
                    // The level's own field is updated as well, so later reads of
                    // currentLevel.moldStartPosition match the moved node.
                    StartOfRound.Instance.currentLevel.moldStartPosition = replacement;
                }
            }
            catch (Exception e) { Plugin.Log.LogError("[Fix] MoldDistancePatch: " + e); }
        }
    }
}
