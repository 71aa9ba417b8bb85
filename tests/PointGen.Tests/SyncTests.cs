/*
 * Runs a real host and client through Netcode to check that a client's Active settings come from
 * the host. Each manager started by Join is kept in _managers, so Dispose, whether called by xUnit
 * or mid-test, shuts them all down. ClientRound changes the shared config after the client's round
 * wakes but before it starts. Active therefore keeps the old value until the next engine step runs
 * the exchange.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace PointGen.Tests;

public class SyncTests : PluginTest, IDisposable
{
    private readonly List<NetworkManager> _managers = new();

    public void Dispose() => _managers.ForEach(m => m.Shutdown());

    private NetworkManager Join(bool host)
    {
        var manager = Spawn<NetworkManager>(host ? "Host" : "Client");
        _managers.Add(manager);
        if (host) manager.StartHost();
        else manager.StartClient();
        // SetSingleton makes this manager NetworkManager.Singleton, so the most recently joined
        // manager is the current one.
        manager.SetSingleton();
        return manager;
    }

    /// <summary>The client's StartOfRound wakes, the host's entries change, then it starts.</summary>
    private string ClientRound()
    {
        Join(host: false);
        Spawn<StartOfRound>("Client round");
        Plugin.Cfg.RepeatCostGrowth.Value = 3f;
        Plugin.Cfg.CorridorKeywords.Value = "tunnel;pipe";
        Plugin.Cfg.FoxDropOnlyHeld.Value = false;
        Assert.Equal(1.5f, Plugin.Cfg.Active.RepeatCostGrowth);
        return Host.Capture(() => EngineLoop.Step());
    }

    [Fact]
    public void ClientTakesTheHostsSettings()
    {
        Plugin.Cfg.DebugLog.Value = true;
        Join(host: true);
        Spawn<StartOfRound>("Host round");
        // The host's own round must not send a request.
        Assert.DoesNotContain("запросил", Host.Capture(() => EngineLoop.Step()));

        string log = ClientRound();
        Assert.Contains("[Sync] запросил настройки у хоста", log);
        Assert.Contains("[Sync] настройки получены от хоста.", log);
        SyncedSettings host = Plugin.Cfg.LocalSettings();
        // The host's local settings and the client's Active must agree field by field, and the
        // keyword string is split on semicolons.
        foreach (var field in typeof(SyncedSettings).GetFields())
            Assert.Equal(field.GetValue(host), field.GetValue(Plugin.Cfg.Active));
        Assert.Equal(new[] { "tunnel", "pipe" }, Plugin.Cfg.Active.ParsedKeywords);

        // Once every manager is shut down, an offline round logs nothing from Sync.
        Dispose();
        Spawn<StartOfRound>("Offline round");
        log = Host.Capture(() => EngineLoop.Step());
        Assert.DoesNotContain("[Sync]", log);
    }

    /// <summary>A host that answers each request with these bytes.</summary>
    private void HostAnswering(params byte[] packet)
    {
        NetworkManager host = Join(host: true);
        host.CustomMessagingManager.RegisterNamedMessageHandler("PointGen_Request", (sender, _) =>
        {
            // The given bytes are written as they are, so a test can answer with any packet.
            using var writer = new FastBufferWriter(packet.Length, Allocator.Temp);
            foreach (byte b in packet) writer.WriteValueSafe(in b);
            host.CustomMessagingManager.SendNamedMessage("PointGen_Settings", sender, writer);
        });
    }

    [Fact]
    public void ForeignOrShortPacketsKeepTheLocalSettings()
    {
        HostAnswering(6, 1);
        // A packet starting with 6 is reported as another protocol, and the client keeps 1.5 and
        // true rather than the changed 3 and false.
        Assert.Contains("[Sync] у хоста другая версия PointGen (протокол 6)", ClientRound());
        Assert.Equal((1.5f, true), (Plugin.Cfg.Active.RepeatCostGrowth, Plugin.Cfg.Active.FoxDropOnlyHeld));

        Dispose();
        // ClientRound asserts Active is 1.5 before the exchange, so the 3 set by the previous
        // round is put back first.
        Plugin.Cfg.RepeatCostGrowth.Value = 1.5f;
        // This packet gets past the protocol check but is too short to read, so the local value
        // stays.
        HostAnswering(7, 1, 0, 0);
        Assert.Contains("[Sync] не удалось прочитать настройки хоста", ClientRound());
        Assert.Equal(1.5f, Plugin.Cfg.Active.RepeatCostGrowth);
    }
}
