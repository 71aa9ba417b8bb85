/*
 * Plain stand-in of the game's own types, not the game: the members the plugin reads and patches,
 * with plain bodies for the game steps its jobs act on (a floor, the scrap, the level's mold, a
 * save, enemies and their hits, the fox's grab, the Cadaver growth, the weather and the indoor
 * fog). Values named "the game's" are the stand-in's own picks.
 */
using System.Collections.Generic;
using System.Linq;
using DunGen;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

public class IntWithRarity
{
    public int id;
    public int rarity;
}

public class SelectableLevel
{
    public string PlanetName;
    public float factorySizeMultiplier = 1f;
    public int minScrap;
    public int maxScrap;
    public IntWithRarity[] dungeonFlowTypes = new IntWithRarity[0];
    public int moldStartPosition = -1;
}

public enum LevelWeatherType { None = -1, DustClouds, Rainy, Stormy, Foggy, Flooded, Eclipsed }

public class EnemyType
{
    public bool canBeStunned = true;
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    public SelectableLevel currentLevel;
    public Transform shipLandingPosition;
    public int randomMapSeed;

    private void Awake() { Instance = this; }

    /// <summary>
    /// Start does nothing in this stub, while the game's StartOfRound sets up the round in its
    /// Start.
    /// </summary>
    private void Start() { }
}

public class GameNetworkManager : MonoBehaviour
{
    /// <summary>The save file's integer keys.</summary>
    public readonly Dictionary<string, int> saveValues = new Dictionary<string, int>();
    public bool savescumPenalty;

    /// <summary>Saves the game as when the crew leaves mid-day; the fourth such save on brings the penalty.</summary>
    public void SaveGameValues()
    {
        saveValues.TryGetValue("TimesSavescumming", out int times);
        times++;
        saveValues["TimesSavescumming"] = times;
        savescumPenalty = times >= 4;
    }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;
    public SelectableLevel currentLevel;
    public RuntimeDungeon dungeonGenerator;
    public Transform spawnedScrapContainer;
    public float scrapValueMultiplier = 1f;
    public float scrapAmountMultiplier = 1f;
    public GameObject[] outsideAINodes = new GameObject[0];
    public LocalVolumetricFog indoorFog;
    /// <summary>The chance of the indoor fog event on a day.</summary>
    public float indoorFogChance = 0.02f;
    /// <summary>The interior drawn by the last GenerateNewFloor.</summary>
    public int currentDungeonType = -1;
    /// <summary>The outside node the level's mold started at, null where none did.</summary>
    public GameObject moldStartNode;

    private void Awake() { Instance = this; }

    private int Seed => StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0;

    public void GenerateNewFloor()
    {
        var random = new System.Random(Seed);
        var flows = currentLevel.dungeonFlowTypes.Where(f => f.rarity > 0).ToList();
        int roll = random.Next(0, flows.Sum(f => f.rarity));
        foreach (IntWithRarity f in flows)
        {
            if (roll < f.rarity) { currentDungeonType = f.id; break; }
            roll -= f.rarity;
        }
        DungeonGenerator generator = dungeonGenerator.Generator;
        generator.Seed = random.Next();
        generator.LengthMultiplier = currentLevel.factorySizeMultiplier;
        generator.Generate();
    }

    /// <summary>Each item goes to a spawn point rolled from the scene's points, under the scrap container.</summary>
    public void SpawnScrapInLevel()
    {
        var random = new System.Random(Seed + 2);
        int count = Mathf.RoundToInt(random.Next(currentLevel.minScrap, currentLevel.maxScrap + 1) * scrapAmountMultiplier);
        List<RandomScrapSpawn> list = FindObjectsOfType<RandomScrapSpawn>().ToList();
        for (int i = 0; i < count; i++)
        {
            RandomScrapSpawn spawn = list[random.Next(0, list.Count)];
            spawn.spawnUsed = true;
            var item = new GameObject("Scrap").AddComponent<GrabbableObject>();
            item.transform.parent = spawnedScrapContainer;
            item.transform.position = spawn.transform.position;
            item.scrapValue = Mathf.RoundToInt(random.Next(20, 80) * scrapValueMultiplier);
        }
    }

