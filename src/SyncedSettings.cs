/*
 * A plain data class of settings shared with the host, with public fields grouped by feature: room
 * weighting, corridors, fallback, Artifice, monster balance, melee damage and the fox. Only the
 * keyword list needs processing after the fields are filled.
 */
namespace PointGen
{
    // Настройки, синхронизируемые с хостом.
    public class SyncedSettings
    {
        public bool Enabled;

        public float RepeatCostGrowth;
        public int FreeCopies;
        public float NewRoomBonus;
        public float MinWeightFactor;

        public float CorridorPenaltyScale;
        public string CorridorKeywords;

        public int FallbackAfterAttempts;
        public bool NoMineshaft;

        public bool ArtificeEnabled;
        public float ArtificeSize;

        public bool ManeaterFullDamage;
        public float ManeaterDamageMult;
        public float ManeaterHPMult;

        public bool SapsuckerEnabled;
        public float SapsuckerHPMult;
        public float SapsuckerAggroRangeMult;
        public float SapsuckerChaseAccelMult;

        public float ShovelDamageMult;
        public float KnifeDamageMult;
        public float CritChance;
        public float CritMultiplier;

        public bool CadaverEnabled;
        public float CadaverGrowthMult;
        public float CadaverSpreadMult;
        public float CadaverInfectChanceMult;
        public float CadaverInfectionSpeedMult;
        public float SapsuckerDoorPryMult;

        public bool FoxNoShip;
        public float FoxReleaseAfter;
        public bool FoxDropOnlyHeld;

        /// <summary>
        /// Skipped by serialization and rebuilt locally, so Parse must run whenever
        /// CorridorKeywords changes or the array stays stale.
        /// </summary>
        [System.NonSerialized] public string[] ParsedKeywords = new string[0];

        // Разбирает список ключевых слов коридоров.
        public void Parse()
        {
            // Null is treated as empty and gives an empty array. The text is lower-cased and split
            // on commas, semicolons and spaces with blanks dropped. For example, "Hall, Corridor;"
            // gives "hall" and "corridor".
            ParsedKeywords = (CorridorKeywords ?? "")
                .ToLowerInvariant()
                .Split(new[] { ',', ';', ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
