/*
 * Tests the plugin's start-up: the messages it logs, how many patch classes it applies, the fog
 * scanner it leaves behind, and how the config file is written, read back and cleaned of unknown
 * keys. It also tests the run-in-background and logging settings. Each restart in a folder of its
 * own runs the plugin's start again against that folder's config.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace PointGen.Tests;

public class LoadTests : PluginTest
{
    [Fact]
    public void AwakeAppliesEveryPatchClassAndLeavesTheFogScanner()
    {
        Assert.DoesNotContain("Не удалось применить", Host.LoadLog);
        Assert.Contains("[Misc] runInBackground в игре: ", Host.LoadLog);
        Assert.Contains("PointGen 1.8.0 загружен.", Host.LoadLog);
        // Gathers every patch method of any kind owned by the plugin's id, then counts the
        // distinct classes declaring them.
        var owners = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
            .SelectMany(p => p.Prefixes.Concat(p.Postfixes).Concat(p.Transpilers).Concat(p.Finalizers))
            .Where(p => p.owner == Plugin.Guid).Select(p => p.PatchMethod.DeclaringType).Distinct();
        Assert.Equal(18, owners.Count());

        SceneManager.LoadScene("Next");
        // After a scene load, the scanner is still found. `Last` is used because each start during
        // the run may leave a scanner of its own.
        var scanner = UnityEngine.Object.FindObjectsOfType<VolumeFogScanner>().Last();
        Assert.Equal("PointGen_FogScanner", scanner.gameObject.name);
        Assert.Equal(HideFlags.HideAndDontSave, scanner.gameObject.hideFlags);
    }

    [Fact]
    public void ConfigFileIsWrittenReadBackAndLosesOrphans()
    {
        string folder = Path.Combine(Host.Folder, "restart");
        string file = Path.Combine(folder, "BepInEx", "config", "obrotro.pointgen.cfg");
        Host.Start(folder);
        string text = File.ReadAllText(file);
        int entries = typeof(PointGenConfig).GetFields().Count(f => f.FieldType.Name.StartsWith("ConfigEntry"));
        // The file holds one uncommented `key = value` line for each `ConfigEntry` field of
        // `PointGenConfig`.
        Assert.Equal(entries, text.Split('\n').Count(l => l.Contains(" = ") && !l.StartsWith("#")));
        Assert.Contains("[1. Rooms (sync from host)]\n\n## Система очков для комнат", text.Replace("\r", ""));

        // Changes `FreeCopies` to 3 and adds a key the config doesn't define.
        File.WriteAllText(file, text.Replace("FreeCopies = 1", "FreeCopies = 3\n\nOldKey = 1"));
        string log = Host.Start(folder);
        Assert.Equal(3, Plugin.Cfg.FreeCopies.Value);
        // The edited value reaches both the entry and the active settings.
        Assert.Equal(3, Plugin.Cfg.Active.FreeCopies);
        Assert.Contains("[Config] удалены устаревшие параметры (1): ", log);
        // The unknown key is reported with a count of 1 and removed from the file, while the
        // edited value stays.
        Assert.DoesNotContain("OldKey", File.ReadAllText(file));
        Assert.Contains("FreeCopies = 3", File.ReadAllText(file));
    }

    [Fact]
    public void RunInBackgroundAndCheapLoggingActOnlyWhenOn()
    {
        string off = Path.Combine(Host.Folder, "misc-off", "BepInEx", "config");
        Directory.CreateDirectory(off);
        // This folder's file switches both misc settings off.
        File.WriteAllText(Path.Combine(off, "obrotro.pointgen.cfg"),
            "[11. Misc (local)]\nRunInBackground = false\nCheapLogging = false\n");
        Application.runInBackground = false;
        // These values are set before the start so that a start which left them alone can be seen.
        Application.SetStackTraceLogType(LogType.Log, StackTraceLogType.Full);
        string log = Host.Start(Path.Combine(Host.Folder, "misc-off"));
        Assert.False(Application.runInBackground);
        Assert.Equal(StackTraceLogType.Full, Application.GetStackTraceLogType(LogType.Log));
        Assert.DoesNotContain("[Perf]", log);

        // The misc-on folder has no file yet, so this start runs at the defaults. Those defaults
        // turn background running on, set stack traces to None for Log and Warning, and print a
        // Perf line.
        log = Host.Start(Path.Combine(Host.Folder, "misc-on"));
        Assert.True(Application.runInBackground);
        Assert.Equal(StackTraceLogType.None, Application.GetStackTraceLogType(LogType.Log));
        Assert.Equal(StackTraceLogType.None, Application.GetStackTraceLogType(LogType.Warning));
        Assert.Contains("[Perf] ", log);
    }
}