    public void GenerateNewLevelClientRpc(int randomSeed, int levelID, int moldIterations = 0,
        int moldStartPosition = -1, int[] syncDestroyedMold = null)
    {
        moldStartNode = moldStartPosition >= 0 ? outsideAINodes[moldStartPosition] : null;
    }

    /// <summary>
    /// Here this only rolls the indoor fog, while the game's method rebuilds the level's enemy
    /// lists.
    /// </summary>
    public void RefreshEnemiesList()
    {
        if (indoorFog != null && new System.Random(Seed + 3).NextDouble() < indoorFogChance)
            indoorFog.gameObject.SetActive(true);
    }
}

public class RandomScrapSpawn : MonoBehaviour
{
    public bool spawnUsed;
}

public class GrabbableObject : NetworkBehaviour
{
    public int scrapValue;
    public bool isInShipRoom;
}

public class Shovel : GrabbableObject { }

public class KnifeItem : GrabbableObject { }

public class GiftBoxItem : GrabbableObject
{
    /// <summary>In the ship the content goes where the gift is; outside it there is no parent.</summary>
    public Transform GetParentOfGiftObject() => isInShipRoom ? transform.parent : null;

    public GrabbableObject OpenGiftBox()
    {
        var content = new GameObject("Gift content").AddComponent<GrabbableObject>();
        content.transform.parent = GetParentOfGiftObject();
        content.transform.position = transform.position;
        return content;
    }
}

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType = new EnemyType();
    public int enemyHP = 3;
    public int currentBehaviourStateIndex;
    public bool inSpecialAnimation;
    public bool isEnemyDead;
    public bool isInsidePlayerShip;
    public PlayerControllerB targetPlayer;
    public float stunNormalizedTimer;

    public virtual void Start() { }

    public virtual void Update()
    {
        if (stunNormalizedTimer > 0f) stunNormalizedTimer -= Time.deltaTime;
    }

    public void HitEnemyOnLocalClient(int force = 1, Vector3 hitDirection = default,
        PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        HitEnemy(force, playerWhoHit, playHitSFX, hitID);
    }

    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        enemyHP -= force;
        if (enemyHP <= 0 && IsOwner) KillEnemyOnOwnerClient();
    }

    public void KillEnemyOnOwnerClient(bool overrideDestroy = false) { isEnemyDead = true; }

    public void SwitchToBehaviourState(int stateIndex) { currentBehaviourStateIndex = stateIndex; }

    public virtual void SetEnemyStunned(bool setToStunned, float setToStunTime = 1f, PlayerControllerB setStunnedByPlayer = null)
    {
        stunNormalizedTimer = setToStunned ? setToStunTime : 0f;
    }
}

/// <summary>The Maneater.</summary>
public class CaveDwellerAI : EnemyAI
{
    public override void Start() { base.Start(); }

    /// <summary>An adult (any state but 0) loses one HP per hit, whatever the force.</summary>
    public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        if (isEnemyDead) return;
        base.HitEnemy(currentBehaviourStateIndex != 0 ? 1 : force, playerWhoHit, playHitSFX, hitID);
    }
}

/// <summary>The Giant Sapsucker.</summary>
public class GiantKiwiAI : EnemyAI
{
    public float chaseAccelerationMultiplier = 1f;
    public float protectNestRadius = 20f;
    public float pryOpenDoorAnimLength = 5f;
    public Vector3 nestPosition;
    public int eggCount = 3;
    public GrabbableObject[] eggs = new GrabbableObject[0];

    public override void Start() { base.Start(); }

    /// <summary>A nest near the ship holds eggs worth 40 to 70.</summary>
    public void SpawnNestEggs()
    {
        var random = new System.Random(StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0);
        var values = new int[eggCount];
        for (int i = 0; i < values.Length; i++) values[i] = random.Next(40, 71);
        SpawnEggsClientRpc(values);
    }

    public void SpawnEggsClientRpc(int[] eggScrapValues)
    {
        eggs = eggScrapValues.Select(v =>
        {
            var egg = new GameObject("Egg").AddComponent<GrabbableObject>();
            egg.scrapValue = v;
            return egg;
        }).ToArray();
    }

