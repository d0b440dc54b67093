/*
 * Tests sail pool compaction, the handling of sails from dismantled parts, and bulk layer removal.
 * NewSphere builds two layers, each with three nodes, one frame and one shell carrying structure
 * points; NewSwarm adds sails whose lifetimes decide which ones expire. The tests check cursors,
 * surviving sail data, ids and uploaded render data after game ticks.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace SphereOpt.Tests;

public class SwarmMemoryTests
{
    static DysonSphere NewSphere()
    {
        PluginHost.Load();
        GameData data = GameMain.data = new GameData();
        DysonSphere sphere = data.CreateDysonSphere(data.NewStar(EStarType.MainSeqStar, Vector3.zero).index);
        for (int l = 0; l < 2; l++)
        {
            DysonSphereLayer layer = sphere.AddLayer(4000 + 2000 * l, Quaternion.identity);
            int a = layer.NewDysonNode(Vector3.right), b = layer.NewDysonNode(Vector3.up), c = layer.NewDysonNode(Vector3.forward);
            layer.NewDysonFrame(a, b);
            layer.NewDysonShell(new[] { a, b, c });
            layer.nodePool[a].sp = 30;
            layer.framePool[1].spA = 10;
            layer.shellPool[1].cellPoint = 5;
        }
        return sphere;
    }

    // Adds sails at x = 1..count; those with x % every == 0 expire at the next tick, the others stay.
    static DysonSwarm NewSwarm(int count, int every, int bullets = 0)
    {
        DysonSwarm swarm = NewSphere().swarm;
        for (int i = 1; i <= count; i++)
        {
            // sailLife is set before each sail is added; with count 9000 and every 2, 4500 sails
            // expire and 4500 stay.
            swarm.sailLife = i % every == 0 ? 1 : 1000;
            swarm.AddSolarSail(new DysonSail { pos = new Vector3(i, 0, 0) });
        }
        for (int i = 0; i < bullets; i++) swarm.AddBullet(new SailBullet());
        return swarm;
    }

    [Fact]
    public void SparseSwarmIsCompactedKeepingLiveSailsThenDrains()
    {
        DysonSwarm swarm = NewSwarm(9000, 2);
        // Slot 0 plus the 9000 sails are scanned, and the surviving sails are kept in pool order.
        var live = swarm.sailPool.Take(9001).Where(s => s.expiry > GameMain.gameTick + 5).Select(s => (s.pos, s.expiry)).ToArray();
        swarm.GameTick(GameMain.gameTick + 5);
        // The pool is packed to slot 0 plus 4500 live sails, so no free slots remain to recycle.
        Assert.Equal((4501, 0), (swarm.sailCursor, swarm.sailRecycleCursor));
        Assert.Equal(live, swarm.sailPool.Skip(1).Select(s => (s.pos, s.expiry)));
        // The surviving sails are renumbered 1 to 4500 in their new slots.
        Assert.All(Enumerable.Range(1, 4500), i => Assert.Equal(i, swarm.sailPool[i].id));
        swarm.GameTick(GameMain.gameTick + 2000);
        // When every sail has expired, the pool drains back to its empty state.
        Assert.Equal((1, 0), (swarm.sailCursor, swarm.sailRecycleCursor));
    }

    [Theory]
    [InlineData(8192, 2, 0, true, 4097)]   // 4,096 empty, half the range: compacted
    [InlineData(12288, 3, 0, true, 12289)] // 4,096 empty, under half
    [InlineData(8190, 2, 0, true, 8191)]   // half, but under 4,096
    [InlineData(3, 1, 255, true, 1)]       // drained, few sails in flight: compacted
    [InlineData(3, 1, 256, true, 4)]       // drained, heavy launches
    [InlineData(3, 1, 0, false, 4)]        // drained, option off
    public void CompactionNeedsItsThresholdsLightLaunchesAndTheOption(int count, int every, int bullets, bool on, int cursor)
    {
        DysonSwarm swarm = NewSwarm(count, every, bullets);
        SphereOpt.AutoOptimizeSolarSails.Value = on;
        try { swarm.GameTick(GameMain.gameTick + 5); }
        finally { SphereOpt.AutoOptimizeSolarSails.Value = true; }
        // Without compaction, the cursor stays at count + 1. For example, 8192 sails with every 2
        // leave 4096 live, so the compacted cursor is 4097; 12288 with every 3 stays at 12289.
        Assert.Equal(cursor, swarm.sailCursor);
    }

    [Theory]
    [InlineData(true, 0)]
    [InlineData(false, 45)]
    public void DismantledPartsSailsAreDiscardedWhileLaunchedSailsJoin(bool discard, int returned)
    {
        DysonSphere sphere = NewSphere();
        DysonSwarm swarm = sphere.swarm;
        DysonSphereLayer layer = sphere.layersIdBased[1];
        SphereOpt.DiscardDismantledSails.Value = discard;
        // Shell, frame and node are removed in that order; when kept, their sails add 45 to the
        // swarm.
        try { layer.RemoveDysonShell(1); layer.RemoveDysonFrame(1); layer.RemoveDysonNode(1); }
        finally { SphereOpt.DiscardDismantledSails.Value = true; }
        Assert.Equal(1 + returned, swarm.sailCursor);
        // A bullet at t = 0.99 becomes a sail on the next tick whatever the discard option, so the
        // cursor grows by one.
        swarm.AddBullet(new SailBullet { t = 0.99f });
        swarm.GameTick(GameMain.gameTick);
        Assert.Equal(2 + returned, swarm.sailCursor);
    }

    [Fact]
    public void LayerRemovalRebuildsRenderDataOnceWithTheGamesEndState()
    {
        DysonSphere patched = NewSphere(), plain = NewSphere();
        long uploads = patched.nrdBuffer.UploadedElements;
        patched.RemoveLayer(1);
        // With the patches, removing a layer uploads the node render pool exactly once.
        Assert.Equal(uploads + patched.nrdPool.Length, patched.nrdBuffer.UploadedElements);

        Harmony harmony = new Harmony("QuavaVex.BetterSphere.DismantlingPerformance");
        // All patches under this id are removed so that the same removal runs on the game's own
        // code; both classes are patched again in finally.
        harmony.UnpatchSelf();
        try { plain.RemoveLayer(1); }
        finally { harmony.CreateClassProcessor(typeof(DismantlingPerformance.BulkRemoval)).Patch(); harmony.CreateClassProcessor(typeof(DismantlingPerformance)).Patch(); }
        // The unpatched path uploads the pool three times, yet the render data, node rids and sail
        // cursor must end up the same.
        Assert.Equal(3 * plain.nrdPool.Length, plain.nrdBuffer.UploadedElements);
        Assert.Null(patched.layersIdBased[1]);
        Assert.Equal(plain.nrdCursor, patched.nrdCursor);
        Assert.Equal(plain.nrdPool.Take(plain.nrdCursor), patched.nrdPool.Take(patched.nrdCursor));
        Assert.Equal(plain.layersIdBased[2].nodePool.Select(n => n?.rid), patched.layersIdBased[2].nodePool.Select(n => n?.rid));
        Assert.Equal(plain.swarm.sailCursor, patched.swarm.sailCursor);
    }
}
