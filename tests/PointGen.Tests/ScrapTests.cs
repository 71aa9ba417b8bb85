/*
 * Spawns scrap in built-up levels and compares room spread, loot-room choice, Artifice budgets and
 * gift parenting with the options on and off. Level loads a scene whose rooms are Tiles 100 apart
 * along x, each holding its spawn points 1 apart, with map seed 7 fixed so runs repeat. SpawnScrap
 * frees every point and gives the round a new container before each run, so only that run's items
 * are counted.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace PointGen.Tests;

public class ScrapTests : PluginTest
{
    private RoundManager _round;

    /// <summary>A fresh level whose rooms (Tiles 100 m apart) hold the given numbers of spawn points.</summary>
    private void Level(string planet, int minScrap, int maxScrap, params int[] points)
    {
        SceneManager.LoadScene("Level", () =>
        {
            Spawn<StartOfRound>("StartOfRound").randomMapSeed = 7;
            _round = Spawn<RoundManager>("RoundManager");
            _round.currentLevel = new SelectableLevel { PlanetName = planet, minScrap = minScrap, maxScrap = maxScrap };
            _round.spawnedScrapContainer = new GameObject("Scrap").transform;
            for (int r = 0; r < points.Length; r++)
            {
                var room = Spawn<DunGen.Tile>("Room" + r, r * 100f);
                for (int p = 0; p < points[r]; p++) Spawn<RandomScrapSpawn>("Point", r * 100f + p, room.transform);
            }
        });
    }

    private GrabbableObject[] SpawnScrap()
    {
        // Points keep spawnUsed from the previous run, and clearing it lets a repeated spawn use
        // all of them again.
        foreach (var point in UnityEngine.Object.FindObjectsOfType<RandomScrapSpawn>()) point.spawnUsed = false;
        _round.spawnedScrapContainer = new GameObject("Scrap").transform;
        _round.SpawnScrapInLevel();
        return UnityEngine.Object.FindObjectsOfType<GrabbableObject>()
            .Where(g => g.transform.parent == _round.spawnedScrapContainer).ToArray();
    }

    /// <summary>
    /// Each room's count comes from its own SpawnScrap run, and an item's room is its x over 100
    /// truncated: a point at x 812 is room 8. This holds only while a room has fewer than 100
    /// points.
    /// </summary>
    private int[] ItemsPerRoom(int rooms) => Enumerable.Range(0, rooms)
        .Select(r => SpawnScrap().Count(i => (int)(i.transform.position.x / 100f) == r)).ToArray();

    [Fact]
    public void BudgetsSpreadTheScrapOverMoreRooms()
    {
        Assert.Contains("[Scrap] патч выбора точек спавна применён (1 мест).", Host.LoadLog);
        // With loot rooms off, nine rooms of 1 to 16 points are filled with the plugin's point
        // choice and then with it disabled. The totals must match, yet scrap must reach more rooms
        // and no room may hold as much as the busiest room in the disabled run.
        Plugin.Cfg.LootRoomFraction.Value = 0f;
        Level("41 Experimentation", 20, 24, 1, 1, 1, 2, 2, 3, 8, 12, 16);
        int[] spread = ItemsPerRoom(9);
        Plugin.Cfg.ScrapPointsEnabled.Value = false;
        int[] rolled = ItemsPerRoom(9);
        Assert.Equal(rolled.Sum(), spread.Sum());
        Assert.True(spread.Count(n => n > 0) > rolled.Count(n => n > 0), string.Join(",", spread) + " vs " + string.Join(",", rolled));
        Assert.True(spread.Max() < rolled.Max(), string.Join(",", spread) + " vs " + string.Join(",", rolled));
    }

    [Fact]
    public void LootRoomsFollowTheMapSeedAndTheSpreadIsListed()
    {
        Plugin.Cfg.DebugLog.Value = true;
        string LootRooms()
        {
            Level("41 Experimentation", 20, 24, 3, 4, 3, 5, 3, 6);
            string log = Host.Capture(() => SpawnScrap());
            Assert.Contains("[Scrap] комнат с лутом: ", log);
            // The one loot-room line is cut after its label, leaving a count followed by the room
            // names in brackets.
            return log.Split('\n').Single(l => l.Contains("лутовых комнат: ")).Split("лутовых комнат: ")[1].Trim();
        }
        string first = LootRooms();
        Assert.StartsWith("1 (Room", first);
        // The map seed is fixed, so a second identical level must name the same loot rooms.
        Assert.Equal(first, LootRooms());

        // Four rooms yield no loot room, and a zero fraction yields none even in six rooms.
        Level("41 Experimentation", 20, 24, 3, 4, 3, 5);
        Assert.Contains("лутовых комнат: 0 ()", Host.Capture(() => SpawnScrap()));

        Plugin.Cfg.LootRoomFraction.Value = 0f;
        Assert.Equal("0 ()", LootRooms());
    }

    [Fact]
    public void ArtificeScrapCountAndValueOnlyWhileEnabled()
    {
        Plugin.Cfg.ArtificeValueMult.Value = 2f;
        Level("85 Artifice", 26, 30, 3, 4, 3, 5, 3, 6);
        var level = _round.currentLevel;
        var items = SpawnScrap();
        // On spawn the Artifice budget is raised from 26-30 to 31-37. Every item value comes out
        // even and at least 40, while the round's global multiplier stays at 1.
        Assert.Equal((31, 37), (level.minScrap, level.maxScrap));
        Assert.InRange(items.Length, 31, 37);
        Assert.All(items, i => Assert.True(i.scrapValue % 2 == 0 && i.scrapValue >= 40, i.scrapValue.ToString()));
        Assert.Equal(1f, _round.scrapValueMultiplier);

        Plugin.Cfg.ArtificeEnabled.Value = false;
        items = SpawnScrap();
        // With Artifice disabled, the budget reads 26-30 again and the item count falls inside it.
        Assert.Equal((26, 30), (level.minScrap, level.maxScrap));
        Assert.InRange(items.Length, 26, 30);

        Plugin.Cfg.ArtificeEnabled.Value = true;
        Level("85 Artifice", 26, 30);
        // A level with no spawn points makes the spawn throw, and the multiplier must still read 1
        // afterwards.
        Assert.Throws<ArgumentOutOfRangeException>(() => _round.SpawnScrapInLevel());
        Assert.Equal(1f, _round.scrapValueMultiplier);
    }

    [Fact]
    public void GiftOpenedOutsideTheShipGoesUnderTheScrapContainer()
    {
        Level("41 Experimentation", 20, 24);
        var gift = Spawn<GiftBoxItem>("Gift");
        // With the fix on, a gift outside the ship is parented to the scrap container; with it
        // off, to null; and when it lies in the ship room, to the ship's transform.
        Assert.Same(_round.spawnedScrapContainer, gift.GetParentOfGiftObject());

        Plugin.Cfg.FixGiftBox.Value = false;
        Assert.Null(gift.GetParentOfGiftObject());

        Plugin.Cfg.FixGiftBox.Value = true;
        var ship = new GameObject("Ship").transform;
        var inShip = Spawn<GiftBoxItem>("Gift in ship", 0f, ship);
        inShip.isInShipRoom = true;
        Assert.Same(ship, inShip.GetParentOfGiftObject());
    }
}
