/*
 * Replaces the game's uniform choice of a scrap spawn point with a weighted one that steers items
 * toward rooms still short of their budget. The Harmony prefix on SpawnScrapInLevel calls
 * BeginLevel, which resets all static state and counts markers per room. The transpiler swaps the
 * list read that follows Random.Next for Pick, which gets the same list and rolled index. The
 * first Pick of a level runs PrepareBudgets, fixing the fair share and the loot rooms; every pick,
 * the first included, adds ScrapCost to its room's Spent tally, and the postfix logs the totals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PointGen;

/// <summary>
/// Размазывание лута по уровню: каждая комната получает бюджет хлама по своему числу
/// точек спавна, а точка выбирается по весам от недобора бюджета её комнаты.
///
/// Бюджет пропорционален доле комнаты (с поправкой в пределах 0.6..1.6 по корню
/// от числа точек). Часть комнат выбирается лутовыми: у них бюджет и вес выше.
/// </summary>
internal static class ScrapPoints
{
    // точка спавна -> ключ её комнаты
    private static readonly Dictionary<RandomScrapSpawn, UnityEngine.Object> TileOf = new();
    // ключ комнаты -> всего точек и сколько успели заполнить
    private static readonly Dictionary<UnityEngine.Object, int> PointsInTile = new();
    /// <summary>
    /// Sum of ScrapCost charged to each room by Pick. A room missing from this map has received
    /// nothing, which is how Pick applies EmptyRoomBonus and how LogResult counts empty rooms.
    /// </summary>
    private static readonly Dictionary<UnityEngine.Object, float> Spent = new();
    /// <summary>
    /// Keeps the fallback error to one log line per level; BeginLevel clears it.
    /// </summary>
    private static bool _loggedError;
    /// <summary>
    /// Makes PrepareBudgets run only on the first Pick after BeginLevel, so budgets stay fixed for
    /// the rest of the level.
    /// </summary>
    private static bool _budgetsReady;
    /// <summary>
    /// Expected items per weight unit, set by PrepareBudgets; it stays 1 until then.
    /// </summary>
    private static float _fairShare = 1f;
    // комнаты с повышенным бюджетом и весом
    private static readonly HashSet<UnityEngine.Object> LootRooms = new();

    /// <summary>
    /// Must run before the first Pick of a level. It drops the previous level's caches and rebuilds
    /// point counts from every marker now in the scene, so a room's count covers all its markers,
    /// not only those in a later list.
    /// </summary>
    public static void BeginLevel()
    {
        TileOf.Clear();
        PointsInTile.Clear();
        Spent.Clear();
        _loggedError = false;
        _budgetsReady = false;
        LootRooms.Clear();

        // считаем точки прямо из найденных на сцене маркеров
        foreach (RandomScrapSpawn sp in UnityEngine.Object.FindObjectsOfType<RandomScrapSpawn>())
        {
            // KeyFor also fills TileOf, so after this loop TileOf.Count is the number of markers
            // reported below.
            var key = KeyFor(sp);
            PointsInTile.TryGetValue(key, out int n);
            PointsInTile[key] = n + 1;
        }

        Plugin.Debug($"[Scrap] комнат с точками спавна: {PointsInTile.Count}, точек: {TileOf.Count}");
    }

    /// <summary>
    /// Resolves a marker's grouping key once per level and then returns it from the cache. A marker
    /// outside any DunGen Tile forms a one-point room of its own.
    /// </summary>
    private static UnityEngine.Object KeyFor(RandomScrapSpawn sp)
    {
        if (TileOf.TryGetValue(sp, out var cached)) return cached;

        // Tile ближайшего родителя; без родителя группируем по самому маркеру
        var tile = sp.GetComponentInParent<DunGen.Tile>();
        var key = tile != null ? (UnityEngine.Object)tile : sp;
        TileOf[sp] = key;
        return key;
    }

    private static void PrepareBudgets()
    {
        if (_budgetsReady) return;
        _budgetsReady = true;

        var cfg = Plugin.Cfg;
        var rm = RoundManager.Instance;
        var level = rm != null ? rm.currentLevel : null;

        // Each room is one weight unit below, or mult units if it is a loot room.
        int roomCount = Math.Max(1, PointsInTile.Count);
        // сколько предметов вообще наспавнит ваниль на этом уровне. Берём середину
        // разброса как прогноз, чтобы бюджеты не зависели от конкретного броска.
        float expected = level != null
            ? (level.minScrap + level.maxScrap) * 0.5f * (rm.scrapAmountMultiplier > 0 ? rm.scrapAmountMultiplier : 1f)
            : roomCount;

        // Loot rooms exist only with at least five rooms and a LootRoomFraction above 0. With 0.1
        // and 12 rooms, round(1.2) = 1; the Max keeps at least one when a positive fraction rounds to zero.
        int lootRoomCount = 0;
        if (roomCount >= 5 && cfg.LootRoomFraction.Value > 0f)
            lootRoomCount = Math.Max(1, Mathf.RoundToInt(roomCount * Mathf.Clamp01(cfg.LootRoomFraction.Value)));
        if (lootRoomCount > 0 && level != null)
        {
            // лутовые комнаты берём из комнат с тремя и более точками; если таких
            // мало - из самых больших
            var rng = new System.Random((StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0) + 7331);
            // The shuffle below is seeded from the map seed plus a fixed offset, so the same map
            // seed selects the same loot rooms. Candidates are rooms with three or more points.
            var candidates = PointsInTile.Where(p => p.Value >= 3).Select(p => p.Key).ToList();
            // When too few rooms qualify, the list is rebuilt from the rooms with the most points,
            // lootRoomCount of them.
            if (candidates.Count < lootRoomCount)
                candidates = PointsInTile.OrderByDescending(p => p.Value)
                    .Select(p => p.Key).Take(Math.Max(lootRoomCount, candidates.Count)).ToList();
            // порядок из Dictionary недетерминирован - сортируем перед выбором,
            // чтобы при том же сиде выбор шёл одинаково
            candidates = candidates.OrderBy(k => k.GetInstanceID()).ToList();
            // Fisher–Yates shuffle: position i swaps with a random j in [0, i], so every order is
            // equally likely; the first lootRoomCount entries become loot rooms.
            for (int i = candidates.Count - 1; i > 0; i--)
            {
                int j = rng.Next(0, i + 1);
                (candidates[i], candidates[j]) = (candidates[j], candidates[i]);
            }
            foreach (var k in candidates.Take(lootRoomCount)) LootRooms.Add(k);
        }

        float mult = cfg.LootRoomBudgetMult.Value;
        // Example: 20 rooms, 2 of them loot rooms, mult 2 gives 18 + 4 = 22 units; an expected 11
        // items then gives a fair share of 0.5. The Max below keeps the divisor at least 1.
        float weightUnits = roomCount - LootRooms.Count + LootRooms.Count * mult;
        _fairShare = expected / Math.Max(1f, weightUnits);

        Plugin.Debug($"[Scrap] ожидается ~{expected:0} предметов на {roomCount} комнат; доля на комнату {_fairShare:0.00}; " +
            $"лутовых комнат: {LootRooms.Count} ({string.Join(", ", LootRooms.Select(k => k != null ? k.name : "?"))})");
    }

    /// <summary>
    /// A room's target for Spent is the fair share times BudgetScale times a size factor, floored
    /// at 1, then times LootRoomBudgetMult for loot rooms. The size factor is sqrt(room points /
    /// mean points per room), clamped to 0.6..1.6. A room with 8 points against a mean of 2 gets
    /// sqrt(4) = 2, clamped to 1.6. An unknown key counts as one point.
    /// </summary>
    private static float Budget(UnityEngine.Object key)
    {
        var cfg = Plugin.Cfg;
        PointsInTile.TryGetValue(key, out int pts);
        // поправка бюджета по отношению числа точек комнаты к среднему по уровню
        float meanPoints = PointsInTile.Count > 0
            ? (float)PointsInTile.Values.Average()
            : 1f;
        float sizeFactor = Mathf.Clamp(Mathf.Sqrt(Math.Max(1, pts) / Math.Max(1f, meanPoints)), 0.6f, 1.6f);
        float b = Math.Max(1f, _fairShare * cfg.BudgetScale.Value * sizeFactor);

        if (LootRooms.Contains(key)) b *= cfg.LootRoomBudgetMult.Value;
        return b;
    }

    /// <summary>
    /// Подменяет ванильный выбор точки: равномерно брошенный игрой индекс rolledIndex
    /// переводится в точку по весам - каждой точке соответствует интервал в суммарной
    /// шкале, пропорциональный её весу. При сбое остаётся ванильный выбор.
    /// </summary>
    public static RandomScrapSpawn Pick(List<RandomScrapSpawn> list, int rolledIndex)
    {
        var cfg = Plugin.Cfg;
        // With no config, with the feature off, or with a single entry, the rolled index is used
        // unchanged.
        if (cfg == null || !cfg.ScrapPointsEnabled.Value || list == null || list.Count <= 1)
            return list[rolledIndex];

        // любой сбой здесь откатывается на ванильный выбор, а не валит раунд
        try
        {
            PrepareBudgets();
            int n = list.Count;
            var keys = new UnityEngine.Object[n];
            // Number of entries per room in this list, used to split a room's weight among its
            // points.
            var group = new Dictionary<UnityEngine.Object, int>();
            for (int i = 0; i < n; i++)
            {
                // пустые ссылки в списке не относятся ни к одной комнате
                keys[i] = list[i] != null ? KeyFor(list[i]) : null;
                // сколько точек каждой комнаты в списке - для нормировки весов
                if (keys[i] != null)
                {
                    group.TryGetValue(keys[i], out int c);
                    group[keys[i]] = c + 1;
                }
            }

            // вес точки тем выше, чем больше недобор бюджета её комнаты; вес комнаты
            // делится на число её точек, чтобы многоточечная комната не тянула лишнего
            float[] mass = new float[n];
            float total = 0;
            for (int i = 0; i < n; i++)
            {
                if (keys[i] == null) continue;
                var key = keys[i];
                Spent.TryGetValue(key, out var spent);
                float deficit = Budget(key) - spent;
                // бюджет исчерпан - остаётся базовый вес
                float w = deficit > 0 ? deficit : cfg.OverBudgetWeight.Value;
                // A room with nothing spent yet is boosted by EmptyRoomBonus, favouring rooms that
                // have no loot.
                if (spent <= 0) w *= cfg.EmptyRoomBonus.Value;
                // в лутовых комнатах вес при недоборе выше
                if (LootRooms.Contains(key) && deficit > 0) w *= cfg.LootRoomWeightMult.Value;
                // Example: budget 3 and spent 1 give a deficit of 2. With 4 of the room's points
                // in the list each gets 0.5, so the room weighs 2 in total whatever its point
                // count.
                float share = w / group[key];
                // уже занятые точки почти исключаем
                if (list[i].spawnUsed) share *= 0.01f;
                mass[i] = Mathf.Max(share, 0f);
                total += mass[i];
            }
            // If every weight is zero, for example when only null entries are present, the vanilla
            // pick stands.
            if (total <= 0) return list[rolledIndex];

            // берём центр интервала, а не его начало: бросок rolledIndex получен
            // равномерно в [0, n), и так деления индексов не смещены
            float point = (rolledIndex + 0.5f) / n * total;
            // Point = (rolledIndex + 0.5) / n * total. With n = 4, total 10 and rolledIndex 1 this
            // is 3.75, and the first entry whose running sum passes 3.75 wins. Chosen starts at
            // the last entry in case rounding leaves point at or past the final sum.
            int chosen = n - 1;
            float acc = 0f;
            for (int i = 0; i < n; i++)
            {
                acc += mass[i];
                if (point < acc) { chosen = i; break; }
            }

            // Charging the chosen room here is what moves later picks toward other rooms.
            if (keys[chosen] != null)
            {
                Spent.TryGetValue(keys[chosen], out float sv);
                Spent[keys[chosen]] = sv + cfg.ScrapCost.Value;
            }

            return list[chosen];
        }
        catch (Exception e)
        {
            if (!_loggedError)
            {
                Plugin.Log.LogError("[Scrap] ошибка, использую ванильный выбор: " + e);
                _loggedError = true;
            }
            return list[rolledIndex];
        }
    }

    /// <summary>
    /// Debug-only summary: rooms with points but no charge count as empty, loot rooms show their
    /// Spent, and all charged rooms are listed by Spent, highest first.
    /// </summary>
    public static void LogResult()
    {
        if (!Plugin.Cfg.DebugLog.Value) return;
        int empty = PointsInTile.Keys.Count(k => !Spent.ContainsKey(k));
        if (LootRooms.Count > 0)
            Plugin.Debug("[Scrap] в лутовых комнатах: " + string.Join(", ",
                LootRooms.Select(k => $"{(k != null ? k.name : "?")}={(Spent.TryGetValue(k, out var s) ? s : 0):0.#}")));
        Plugin.Debug($"[Scrap] комнат с лутом: {Spent.Count}, пустых комнат с точками спавна: {empty}. " +
            "Распределение: " + string.Join(", ", Spent.OrderByDescending(p => p.Value).Select(p => $"{(p.Key != null ? p.Key.name : "?")}={p.Value:0.#}")));
    }
}

/// <summary>
/// В RoundManager.SpawnScrapInLevel индекс точки берётся из Random.Next(int, int)
/// и идёт в список точек: чтение элемента списка подменяется на ScrapPoints.Pick,
/// который получает тот же список и тот же индекс.
/// </summary>
[HarmonyPatch(typeof(RoundManager), "SpawnScrapInLevel")]
internal static class ScrapSpawnPatch
{
    /// <summary>
    /// Resets the per-level state before the game starts choosing points. If this fails, the error
    /// is logged and spawning continues.
    /// </summary>
    private static void Prefix()
    {
        try { ScrapPoints.BeginLevel(); }
        catch (Exception e) { Plugin.Log.LogError("[Scrap] BeginLevel: " + e); }
    }

    /// <summary>
    /// Logging failures are ignored so they cannot affect the round.
    /// </summary>
    private static void Postfix()
    {
        try { ScrapPoints.LogResult(); } catch { }
    }

    // Ищем чтение элемента списка точек, индекс которого пришёл из Random.Next
    // напрямую или через локальную переменную.
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        // Every List<RandomScrapSpawn> indexer call whose index comes from Random.Next(int, int)
        // becomes a static call to Pick. The stack already holds the list and the index in the
        // order of Pick's parameters, so only the opcode and operand change.
        var codes = instructions.ToList();
        var getItem = AccessTools.PropertyGetter(typeof(List<RandomScrapSpawn>), "Item");
        var next = AccessTools.Method(typeof(System.Random), nameof(System.Random.Next), new[] { typeof(int), typeof(int) });
        var pick = AccessTools.Method(typeof(ScrapPoints), nameof(ScrapPoints.Pick));
        int replaced = 0;

        // Starts at 1 because IndexIsRandom reads the instruction before the indexer call.
        for (int i = 1; i < codes.Count; i++)
        {
            if (!codes[i].Calls(getItem)) continue;
            if (!IndexIsRandom(codes, i, next)) continue;
            codes[i].opcode = System.Reflection.Emit.OpCodes.Call;
            codes[i].operand = pick;
            replaced++;
        }

        if (replaced == 0)
            Plugin.Log.LogWarning("[Scrap] не нашёл выбор точки спавна в SpawnScrapInLevel (игра обновилась?). Распределение лута будет ванильным, генерация комнат работает.");
        else
            Plugin.Log.LogInfo($"[Scrap] патч выбора точек спавна применён ({replaced} мест).");

        return codes;
    }

    /// <summary>
    /// Accepts the call when the instruction just before it calls Next, or when it loads a local
    /// that was stored right after a Next call. The search walks from getItemIdx - 2 back to
    /// getItemIdx - 12, never below 1, so codes[j - 1] exists.
    /// </summary>
    private static bool IndexIsRandom(List<CodeInstruction> codes, int getItemIdx, System.Reflection.MethodInfo next)
    {
        var prev = codes[getItemIdx - 1];
        if (prev.Calls(next)) return true;

        // индекс мог быть сохранён в локальную переменную: ищем её запись сразу
        // после вызова Next в пределах нескольких инструкций
        int loc = LocalIndex(prev, load: true);
        if (loc < 0) return false;
        for (int j = getItemIdx - 2; j >= System.Math.Max(1, getItemIdx - 12); j--)
        {
            if (LocalIndex(codes[j], load: false) == loc && codes[j - 1].Calls(next))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Returns the local slot read (load true) or written (load false), or -1 for any other opcode.
    /// Short forms carry the slot in the opcode; long forms carry it in the operand, as a
    /// LocalBuilder or a raw number.
    /// </summary>
    private static int LocalIndex(CodeInstruction ci, bool load)
    {
        var op = ci.opcode;
        if (load)
        {
            if (op == System.Reflection.Emit.OpCodes.Ldloc_0) return 0;
            if (op == System.Reflection.Emit.OpCodes.Ldloc_1) return 1;
            if (op == System.Reflection.Emit.OpCodes.Ldloc_2) return 2;
            if (op == System.Reflection.Emit.OpCodes.Ldloc_3) return 3;
            if (op != System.Reflection.Emit.OpCodes.Ldloc && op != System.Reflection.Emit.OpCodes.Ldloc_S) return -1;
        }
        else
        {
            if (op == System.Reflection.Emit.OpCodes.Stloc_0) return 0;
            if (op == System.Reflection.Emit.OpCodes.Stloc_1) return 1;
            if (op == System.Reflection.Emit.OpCodes.Stloc_2) return 2;
            if (op == System.Reflection.Emit.OpCodes.Stloc_3) return 3;
            if (op != System.Reflection.Emit.OpCodes.Stloc && op != System.Reflection.Emit.OpCodes.Stloc_S) return -1;
        }
        return ci.operand switch
        {
            System.Reflection.Emit.LocalBuilder lb => lb.LocalIndex,
            int v => v,
            byte b => b,
            short s => s,
            _ => -1,
        };
    }
}
