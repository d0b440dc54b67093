/*
 * Boosts the first ejector and silo for 60 frames, keeping only the last frame's draws. It then
 * prints the sphere's power per tick with its three rates and how many sails, trails and rockets
 * were drawn. Last, it prints each launcher's animation time both in the game's pool and in the
 * buffer sent to the GPU.
 */
using System;
using System.Linq;
using UnityEngine;

namespace Example;

/// <summary>Sphere power, the sails, sail trails and rockets drawn, and the animation times of the boosted launchers.</summary>
internal static class PowerAndLaunch
{
    internal static void Show(World world)
    {
        DysonSphere sphere = world.Sphere;
        FactorySystem system = world.Factory.factorySystem;
        system.ejectorPool[1].boost = system.siloPool[1].boost = true;
        World.Run(59);
        // Clearing before the final frame leaves only that frame's draws for Drawn to count.
        Graphics.Draws.Clear();
        World.Run(1);
        system.ejectorPool[1].boost = system.siloPool[1].boost = false;
        Console.WriteLine($"Sphere power: {sphere.energyGenCurrentTick:N0} a tick (node {sphere.energyGenPerNode:N0}, frame {sphere.energyGenPerFrame:N0}, shell cell {sphere.energyGenPerShell:N0})");
        BuiltinConfig builtin = Configs.builtin;
        Console.WriteLine($"Drawn: {Drawn(builtin.dysonSailMat)} sails, {Drawn(builtin.dysonBulletMat)} sail trails, {Drawn(builtin.dysonRocketMat)} rockets");
        // Entity 1 is read as the ejector and entity 2 as the silo.
        AnimData[] game = world.Factory.entityAnimPool, drawn = (AnimData[])world.Factory.planet.factoryModel.animBuffer.Data;
        Console.WriteLine($"Boosted launcher animation time, game / drawn: ejector {game[1].time:0.00} / {drawn[1].time:0.00}, silo {game[2].time:0.00} / {drawn[2].time:0.00}");
    }

    /// <summary>
    /// Gives the largest instance count among draws using the material; DefaultIfEmpty makes this 0
    /// when no draw used it, where Max alone would throw.
    /// </summary>
    static int Drawn(Material material) => Graphics.Draws.Where(d => d.Material == material).Select(d => d.Count).DefaultIfEmpty().Max();
}
