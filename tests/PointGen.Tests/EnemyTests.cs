/*
 * Tests the plugin's changes to enemy HP and damage: the Maneater's HP scaling and adult damage,
 * the Sapsucker's weaker stats and egg values, and melee damage scaled by weapon with critical
 * hits. The `Enemy` helper sets HP and behaviour state before the first frame, so anything applied
 * at start sees those values. The `Holding` helper gives a fresh player a held item of the given
 * type.
 */
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;

namespace PointGen.Tests;

public class EnemyTests : PluginTest
{
    /// <summary>
    /// HP and state are set before `Step`, so a start-time HP multiplier scales the given value: 8
    /// HP at ×1.5 gives 12.
    /// </summary>
    private T Enemy<T>(int hp, int state = 0) where T : EnemyAI
    {
        var enemy = Spawn<T>(typeof(T).Name);
        enemy.enemyHP = hp;
        enemy.currentBehaviourStateIndex = state;
        EngineLoop.Step();
        return enemy;
    }

    private static PlayerControllerB Holding<T>() where T : GrabbableObject
    {
        var player = Spawn<PlayerControllerB>("Player");
        player.currentlyHeldObjectServer = Spawn<T>(typeof(T).Name);
        return player;
    }

    [Fact]
    public void ManeaterHpScalesAtStartAndAdultsTakeFullDamage()
    {
        Plugin.Cfg.ManeaterHPMult.Value = 1.5f;
        Plugin.Cfg.ManeaterDamageMult.Value = 2f;
        Plugin.Cfg.UseLocal();
        Assert.Equal(12, Enemy<CaveDwellerAI>(8).enemyHP);

        var adult = Enemy<CaveDwellerAI>(8, state: 1);
        adult.HitEnemyOnLocalClient(3);
        // An adult (state 1) takes 3 × 2 = 6 damage, so 12 HP drops to 6 and the next hit of 6
        // kills it.
        Assert.Equal(12 - 6, adult.enemyHP);
        adult.HitEnemyOnLocalClient(3);
        Assert.True(adult.isEnemyDead);

        var notOwner = Enemy<CaveDwellerAI>(4, state: 1);
        notOwner.IsOwner = false;
        notOwner.HitEnemyOnLocalClient(3);
        // A non-owner's 4 HP scales to 6, and a hit of 6 brings it to 0 without marking it dead.
        Assert.Equal((6 - 6, false), (notOwner.enemyHP, notOwner.isEnemyDead));

        var young = Enemy<CaveDwellerAI>(8);
        young.HitEnemyOnLocalClient(3);
        // A young Maneater in state 0 takes the plain 3 damage: 12 − 3 = 9.
        Assert.Equal(12 - 3, young.enemyHP);

        Plugin.Cfg.ManeaterFullDamage.Value = false;
        Plugin.Cfg.ManeaterHPMult.Value = 0.01f;
        Plugin.Cfg.UseLocal();
        adult = Enemy<CaveDwellerAI>(8, state: 1);
        // Even 8 × 0.01 leaves the adult with 1 HP, and with full damage off a hit of 3 costs it
        // only 1.
        Assert.Equal(1, adult.enemyHP);
        adult.enemyHP = 8;
        adult.HitEnemyOnLocalClient(3);
        Assert.Equal(7, adult.enemyHP);
    }

    [Fact]
    public void SapsuckerIsWeakerSlowerCloserToItsNestAndItsEggsWorthMore()
    {
        var bird = Enemy<GiantKiwiAI>(10);
        Assert.Equal((6, 0.75f, 12f, 15f),
            (bird.enemyHP, bird.chaseAccelerationMultiplier, bird.protectNestRadius, bird.pryOpenDoorAnimLength));
        var near = Spawn<PlayerControllerB>("Near", 5f);
        var far = Spawn<PlayerControllerB>("Far", 8f);
        Assert.False(bird.AttackIfThreatened(far, 10f));
        // The bird stands at x = 0, so with a radius of 10 passed in, the player at 5 is attacked
        // and the one at 8 is not.
        Assert.True(bird.AttackIfThreatened(near, 10f));

        bird.SpawnNestEggs();
        int[] doubled = bird.eggs.Select(e => e.scrapValue).ToArray();
        bird.SpawnEggsClientRpc(new[] { 50 });
        // Values that arrive through the client call are kept as sent: 50 stays 50.
        Assert.Equal(50, bird.eggs.Single().scrapValue);

        Plugin.Cfg.SapsuckerEnabled.Value = false;
        Plugin.Cfg.UseLocal();
        bird = Enemy<GiantKiwiAI>(10);
        Assert.Equal((10, 1f, 20f, 5f),
            (bird.enemyHP, bird.chaseAccelerationMultiplier, bird.protectNestRadius, bird.pryOpenDoorAnimLength));
        Assert.True(bird.AttackIfThreatened(far, 10f));
        bird.SpawnNestEggs();
        // With the feature off, the stats are the game's, the far player is attacked, and each egg
        // is worth half of what it was worth with the feature on.
        Assert.Equal(doubled, bird.eggs.Select(e => e.scrapValue * 2));
    }

    [Fact]
    public void MeleeHitsScaleByWeaponAndCritsOncePerFrame()
    {
        Plugin.Cfg.ShovelDamageMult.Value = 2f;
        Plugin.Cfg.KnifeDamageMult.Value = 0.1f;
        Plugin.Cfg.CritChance.Value = 0f;
        Plugin.Cfg.UseLocal();
        var enemy = Enemy<EnemyAI>(100);
        enemy.HitEnemyOnLocalClient(3, default, Holding<Shovel>());
        // A shovel doubles the damage: 3 becomes 6, so 100 drops to 94.
        Assert.Equal(94, enemy.enemyHP);
        enemy.HitEnemyOnLocalClient(3, default, Holding<KnifeItem>());
        // A knife at ×0.1 turns 3 into 0.3, yet the hit still removes 1 HP.
        Assert.Equal(93, enemy.enemyHP);
        enemy.HitEnemyOnLocalClient(3, default, Holding<GrabbableObject>());
        enemy.HitEnemyOnLocalClient(3);
        // Any other held item, and a hit with no player, deal the plain 3 each: 93 − 6 = 87.
        Assert.Equal(87, enemy.enemyHP);

        EngineLoop.Step();
        Plugin.Cfg.CritChance.Value = 1f;
        Plugin.Cfg.UseLocal();
        enemy.HitEnemyOnLocalClient(3, default, Holding<Shovel>());
        // A certain crit doubles the shovel's 6 to 12.
        Assert.Equal(87 - 12, enemy.enemyHP);
        Plugin.Cfg.CritChance.Value = 0f;
        Plugin.Cfg.UseLocal();
        enemy.HitEnemyOnLocalClient(3, default, Holding<Shovel>());
        // With the crit chance back at 0 in the same frame, the hit still crits. Only after the
        // next step does the shovel deal 6 again.
        Assert.Equal(75 - 12, enemy.enemyHP);
        EngineLoop.Step();
        enemy.HitEnemyOnLocalClient(3, default, Holding<Shovel>());
        Assert.Equal(63 - 6, enemy.enemyHP);
    }
}
