/*
 * Tests two game patches. One moves the level's mold start to a node far enough from the ship; the
 * other is the savescum penalty. MoldStart builds a fresh round on each call, with outside nodes
 * spawned at the given distances. It then runs the level generation RPC and returns the index of
 * the node now held as the mold start, or -1 when it is none of them.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace PointGen.Tests;

public class MoldSaveTests : PluginTest
{
    private RoundManager _round;
    private SelectableLevel _level;

    /// <summary>Starts the level's mold at node start, the nodes standing at these distances from the ship.</summary>
    private int MoldStart(int start, float[] distances, int[] destroyed = null, bool server = true)
    {
        var round = Spawn<StartOfRound>("StartOfRound");
        round.shipLandingPosition = Spawn<Transform>("Ship");
        round.currentLevel = _level = new SelectableLevel { moldStartPosition = start };
        _round = Spawn<RoundManager>("RoundManager");
        _round.IsServer = server;
        _round.outsideAINodes = distances.Select(d => Spawn<Transform>("Node", d).gameObject).ToArray();
        _round.GenerateNewLevelClientRpc(1, 0, 10, start, destroyed);
        return System.Array.IndexOf(_round.outsideAINodes, _round.moldStartNode);
    }

    [Fact]
    public void MoldStartMovesToTheFirstNodeFarEnoughFromTheShip()
    {
        float[] nodes = { 120f, 10f, 30f, 95f, 60f };
        // From node 1 at 10 the scan passes 30 and 60 and stops at 95, index 3, and the level's
        // stored position is rewritten to 3.
        Assert.Equal(3, MoldStart(1, nodes));
        Assert.Equal(3, _level.moldStartPosition);
        // Starting at 4 (60) the scan wraps to index 0 at 120; when no node of 10, 30 and 60 is
        // far enough, the expected pick is index 2, the farthest.
        Assert.Equal(0, MoldStart(4, nodes));
        Assert.Equal(2, MoldStart(0, new[] { 10f, 30f, 60f }));
        // A client, a start listed as destroyed, and a start of -1 each leave the start where it
        // was.
        Assert.Equal(1, MoldStart(1, nodes, server: false));
        Assert.Equal(1, MoldStart(1, nodes, destroyed: new[] { 5 }));
        Assert.Equal(-1, MoldStart(-1, nodes));

        // With the setting at 40, the start is expected to stay at node 1 and the level position
        // at 1.
        Plugin.Cfg.MoldMinDistanceFromShip.Value = 40f;
        Assert.Equal(1, MoldStart(1, nodes));
        Assert.Equal(1, _level.moldStartPosition);
    }

    [Fact]
    public void SavesMidDayBringNoPenalty()
    {
        Assert.Contains("[Fix] Штраф за сейвскам: патч применён.", Host.LoadLog);
        var game = Spawn<GameNetworkManager>("GameNetworkManager");
        // Five saves with the fix on set no penalty; with it off, a fresh manager sets the flag
        // only on the fourth save.
        for (int i = 0; i < 5; i++) game.SaveGameValues();
        Assert.False(game.savescumPenalty);

        Plugin.Cfg.RemoveSavescumPenalty.Value = false;
        game = Spawn<GameNetworkManager>("GameNetworkManager");
        for (int i = 0; i < 3; i++) game.SaveGameValues();
        Assert.False(game.savescumPenalty);
        game.SaveGameValues();
        Assert.True(game.savescumPenalty);
    }
}
