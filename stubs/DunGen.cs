/*
 * Plain stand-in of the DunGen dungeon generator: a floor is a sequence of tile prefabs drawn from
 * one chance table by weight (main-path weight on the first half, branch weight on the rest). Each
 * attempt raises PreProcessing and MainPath; FailedAttempts says how many attempts fail and start
 * over, standing for the generator's own restarts; the last attempt raises Complete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DunGen
{
    public enum GenerationStatus { PreProcessing, MainPath, Complete }

    /// <summary>Sits on the root of a tile prefab.</summary>
    public class Tile : MonoBehaviour { }

    public class GameObjectChance
    {
        public GameObject Value;
        public float MainPathWeight;
        public float BranchPathWeight;
    }

    public class GameObjectChanceTable
    {
        public List<GameObjectChance> Weights = new List<GameObjectChance>();

        public GameObjectChance GetRandom(System.Random random, bool isOnMainPath)
        {
            var pool = Weights.Where(w => w.Value != null).ToList();
            float Weight(GameObjectChance w) => isOnMainPath ? w.MainPathWeight : w.BranchPathWeight;
            float roll = (float)random.NextDouble() * pool.Sum(Weight);
            foreach (var w in pool)
            {
                roll -= Weight(w);
                if (roll < 0f) return w;
            }
            return pool.LastOrDefault(w => Weight(w) > 0f);
        }
    }

    public class DungeonGenerator
    {
        public delegate void GenerationStatusDelegate(DungeonGenerator generator, GenerationStatus status);
        public event GenerationStatusDelegate OnGenerationStatusChanged;

        public GameObjectChanceTable TileTable = new GameObjectChanceTable();
        public int Seed;
        public int Length = 10;
        public float LengthMultiplier = 1f;
        public int FailedAttempts;
        /// <summary>The prefabs of the last generated floor, in the order they were drawn.</summary>
        public readonly List<GameObject> Floor = new List<GameObject>();

        public void Generate()
        {
            var random = new System.Random(Seed);
            int tiles = Math.Max(1, Mathf.RoundToInt(Length * LengthMultiplier));
            for (int attempt = 0; ; attempt++)
            {
                OnGenerationStatusChanged?.Invoke(this, GenerationStatus.PreProcessing);
                OnGenerationStatusChanged?.Invoke(this, GenerationStatus.MainPath);
                Floor.Clear();
                for (int i = 0; i < tiles; i++)
                    Floor.Add(TileTable.GetRandom(random, i < (tiles + 1) / 2).Value);
                if (attempt >= FailedAttempts) break;
            }
            OnGenerationStatusChanged?.Invoke(this, GenerationStatus.Complete);
        }
    }

    public class RuntimeDungeon : MonoBehaviour
    {
        public DungeonGenerator Generator = new DungeonGenerator();
    }
}
