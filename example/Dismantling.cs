/*
 * Builds a separate GameData with one star, a two-layer sphere and a swarm of short-lived sails.
 * It runs that world, then drains the swarm, dismantles a frame and removes a layer, printing
 * cursor and buffer counts after each step. GameMain.data is swapped in at the start and restored
 * at the end, so the shared world is left as it was.
 */
using System;
using UnityEngine;

namespace Example;

/// <summary>
/// A swarm draining and compacting, a frame dismantled and a layer removed, in a star of their own so that the
/// world's other parts stay as they are.
/// </summary>
internal static class Dismantling
{
    internal static void Show()
    {
        // Both names are read before the assignment, so world keeps the shared data and data the
        // new one. Every later call here reaches the new data through GameMain.data.
        GameData world = GameMain.data, data = GameMain.data = new GameData();
        DysonSphere sphere = data.CreateDysonSphere(data.NewStar(EStarType.MainSeqStar, new Vector3(50000, 0, 0)).index);
        for (int l = 1; l <= 2; l++)
        {
            DysonSphereLayer layer = sphere.AddLayer(3000 * l, Quaternion.identity);
            // Pool cursors start at 1, so the four nodes get ids 1 to 4, each with 30 structure
            // points.
            for (int n = 0; n < 4; n++) layer.nodePool[layer.NewDysonNode(new Vector3(n, 1, n % 2))].sp = 30;
            layer.framePool[layer.NewDysonFrame(1, 2)].spA = 20;
            layer.shellPool[layer.NewDysonShell(new[] { 1, 2, 3 })].cellPoint = 50;
        }
        DysonSwarm swarm = sphere.swarm;
        swarm.sailLife = 30;
        // sailLife is set before the sails are added, and the 40 frames run next are more than
        // those 30 ticks.
        for (int i = 0; i < 5000; i++) swarm.AddSolarSail(new DysonSail { pos = new Vector3(53000, 0, 0) });
        int cursor = swarm.sailCursor;
        World.Run(40);
        Console.WriteLine($"Swarm: 5000 sails of 30 ticks used slots up to {cursor}; drained, its cursor is {swarm.sailCursor} and its free list {swarm.sailRecycleCursor}");
        sphere.layersIdBased[1].RemoveDysonFrame(1);
        Console.WriteLine($"Frame of 20 structure points dismantled: swarm cursor {swarm.sailCursor} (sails discarded)");
        // This baseline lets the printed count divide the uploads made by RemoveLayer by
        // nrdPool.Length, giving whole rebuilds of the node buffer.
        long uploads = sphere.nrdBuffer.UploadedElements;
        sphere.RemoveLayer(2);
        Console.WriteLine($"Layer 2 removed (4 nodes): node render data rebuilt {(sphere.nrdBuffer.UploadedElements - uploads) / sphere.nrdPool.Length} time(s), {sphere.nrdCursor - 1} nodes left, swarm cursor {swarm.sailCursor}");
        // Restores the shared data swapped out at the start.
        GameMain.data = world;
    }
}
