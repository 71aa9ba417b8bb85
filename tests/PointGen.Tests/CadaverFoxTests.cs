/*
 * Tests the plugin's changes to the Cadaver growth and the bush fox, first with the default
 * settings and then with each feature switched off. A config value is changed and `UseLocal` is
 * called before the next object is spawned. The `Hunt` helper sets up a fox already targeting a
 * player who holds a shovel, with a knife in a second slot. `PluginTest` gives each test a fresh
 * scene and fresh defaults.
 */
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;

namespace PointGen.Tests;

public class CadaverFoxTests : PluginTest
{
    [Fact]
    public void CadaverGrowsSpreadsAndInfectsSlower()
    {
        // `Host.LoadLog` is the output captured when the plugin first loaded, so this checks that
        // the Cadaver patch reported no missing target.
        Assert.DoesNotContain("[Fix] Cadaver: не нашёл", Host.LoadLog);
        var growth = Spawn<CadaverGrowthAI>("Growth");
        // `Awake` already ran in `AddComponent`, and this frame runs `Start`; the values are read
        // only after both.
        EngineLoop.Step();
        // The defaults give a growth chance of 0.2, an infect-chance multiplier of 0.5 and an
        // infection speed multiplier of 0.35.
        Assert.Equal((0.2f, 0.5f, 0.35f), (growth.GrowthChancePerInterval, growth.ChanceToInfectMultiplier, growth.InfectionSpeedMultiplier));
        growth.GrowthChancePerInterval = 0.4f;
        growth.GrowInTiles();
        // A chance of 0.4 set on the growth comes out as a `spreadChance` of 0.2, compared to 5
        // decimal places.
        Assert.Equal(0.2f, growth.spreadChance, 5);

        Plugin.Cfg.CadaverEnabled.Value = false;
        Plugin.Cfg.UseLocal();
        growth = Spawn<CadaverGrowthAI>("Growth");
        EngineLoop.Step();
        // With the feature off, the set chance of 0.4 is kept and both multipliers stay at 1, so
        // the spread is 0.4 too.
        Assert.Equal((0.4f, 1f, 1f), (growth.GrowthChancePerInterval, growth.ChanceToInfectMultiplier, growth.InfectionSpeedMultiplier));
        growth.GrowInTiles();
        Assert.Equal(0.4f, growth.spreadChance, 5);
    }

    /// <summary>
    /// The fox starts in state 1 with the player as its target, and the player stands `distance`
    /// units away along x. One half-second frame lets the fox act on that setup.
    /// </summary>
    private static (BushWolfEnemy fox, PlayerControllerB player) Hunt(float distance = 1f, bool stunnable = true)
    {
        var fox = Spawn<BushWolfEnemy>("Fox");
        fox.enemyType.canBeStunned = stunnable;
        fox.currentBehaviourStateIndex = 1;
        var player = Spawn<PlayerControllerB>("Player", distance);
        // The shovel is both slot 0 and the held item; the knife in slot 1 is carried but not
        // held.
        player.ItemSlots[0] = player.currentlyHeldObjectServer = Spawn<Shovel>("Shovel");
        player.ItemSlots[1] = Spawn<KnifeItem>("Knife");
        player.isHoldingObject = true;
        fox.targetPlayer = player;
        EngineLoop.Step(0.5f);
        return (fox, player);
    }

    [Fact]
    public void GrabDropsOnlyTheItemInHand()
    {
        var (fox, player) = Hunt();
        Assert.Same(player, fox.draggingPlayer);
        // After the grab only the knife is left, so only the held shovel was dropped.
        Assert.Equal(new[] { "Knife" }, player.ItemSlots.Where(i => i != null).Select(i => i.name));

        Plugin.Cfg.FoxDropOnlyHeld.Value = false;
        Plugin.Cfg.UseLocal();
        (fox, player) = Hunt();
        Assert.Same(player, fox.draggingPlayer);
        // With `FoxDropOnlyHeld` off, every slot is emptied.
        Assert.All(player.ItemSlots, Assert.Null);
    }

    [Fact]
    public void LongDragLetsThePlayerGo()
    {
        var (fox, _) = Hunt();
        // This is 39 half-second steps, about 19.5 s after the grab frame in `Hunt`. Three more
        // steps (21 s) lead to a release, so the default release time falls between these two
        // points.
        Frames(19.5f);
        Assert.NotNull(fox.draggingPlayer);
        Frames(1.5f);
        Assert.Null(fox.draggingPlayer);
        Assert.True(fox.stunNormalizedTimer > 0f);

        (fox, _) = Hunt(stunnable: false);
        // A fox that can't be stunned still lets go after 21 s, and goes back to state 0 instead
        // of being stunned.
        Frames(21f);
        Assert.Equal((null, 0), (fox.draggingPlayer, fox.currentBehaviourStateIndex));

        // A release time of 0 turns the release off, so the fox is still dragging after 30 s.
        Plugin.Cfg.FoxReleaseAfter.Value = 0f;
        Plugin.Cfg.UseLocal();
        (fox, _) = Hunt();
        Frames(30f);
        Assert.NotNull(fox.draggingPlayer);
    }

    [Fact]
    public void FoxBacksOffFromTheShipAtMostEveryTwoSeconds()
    {
        // The player stands 100 units away, so the fox is far from the player while the ship check
        // runs.
        var (fox, player) = Hunt(distance: 100f);
        player.isInHangarShipRoom = true;
        EngineLoop.Step(0.5f);
        Assert.Equal(0, fox.currentBehaviourStateIndex);
        fox.currentBehaviourStateIndex = 1;
        // One second (two steps) after being set back to state 1, the fox stays in state 1. After
        // 2.5 s in all it backs off again, which matches at most one back-off every two seconds.
        Frames(1f);
        Assert.Equal(1, fox.currentBehaviourStateIndex);
        Frames(1.5f);
        Assert.Equal(0, fox.currentBehaviourStateIndex);

        (fox, _) = Hunt(distance: 100f);
        // The fox itself being inside the ship also makes it back off.
        fox.isInsidePlayerShip = true;
        EngineLoop.Step(0.5f);
        Assert.Equal(0, fox.currentBehaviourStateIndex);

        // With `FoxNoShip` off, a player in the ship room doesn't push the fox out of state 1.
        Plugin.Cfg.FoxNoShip.Value = false;
        Plugin.Cfg.UseLocal();
        (fox, player) = Hunt(distance: 100f);
        player.isInHangarShipRoom = true;
        EngineLoop.Step(0.5f);
        Assert.Equal(1, fox.currentBehaviourStateIndex);
    }
}
