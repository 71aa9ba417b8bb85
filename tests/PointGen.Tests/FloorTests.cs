/*
 * Tests the plugin's weighting of room draws during floor generation: fewer repeated rooms,
 * corridors penalised less than rooms, and tile weights restored afterwards. It also covers the
 * fallback to unweighted draws after repeated failures, leaving out the Mineshaft interior, and
 * the Artifice map size. The constructor builds a round on Experimentation with one interior and
 * six tiles, each weighted 1 on both paths. `Floor` switches the feature, applies the settings and
 * returns the tile names of one generated floor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DunGen;
using UnityEngine;
using Xunit;

namespace PointGen.Tests;

public class FloorTests : PluginTest
{
    private readonly RoundManager _round;

    public FloorTests()
    {
        Spawn<StartOfRound>("StartOfRound");
        _round = Spawn<RoundManager>("RoundManager");
        _round.currentLevel = Level("41 Experimentation", 1f, (0, 100));
        _round.dungeonGenerator = Spawn<RuntimeDungeon>("Dungeon");
        foreach (string name in new[] { "Hallway", "Kitchen", "Office", "Storage", "Boiler", "Vault" })
            Weights.Add(new GameObjectChance { Value = Spawn<Tile>(name).gameObject, MainPathWeight = 1f, BranchPathWeight = 1f });
    }

    private DungeonGenerator Generator => _round.dungeonGenerator.Generator;
    private List<GameObjectChance> Weights => Generator.TileTable.Weights;

    private static SelectableLevel Level(string name, float size, params (int id, int rarity)[] flows) => new SelectableLevel
    {
        PlanetName = name,
        factorySizeMultiplier = size,
        dungeonFlowTypes = flows.Select(f => new IntWithRarity { id = f.id, rarity = f.rarity }).ToArray()
    };

    /// <summary>
    /// `UseLocal` runs on every call, so a setting changed just before `Floor` takes effect for
    /// that floor.
    /// </summary>
    private List<string> Floor(bool enabled = true)
    {
        Plugin.Cfg.RoomPointsEnabled.Value = enabled;
        Plugin.Cfg.UseLocal();
        _round.GenerateNewFloor();
        return Generator.Floor.Select(t => t.name).ToList();
    }

    /// <summary>
    /// Counts extra copies of rooms, with hallways left out: Kitchen, Kitchen, Office gives 3 − 2 =
    /// 1.
    /// </summary>
    private static int RoomRepeats(List<string> floor)
    {
        var rooms = floor.Where(n => n != "Hallway").ToList();
        return rooms.Count - rooms.Distinct().Count();
    }

    [Fact]
    public void RepeatedRoomsAreRarerCorridorsKeepTheirWeightAndWeightsComeBack()
    {
        // A long floor of 40 tiles gives enough draws for repeats to show; the debug log adds the
        // summary line checked below.
        Generator.Length = 40;
        Plugin.Cfg.DebugLog.Value = true;
        List<string> weighted = null;
        string log = Host.Capture(() => weighted = Floor());
        var plain = Floor(enabled: false);
        Assert.True(RoomRepeats(weighted) < RoomRepeats(plain), $"{RoomRepeats(weighted)} vs {RoomRepeats(plain)}");
        Assert.Contains("[Rooms] итог: ", log);
        Assert.Contains("Hallway x" + weighted.Count(n => n == "Hallway"), log);
        // The weights are back at 1 once the floor is done.
        Assert.All(Weights, w => Assert.Equal((1f, 1f), (w.MainPathWeight, w.BranchPathWeight)));

        Plugin.Cfg.CorridorPenaltyScale.Value = 1f;
        var corridorsLikeRooms = Floor();
        // At the default corridor scale, hallways come up more often than when they are penalised
        // like rooms.
        Assert.True(weighted.Count(n => n == "Hallway") > corridorsLikeRooms.Count(n => n == "Hallway"));
    }

    [Fact]
    public void WeightsComeBackWhenTheDrawThrows()
    {
        Weights.Add(null);
        // A null entry makes the draw throw, and every other weight is still restored to 1.
        Assert.Throws<NullReferenceException>(() => Floor());
        Assert.All(Weights.Where(w => w != null), w => Assert.Equal((1f, 1f), (w.MainPathWeight, w.BranchPathWeight)));
    }

    [Fact]
    public void FallbackDrawsTheRestUnweightedForThatFloorOnly()
    {
        Generator.Length = 30;
        Generator.FailedAttempts = 5;
        List<string> fallback = null;
        string log = Host.Capture(() => fallback = Floor());
        // Five failed attempts bring exactly one fallback message, worded for three failures in a
        // row. After that, the floor matches the one drawn with the feature off.
        Assert.Single(log.Split('\n'), l => l.Contains("[Rooms] здание не собралось 3 раз подряд"));
        Assert.Equal(Floor(enabled: false), fallback);

        // A limit of 0 turns the fallback off.
        Plugin.Cfg.FallbackAfterAttempts.Value = 0;
        log = Host.Capture(() => fallback = Floor());
        Assert.DoesNotContain("не собралось", log);
        Assert.NotEqual(Floor(enabled: false), fallback);

        Generator.FailedAttempts = 0;
        // Once the failures are cleared, the weighted floor differs again, so the fallback held
        // for that floor only.
        Assert.NotEqual(Floor(enabled: false), Floor());
    }

    [Fact]
    public void MineshaftIsLeftOutWhileAnotherInteriorCanBeDrawn()
    {
        _round.currentLevel = Level("20 Adamance", 1f, (Balance.MineshaftId, 100), (1, 30));
        var drawn = new HashSet<int>();
        for (int seed = 0; seed < 20; seed++)
        {
            StartOfRound.Instance.randomMapSeed = seed;
            Floor();
            drawn.Add(_round.currentDungeonType);
        }
        // Across 20 seeds, the Mineshaft entry (rarity 100) is never picked while interior 1
        // (rarity 30) is available. Its rarity reads 100 again afterwards.
        Assert.Equal(new[] { 1 }, drawn);
        Assert.Equal(100, _round.currentLevel.dungeonFlowTypes[0].rarity);

        Plugin.Cfg.NoMineshaft.Value = false;
        Assert.Contains(Enumerable.Range(0, 20).Select(seed =>
        {
            StartOfRound.Instance.randomMapSeed = seed;
            Floor();
            return _round.currentDungeonType;
        }), id => id == Balance.MineshaftId);

        Plugin.Cfg.NoMineshaft.Value = true;
        // When every other interior has rarity 0, the Mineshaft is still drawn.
        _round.currentLevel = Level("20 Adamance", 1f, (Balance.MineshaftId, 100), (1, 0));
        Floor();
        Assert.Equal(Balance.MineshaftId, _round.currentDungeonType);
    }

    [Fact]
    public void ArtificeIsGeneratedAtItsMapSize()
    {
        var artifice = Level("85 Artifice", 1.8f, (0, 100));
        _round.currentLevel = artifice;
        // Artifice is raised from a size multiplier of 1.8 to 2 on the level itself, giving 20
        // tiles instead of 18.
        Assert.Equal(20, Floor().Count);
        Assert.Equal(2f, artifice.factorySizeMultiplier);

        Plugin.Cfg.ArtificeEnabled.Value = false;
        Assert.Equal(18, Floor().Count);
        Assert.Equal(1.8f, artifice.factorySizeMultiplier);

        Plugin.Cfg.ArtificeEnabled.Value = true;
        _round.currentLevel = Level("7 Dine", 1.8f, (0, 100));
        // Other maps at 1.8 keep their size.
        Assert.Equal(18, Floor().Count);
    }
}
