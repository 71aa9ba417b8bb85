/*
 * The one start. It plays the loader's part (the config folder under the folder named by the first
 * argument, default the current one, and a kept GameObject that gets the Plugin component, so Awake
 * runs as under BepInEx) and the game's part for one round on the stand-ins in stubs/, stepping
 * frames, and prints what the round shows. The plugin's log goes to standard output.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using DunGen;
using GameNetcodeStuff;
using PointGen;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

// The folder from the first argument, or the working folder when none is given, stands for the
// game folder, under which the config files go.
string folder = args.Length > 0 ? args[0] : Directory.GetCurrentDirectory();
// This must come before AddComponent<Plugin> below, because the BaseUnityPlugin constructor reads
// Paths.ConfigPath once to build the plugin's config file path as
// <folder>/BepInEx/config/<GUID>.cfg.
Paths.ConfigPath = Path.Combine(folder, "BepInEx", "config");
var loader = new GameObject("BepInEx_Manager");
// Keeps the plugin's GameObject through the LoadScene call below, as the loader's object is kept
// under BepInEx.
Object.DontDestroyOnLoad(loader);
loader.AddComponent<Plugin>();

// The flow rarities sum to 250, so GenerateNewFloor's roll in [0, 250) picks id 0 below 60, id 1
// from 60 to 99 and id 4 from 100 up. factorySizeMultiplier 1.8 becomes the generator's
// LengthMultiplier, so with Length 10 a floor has 18 tiles, the first (18 + 1) / 2 = 9 drawn by
// main-path weight.
var level = new SelectableLevel
{
    PlanetName = "85 Artifice", factorySizeMultiplier = 1.8f, minScrap = 26, maxScrap = 30,
    dungeonFlowTypes = new[]
    {
        new IntWithRarity { id = 0, rarity = 60 }, new IntWithRarity { id = 1, rarity = 40 },
        new IntWithRarity { id = 4, rarity = 150 }
    }
};
// Declared null so the load callback can fill them; the steps after the scene load read them.
RoundManager round = null;
PlayerControllerB player = null;
TimeOfDay timeOfDay = null;
VolumeProfile profile = null;
AudioReverbTrigger inside = null, outside = null;
GameObject[] rooms = null;
SceneManager.LoadScene("Level", () =>
{
    // RoundManager.Awake sets RoundManager.Instance to this object.
    round = Spawn<RoundManager>("RoundManager");
    round.currentLevel = level;
    round.dungeonGenerator = Spawn<RuntimeDungeon>("Dungeon");
    // Seven prefabs with weight 1 on both paths, so each tile draw has a one-in-seven chance for
    // each.
    foreach (string name in new[] { "Hallway", "Stairwell", "Kitchen", "Office", "Storage", "Boiler", "Vault" })
    {
        var prefab = Spawn<Tile>(name).gameObject;
        round.dungeonGenerator.Generator.TileTable.Weights.Add(
            new GameObjectChance { Value = prefab, MainPathWeight = 1f, BranchPathWeight = 1f });
    }
    // SpawnScrapInLevel parents every item it makes under this container, which is how the scrap
    // is told apart from the other GrabbableObjects when it is counted later.
    round.spawnedScrapContainer = new GameObject("Scrap container").transform;
    int[] points = { 1, 2, 3, 4, 5, 6, 8 };
    // Room r sits at x = r * 100 and holds points[r] spawn points at x = r * 100 + p. For example,
    // room 6 is at 600 with points 600 to 607. That gives 29 points, and SpawnScrapInLevel picks
    // among all of them evenly, so a room's share grows with its point count.
    rooms = points.Select((n, r) =>
    {
        var room = Spawn<Tile>("Room" + r, r * 100f).gameObject;
        for (int p = 0; p < n; p++) Spawn<RandomScrapSpawn>("Point", r * 100f + p, room.transform);
        return room;
    }).ToArray();
    // Outside AI nodes at these distances along x. The mold start position passed later as 1
    // selects the node at x = 30.
    round.outsideAINodes = new[] { 10f, 30f, 60f, 95f, 150f }.Select(d => Spawn<Transform>("Node", d).gameObject).ToArray();
    // The fog starts inactive. With chance 1, the stub's RefreshEnemiesList roll NextDouble() < 1
    // always passes, so whether it ends up on shows what changed the chance or the roll.
    round.indoorFog = Spawn<LocalVolumetricFog>("Indoor fog");
    round.indoorFog.gameObject.SetActive(false);
    round.indoorFogChance = 1f;

    // The global volume's fog starts at mean free path 200, which the last line prints back.
    profile = new VolumeProfile { name = "Moon fog" };
    profile.components.Add(new Fog { meanFreePath = new FloatParameter(200f) });
    Spawn<Volume>("Global Volume").sharedProfile = profile;
    player = Spawn<PlayerControllerB>("Player");
    // Range 12 and intensity 400 are the starting values the last line prints after
    // SetNightVisionEnabled.
    player.nightVision = Spawn<Light>("Night vision");
    player.nightVision.range = 12f;
    player.nightVision.intensity = 400f;
    timeOfDay = Spawn<TimeOfDay>("TimeOfDay");
    // Foggy weather with variable 25: in the stub, SetWeatherBasedOnVariables copies 25 into
    // foggyWeather's mean free path.
    timeOfDay.currentLevelWeather = LevelWeatherType.Foggy;
    timeOfDay.currentWeatherVariable = 25f;
    timeOfDay.foggyWeather = Spawn<LocalVolumetricFog>("Foggy weather");
    inside = Reverb("Inside zone", true);
    outside = Reverb("Outside zone", false);
});

// Host and client on the loopback; each side's StartOfRound wakes and starts with that side as
// the Singleton.
var host = Spawn<NetworkManager>("Host network");
// The host joins the loopback as client id 0 and becomes the Singleton before its StartOfRound is
// spawned.
host.StartHost();
host.SetSingleton();
var start = Spawn<StartOfRound>("StartOfRound (host)");
// One frame step wakes and starts the host's StartOfRound.
EngineLoop.Step();
var client = Spawn<NetworkManager>("Client network");
// The client joins with the next id, 1.
client.StartClient();
client.SetSingleton();
Spawn<StartOfRound>("StartOfRound (client)");
EngineLoop.Step();
// The client's StartOfRound.Awake overwrote StartOfRound.Instance, so both the host's Singleton
// and the host's StartOfRound are put back before the round runs.
host.SetSingleton();
StartOfRound.Instance = start;
start.currentLevel = level;
// Seed 1234 drives the flow roll and tile draws in GenerateNewFloor, the scrap roll (seed + 2),
// the fog roll (seed + 3) and the Sapsucker's egg values.
start.randomMapSeed = 1234;
start.shipLandingPosition = new GameObject("Ship").transform;

round.GenerateNewFloor();
Say($"interior {round.currentDungeonType}, {round.dungeonGenerator.Generator.Floor.Count} tiles: " +
    string.Join(", ", round.dungeonGenerator.Generator.Floor.Select(t => t.name)));

round.SpawnScrapInLevel();
// Only items under the scrap container count, so the gift, eggs and tools spawned later, or any
// other GrabbableObject, stay out.
var scrap = Object.FindObjectsOfType<GrabbableObject>().Where(g => g.transform.parent == round.spawnedScrapContainer).ToList();
Say($"scrap: {scrap.Count} items worth {scrap.Sum(s => s.scrapValue)}; per room: " + string.Join(", ", rooms.Select(r =>
    $"{r.name}={scrap.Count(s => Math.Abs(s.transform.position.x - r.transform.position.x) < 50f)}")));
// The gift has no parent and isInShipRoom is false, so it stands outside the ship. In the stub its
// content then gets no parent, which prints as "nothing".
var gift = Spawn<GiftBoxItem>("Gift");
Say("gift opened outside the ship, content under: " + (gift.OpenGiftBox().transform.parent?.name ?? "nothing"));

var maneater = Spawn<CaveDwellerAI>("Maneater");
maneater.enemyHP = 8;
// State 1 makes the Maneater an adult, for which the stub's HitEnemy takes 1 HP whatever the
// force.
maneater.currentBehaviourStateIndex = 1;
var sapsucker = Spawn<GiantKiwiAI>("Sapsucker");
sapsucker.enemyHP = 10;
var growth = Spawn<CadaverGrowthAI>("Cadaver growth");
// This step runs the enemies' and the growth's Start, where CadaverGrowthAI sets growth 0.4 and
// both multipliers to 1, before the values are printed.
EngineLoop.Step();
Say($"Maneater HP {maneater.enemyHP}, Sapsucker HP {sapsucker.enemyHP}, chase x{sapsucker.chaseAccelerationMultiplier}, " +
    $"nest radius {sapsucker.protectNestRadius}, door pry {sapsucker.pryOpenDoorAnimLength} s");
// Each hit is made with the item put into the player's hand just before it. In the stub, the
// force-2 shovel hit takes the adult Maneater from 8 to 7, and the force-1 knife hit takes the
// Sapsucker from 10 to 9.
player.currentlyHeldObjectServer = Spawn<Shovel>("Shovel");
maneater.HitEnemyOnLocalClient(2, default, player);
player.currentlyHeldObjectServer = Spawn<KnifeItem>("Knife");
sapsucker.HitEnemyOnLocalClient(1, default, player);
Say($"after a shovel hit the adult Maneater has {maneater.enemyHP} HP, after a knife hit the Sapsucker {sapsucker.enemyHP}");
// Makes eggCount (3 by default) eggs whose values come from a Random seeded with the map seed,
// each from 40 to 70.
sapsucker.SpawnNestEggs();
Say("nest eggs worth " + string.Join(", ", sapsucker.eggs.Select(e => e.scrapValue)));

// With the stub's values, the spread chance is Clamp(0.4 * 1 infected tile, 0.05, 0.9) = 0.4,
// printed to three decimals.
growth.GrowInTiles();
Say($"Cadaver: growth {growth.GrowthChancePerInterval}, infect x{growth.ChanceToInfectMultiplier}, " +
    $"infection speed x{growth.InfectionSpeedMultiplier}, spread chance {growth.spreadChance:0.###}");
// The fox at x = 50 and the carrier at x = 51 are 1 apart, inside the stub's grab distance of 2,
// so the next frame's Update grabs the carrier. canBeStunned is set false, so nothing stuns it
// during the drag.
var fox = Spawn<BushWolfEnemy>("Fox", 50f);
fox.enemyType.canBeStunned = false;
var carried = Spawn<PlayerControllerB>("Carrier", 51f);
carried.ItemSlots[0] = carried.currentlyHeldObjectServer = Spawn<Shovel>("Held shovel");
carried.ItemSlots[1] = Spawn<GrabbableObject>("Pocketed item");
carried.isHoldingObject = true;
fox.targetPlayer = carried;
// A state other than 0 makes the fox hunt; on the grab it switches to state 2 and the stub drops
// every item of the dragged player.
fox.currentBehaviourStateIndex = 1;
EngineLoop.Step();
Say($"fox grabbed {fox.draggingPlayer?.name}, who still carries: " + string.Join(", ", carried.ItemSlots.Where(i => i != null).Select(i => i.name)));
// 21 seconds at 0.25 s per frame is 84 frame steps.
Frames(21f);
Say($"after 21 s of dragging the fox holds {fox.draggingPlayer?.name ?? "nobody"}, state {fox.currentBehaviourStateIndex}");

// Seed 1234, level 0, no mold iterations, mold start position 1 and no destroyed mold. In the
// stub, position 1 selects the outside node at x = 30.
round.GenerateNewLevelClientRpc(start.randomMapSeed, 0, 0, 1, null);
Say($"mold starts at {Vector3.Distance(round.moldStartNode.transform.position, start.shipLandingPosition.position)} m from the ship (node {level.moldStartPosition})");
var saves = Spawn<GameNetworkManager>("GameNetworkManager");
// Five mid-day saves. In the stub, each one counts up TimesSavescumming, and the penalty is on
// from the fourth.
for (int i = 0; i < 5; i++) saves.SaveGameValues();
Say($"saved {saves.saveValues["TimesSavescumming"]} times mid-day, savescum penalty: {saves.savescumPenalty}");

// false means the local player, so the stub enables the night-vision light.
player.SetNightVisionEnabled(false);
timeOfDay.SetWeatherBasedOnVariables();
round.RefreshEnemiesList();
Say($"night vision range {player.nightVision.range}, brightness {player.nightVision.intensity}; foggy weather {timeOfDay.foggyWeather.parameters.meanFreePath}; " +
    $"inside zone fog {inside.toggleLocalFog}, outside zone fog amount {outside.fogEnabledAmount}; indoor fog on: {round.indoorFog.gameObject.activeSelf}; " +
    $"volume fog {profile.components.OfType<Fog>().First().meanFreePath.value}");

// Places a new GameObject at (x, 0, 0), then parents it. GetComponent first returns a component
// the GameObject already has, such as its Transform, and AddComponent runs only where it has none.
static T Spawn<T>(string name, float x = 0f, Transform parent = null) where T : Component
{
    var go = new GameObject(name);
    go.transform.position = new Vector3(x, 0f, 0f);
    go.transform.parent = parent;
    return go.GetComponent<T>() ?? go.AddComponent<T>();
}

static AudioReverbTrigger Reverb(string name, bool insideLighting)
{
    var trigger = Spawn<AudioReverbTrigger>(name);
    trigger.insideLighting = insideLighting;
    trigger.localFog = Spawn<LocalVolumetricFog>(name + " fog");
    return trigger;
}

static void Frames(float seconds)
{
    // Steps of 0.25 s are exact in binary floating point, so the loop runs exactly seconds / 0.25
    // frames.
    for (float t = 0f; t < seconds; t += 0.25f) EngineLoop.Step(0.25f);
}

// The "[Round]" prefix tells these lines apart from the plugin's log lines, which the log source
// prints as "[Level:Source]".
static void Say(string line) => Console.WriteLine("[Round] " + line);
