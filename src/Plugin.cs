/*
 * The BepInEx entry point. Awake stores the logger and the config in static fields, applies each
 * Harmony patch class on its own, sets the optional background-running and cheap-logging options,
 * and creates a persistent hidden object that hosts VolumeFogScanner. Each step has its own try,
 * so a failure in one is logged and the rest still run.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PointGen
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "obrotro.pointgen";
        public const string Name = "PointGen";
        public const string Version = "1.8.0";

        /// <summary>
        /// These are set in Awake and read statically by the patches, so they are null until Awake
        /// runs.
        /// </summary>
        internal static ManualLogSource Log;
        internal static PointGenConfig Cfg;

        private void Awake()
        {
            Log = Logger;
            // The config is created before any patch is applied, because patch code reads
            // Plugin.Cfg.
            Cfg = new PointGenConfig(Config);

            var harmony = new Harmony(Guid);
            var patchTypes = new[]
            {
                typeof(ChanceTablePatch),
                typeof(GenerateFloorPatch),
                typeof(ScrapSpawnPatch),
                typeof(StartOfRoundPatch),
                typeof(InteriorPatch),
                typeof(ArtificeScrapPatch),
                typeof(ManeaterPatch),
                typeof(SapsuckerPatch),
                typeof(MeleePatch),
                typeof(CadaverPatch),
                typeof(MoldDistancePatch),
                typeof(SavescumPatch),
                typeof(NightVisionPatch),
                typeof(FoggyWeatherPatch),
                typeof(ZoneFogPatch),
                typeof(IndoorFogPatch),
                typeof(FoxPatch),
                typeof(GiftBoxFix)
            };
            // Classes are patched one at a time rather than all at once, so a class whose target
            // no longer matches is logged and the others still apply.
            foreach (Type t in patchTypes)
            {
                try { harmony.CreateClassProcessor(t).Patch(); }
                catch (Exception ex) { Log.LogError($"Не удалось применить {t.Name}: {ex}"); }
            }

            try
            {
                // Всегда пишем фактическое состояние runInBackground до изменения.
                Log.LogInfo($"[Misc] runInBackground в игре: {Application.runInBackground}");
                // The option only turns background running on. When it is off, the game's own
                // value is kept.
                if (Cfg.RunInBackground.Value) Application.runInBackground = true;
            }
            catch (Exception ex) { Log.LogError("RunInBackground: " + ex); }

            try
            {
                // Отключаем стек для Log/Warning.
                // Ошибки (Error и выше) всё равно пишутся с трейсом.
                if (Cfg.CheapLogging.Value)
                {
                    Application.SetStackTraceLogType(LogType.Log, StackTraceLogType.None);
                    Application.SetStackTraceLogType(LogType.Warning, StackTraceLogType.None);
                    Log.LogInfo("[Perf] стек для Log/Warning отключён (ошибки — с полным стеком).");
                }
            }
            catch (Exception ex) { Log.LogError("CheapLogging: " + ex); }

            // Постоянный скрытый объект со сканером объёмов тумана.
            try
            {
                var go = new GameObject("PointGen_FogScanner");
                UnityEngine.Object.DontDestroyOnLoad(go);
                // HideAndDontSave keeps the object out of the hierarchy and out of scene saves,
                // and DontDestroyOnLoad keeps it alive across scene loads.
                go.hideFlags = HideFlags.HideAndDontSave;
                go.AddComponent<VolumeFogScanner>();
            }
            catch (Exception ex) { Log.LogError("FogScanner: " + ex); }

            Log.LogInfo($"{Name} {Version} загружен.");
        }

        internal static void Debug(string msg)
        {
            // The null check lets Debug be called before Awake without throwing.
            if (Cfg != null && Cfg.DebugLog.Value) Log.LogInfo(msg);
        }
    }
}