    /// <summary>Attacks the player when it stands within aggroDistance of the nest.</summary>
    public bool AttackIfThreatened(PlayerControllerB player, float aggroDistance)
    {
        if (player == null || Vector3.Distance(player.transform.position, nestPosition) > aggroDistance) return false;
        targetPlayer = player;
        SwitchToBehaviourState(2);
        return true;
    }
}

/// <summary>The Cadaver Bloom's growth.</summary>
public class CadaverGrowthAI : MonoBehaviour
{
    public float GrowthChancePerInterval;
    public float ChanceToInfectMultiplier;
    public float InfectionSpeedMultiplier;
    public float baseSpreadChance = 0.05f;
    public int infectedTiles = 1;
    /// <summary>The last pass's chance to spread to a neighbouring tile.</summary>
    public float spreadChance;
    public System.Random random = new System.Random();

    private void Start()
    {
        GrowthChancePerInterval = 0.4f;
        ChanceToInfectMultiplier = 1f;
        InfectionSpeedMultiplier = 1f;
    }

    public void GrowInTiles()
    {
        spreadChance = Mathf.Clamp(GrowthChancePerInterval * infectedTiles, baseSpreadChance, 0.9f);
        if (random.NextDouble() < spreadChance) infectedTiles++;
    }
}

/// <summary>The Kidnapper Fox.</summary>
public class BushWolfEnemy : EnemyAI
{
    public PlayerControllerB draggingPlayer;
    public float grabDistance = 2f;

    /// <summary>A hunting fox (any state but 0) that reaches its target grabs it and drags it.</summary>
    public override void Update()
    {
        base.Update();
        if (isEnemyDead || draggingPlayer != null || targetPlayer == null || currentBehaviourStateIndex == 0 ||
            stunNormalizedTimer > 0f) return;
        if (Vector3.Distance(transform.position, targetPlayer.transform.position) > grabDistance) return;
        draggingPlayer = targetPlayer;
        SwitchToBehaviourState(2);
        draggingPlayer.DropAllHeldItemsAndSync(draggingPlayer.transform.position, transform.position,
            Vector3.zero, draggingPlayer.transform.position, Vector3.zero);
    }

    private void CancelReelingPlayerIn() { draggingPlayer = null; }

    public override void SetEnemyStunned(bool setToStunned, float setToStunTime = 1f, PlayerControllerB setStunnedByPlayer = null)
    {
        base.SetEnemyStunned(setToStunned, setToStunTime, setStunnedByPlayer);
        if (setToStunned) CancelReelingPlayerIn();
    }
}

public class TimeOfDay : MonoBehaviour
{
    public LevelWeatherType currentLevelWeather = LevelWeatherType.None;
    public float currentWeatherVariable;
    public LocalVolumetricFog foggyWeather;

    public void SetWeatherBasedOnVariables()
    {
        if (currentLevelWeather == LevelWeatherType.Foggy && foggyWeather != null)
            foggyWeather.parameters.meanFreePath = currentWeatherVariable;
    }
}

public class AudioReverbTrigger : MonoBehaviour
{
    public LocalVolumetricFog localFog;
    public bool insideLighting;
    public bool toggleLocalFog = true;
    public float fogEnabledAmount = 1f;

    private void Start() { }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public GrabbableObject currentlyHeldObjectServer;
        public bool isHoldingObject;
        public bool isInHangarShipRoom;
        public Light nightVision;

        public void DropAllHeldItemsAndSync(Vector3 playerPosition, Vector3 itemsPosition, Vector3 itemsRotation,
            Vector3 cameraPosition, Vector3 cameraRotation)
        {
            for (int i = 0; i < ItemSlots.Length; i++) ItemSlots[i] = null;
            currentlyHeldObjectServer = null;
            isHoldingObject = false;
        }

        public void DiscardHeldObject(bool placeObject = false, NetworkObject parentObjectTo = null,
            Vector3 placePosition = default, bool matchRotationOfParent = true)
        {
            int slot = System.Array.IndexOf(ItemSlots, currentlyHeldObjectServer);
            if (slot >= 0) ItemSlots[slot] = null;
            currentlyHeldObjectServer = null;
            isHoldingObject = false;
        }

        public void SetNightVisionEnabled(bool isNotLocalClient)
        {
            if (nightVision != null) nightVision.enabled = !isNotLocalClient;
        }
    }
}
