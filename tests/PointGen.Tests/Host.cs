/*
 * Plays the loader's part as the example does: the plugin is loaded once per test run, and a test
 * that needs another start loads it again in a folder of its own. Each test begins in a fresh scene
 * with the default settings.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PointGen.Tests;

internal static class Host
{
    public static readonly string Folder = Path.Combine(Path.GetTempPath(), "pointgen-tests-" + Guid.NewGuid().ToString("N"));
    public static readonly string LoadLog = Start(Folder);

    /// <summary>Loads the plugin with its config under folder; a patch set of an earlier start is taken off first.</summary>
    public static string Start(string folder)
    {
        new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
        Paths.ConfigPath = Path.Combine(folder, "BepInEx", "config");
        return Capture(() =>
        {
            var go = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<Plugin>();
        });
    }

    /// <summary>What the action printed to standard output, where the plugin's log goes.</summary>
    public static string Capture(Action action)
    {
        TextWriter old = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try { action(); }
        finally { Console.SetOut(old); }
        return output.ToString();
    }
}

public abstract class PluginTest
{
    protected PluginTest()
    {
        string path = Path.Combine(Host.Folder, "defaults.cfg");
        File.Delete(path);
        Plugin.Cfg = new PointGenConfig(new ConfigFile(path));
        SceneManager.LoadScene("Test");
        EngineLoop.Step();
    }

    /// <summary>Steps frames of half a second through the given time.</summary>
    protected static void Frames(float seconds)
    {
        for (int i = 0; i < seconds / 0.5f; i++) EngineLoop.Step(0.5f);
    }

    protected static T Spawn<T>(string name = "Object", float x = 0f, Transform parent = null) where T : Component
    {
        var go = new GameObject(name);
        go.transform.position = new Vector3(x, 0f, 0f);
        go.transform.parent = parent;
        return go.GetComponent<T>() ?? go.AddComponent<T>();
    }
}
