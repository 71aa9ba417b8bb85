/*
 * Checks lighting and fog changes on night vision, weather fog, reverb-zone fog, the indoor fog
 * event and Volume fog profiles, each compared with its option off. Most cases set a value, call
 * the game method or step the engine, then read the result. The Volume case also checks timing.
 * Profiles found after a scene load or a new floor are thinned only after a delay, and each
 * profile only once.
 */
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;
using Xunit;

namespace PointGen.Tests;

public class VisibilityTests : PluginTest
{
    [Fact]
    public void NightVisionIsWidenedOncePerLight()
    {
        var player = Spawn<PlayerControllerB>("Player");
        player.nightVision = Spawn<Light>("Night vision");
        player.nightVision.range = 10f;
        player.nightVision.intensity = 100f;
        player.SetNightVisionEnabled(false);
        // Two calls still widen 10 and 100 only once, to 15 and 150.
        player.SetNightVisionEnabled(false);
        Assert.Equal((15f, 150f), (player.nightVision.range, player.nightVision.intensity));

        player.nightVision = Spawn<Light>("HD night vision");
        var hd = player.nightVision.gameObject.AddComponent<HDAdditionalLightData>();
        hd.range = 10f;
        hd.intensity = 100f;
        // With HDAdditionalLightData present, its range and intensity are widened instead, and the
        // plain Light's range is left at 0.
        player.SetNightVisionEnabled(false);
        Assert.Equal((15f, 150f, 0f), (hd.range, hd.intensity, player.nightVision.range));
    }

    [Fact]
    public void FoggyWeatherAndZoneFogAreThinner()
    {
        var time = Spawn<TimeOfDay>("TimeOfDay");
        time.foggyWeather = Spawn<LocalVolumetricFog>("Weather fog");
        time.currentWeatherVariable = 20f;
        time.currentLevelWeather = LevelWeatherType.Foggy;
        // A weather variable of 20 gives a mean free path of 40, and a later switch to rainy
        // leaves it at 40.
        time.SetWeatherBasedOnVariables();
        Assert.Equal(40f, time.foggyWeather.parameters.meanFreePath);
        time.currentLevelWeather = LevelWeatherType.Rainy;
        time.SetWeatherBasedOnVariables();
        Assert.Equal(40f, time.foggyWeather.parameters.meanFreePath);

        AudioReverbTrigger Zone(bool inside, bool fog = true)
        {
            var zone = Spawn<AudioReverbTrigger>("Zone");
            zone.insideLighting = inside;
            if (fog) zone.localFog = Spawn<LocalVolumetricFog>("Zone fog");
            return zone;
        }
        var (indoor, outdoor, bare) = (Zone(true), Zone(false), Zone(false, fog: false));
        // The step runs the zones' updates. Indoor fog is switched off at amount 1, outdoor fog is
        // raised to 1.5, and a zone without fog keeps true and 1.
        EngineLoop.Step();
        Assert.Equal((false, 1f), (indoor.toggleLocalFog, indoor.fogEnabledAmount));
        Assert.Equal((true, 1.5f), (outdoor.toggleLocalFog, outdoor.fogEnabledAmount));
        Assert.Equal((true, 1f), (bare.toggleLocalFog, bare.fogEnabledAmount));
        Plugin.Cfg.RemoveIndoorFog.Value = false;
        indoor = Zone(true);
        EngineLoop.Step();
        // With indoor fog kept, a new indoor zone is treated like an outdoor one.
        Assert.Equal((true, 1.5f), (indoor.toggleLocalFog, indoor.fogEnabledAmount));
    }

    [Fact]
    public void IndoorFogEventIsTurnedOff()
    {
        var round = Spawn<RoundManager>("RoundManager");
        round.indoorFogChance = 1f;
        round.indoorFog = Spawn<LocalVolumetricFog>("Indoor fog");
        round.indoorFog.gameObject.SetActive(false);
        // A fog chance of 1 makes the event certain, yet the fog stays inactive until the option
        // is turned off.
        round.RefreshEnemiesList();
        Assert.False(round.indoorFog.gameObject.activeSelf);
        Plugin.Cfg.RemoveIndoorFog.Value = false;
        round.RefreshEnemiesList();
        Assert.True(round.indoorFog.gameObject.activeSelf);
    }

    private static Fog Volume(string name)
    {
        // Each call puts a new profile at mean free path 100 behind a spawned Volume and returns
        // its Fog for later checks.
        var fog = new Fog { meanFreePath = new FloatParameter(100f) };
        var profile = new VolumeProfile { name = name };
        profile.components.Add(fog);
        Spawn<Volume>(name).sharedProfile = profile;
        return fog;
    }

    [Fact]
    public void VolumeFogIsScannedAfterSceneLoadsAndFloorsOncePerProfile()
    {
        Frames(25f);
        Fog moon = null;
        RoundManager round = null;
        SceneManager.LoadScene("Moon", () =>
        {
            moon = Volume("Moon");
            round = Spawn<RoundManager>("RoundManager");
            round.currentLevel = new SelectableLevel { dungeonFlowTypes = new[] { new IntWithRarity { id = 0, rarity = 1 } } };
            round.dungeonGenerator = Spawn<DunGen.RuntimeDungeon>("Dungeon");
            round.dungeonGenerator.Generator.TileTable.Weights.Add(new DunGen.GameObjectChance
                { Value = Spawn<DunGen.Tile>("Room").gameObject, MainPathWeight = 1f, BranchPathWeight = 1f });
        });
        // After Frames(0.5) the moon fog is unchanged, and after one more it is 150. A Volume
        // added later is thinned too, while the moon stays at 150 rather than 225.
        Frames(0.5f);
        Assert.Equal(100f, moon.meanFreePath.value);
        Frames(1f);
        Assert.Equal(150f, moon.meanFreePath.value);
        var late = Volume("Late");
        Frames(3f);
        Assert.Equal((150f, 150f), (moon.meanFreePath.value, late.meanFreePath.value));

        var floor = Volume("Floor");
        // GenerateNewFloor starts another scan. The Floor fog is still 100 at Frames(7.5), a
        // Volume added after one more is also thinned, and nothing is scaled twice.
        round.GenerateNewFloor();
        Frames(7.5f);
        Assert.Equal(100f, floor.meanFreePath.value);
        Frames(1f);
        var last = Volume("Last");
        Frames(12f);
        Assert.Equal((150f, 150f, 150f), (moon.meanFreePath.value, floor.meanFreePath.value, last.meanFreePath.value));

        // A multiplier of 1 leaves a fresh scene's fog at 100.
        Plugin.Cfg.FogVisibilityMult.Value = 1f;
        SceneManager.LoadScene("Plain", () => moon = Volume("Plain"));
        Frames(5f);
        Assert.Equal(100f, moon.meanFreePath.value);
    }
}
