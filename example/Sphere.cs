/*
 * Puts a main camera at the home planet, aimed below and behind the star, and runs one frame. For
 * each existing layer, it picks out the recorded draws whose _Radius matches the layer's orbit
 * radius and compares them with the cells of the layer's first shell. The last line counts draws
 * made with the game's own shell material.
 */
using System;
using System.Linq;
using UnityEngine;

namespace Example;

/// <summary>The sphere seen from the home planet: what the instanced renderer drew for each layer.</summary>
internal static class Sphere
{
    internal static void Show(World world)
    {
        Camera camera = GameCamera.main = new GameObject("Main Camera", typeof(Camera)).GetComponent<Camera>();
        // The camera looks from the home planet at a point 4000 below and 4000 behind the star on
        // the y and z axes.
        camera.transform.SetPositionAndRotation(world.Home.uPosition, Quaternion.LookRotation(world.Star.uPosition + new Vector3(0, -4000, -4000) - world.Home.uPosition));
        Graphics.Draws.Clear();
        World.Run(1);
        foreach (DysonSphereLayer layer in world.Sphere.layersIdBased.Where(layer => layer != null))
        {
            // A draw without a property block gives a null float, which never equals a radius, so
            // it matches no layer.
            DrawCall[] draws = Graphics.Draws.Where(draw => draw.Properties?.GetFloat("_Radius") == layer.orbitRadius).ToArray();
            DysonShell shell = layer.shellPool[1];
            // Gives the cells that cellPoint can fill, rounded up and capped at the cell count.
            // For example, if cellCost were 3, 50 points give (50 + 2) / 3 = 17 cells.
            int built = Math.Min(shell.cells.Length, (shell.cellPoint + DysonShell.cellCost - 1) / DysonShell.cellCost);
            Console.WriteLine($"Sphere layer {layer.id}: {shell.cells.Length} shell cells, {built} built, {draws.Sum(draw => draw.Count)} drawn in {draws.Length} draws, "
                + $"{shell.cells.Length - draws.Sum(draw => draw.Count)} culled or skipped: "
                + string.Join(", ", draws.GroupBy(draw => $"{draw.Mesh.name} ({draw.Material.shader.name})").Select(kind => $"{kind.Sum(draw => draw.Count)} x {kind.Key}")));
        }
        Console.WriteLine($"Game shell meshes drawn: {Graphics.Draws.Count(draw => draw.Material == Configs.builtin.dysonShellMat)}; frame and node shaders: "
            + $"{Configs.builtin.dysonFrameMat.shader.name}, {Configs.builtin.dysonNodeMat.shader.name}");
    }
}
