using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace SphereOpt;

/// <summary>
/// Keeps the vegetation and vein batches that the game draws on the live planet each frame, so the Starmap
/// capture can draw them again.
/// </summary>
[HarmonyPatch(typeof(PlanetSimulator), nameof(PlanetSimulator.DrawNatural))]
internal static class SurfaceDetailCapture
{
    internal static bool Available;
    private static readonly List<(Mesh mesh, int submesh, Material material, Matrix4x4[] matrices, MaterialPropertyBlock properties)> kept = new();
    private static PlanetData drawn;

    [HarmonyPrefix]
    private static void BeforeDraw(PlanetSimulator __instance)
    {
        kept.Clear();
        drawn = __instance.planetData;
    }

    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> KeepDraws(IEnumerable<CodeInstruction> instructions) =>
        instructions.MethodReplacer(AccessTools.Method(typeof(Graphics), nameof(Graphics.DrawMeshInstanced), new[] { typeof(Mesh), typeof(int),
                typeof(Material), typeof(Matrix4x4[]), typeof(int), typeof(MaterialPropertyBlock), typeof(ShadowCastingMode), typeof(bool), typeof(int), typeof(Camera) }),
            AccessTools.Method(typeof(SurfaceDetailCapture), nameof(DrawAndKeep)));

    private static void DrawAndKeep(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count,
        MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows, int layer, Camera camera)
    {
        Graphics.DrawMeshInstanced(mesh, submeshIndex, material, matrices, count, properties, castShadows, receiveShadows, layer, camera);
        // The game may reuse its matrix array, so the drawn part is copied.
        Matrix4x4[] copy = new Matrix4x4[count < 0 ? matrices.Length : count];
        Array.Copy(matrices, copy, copy.Length);
        kept.Add((mesh, submeshIndex, material, copy, properties));
    }

    /// <summary>
    /// Adds the batches last drawn on this planet, without the instances on the hemisphere facing away from the
    /// capture camera.
    /// </summary>
    internal static void Record(CommandBuffer commands, Camera camera, PlanetData planet)
    {
        if (!Available || planet != drawn || planet.gameObject == null) return;
        Vector3 center = planet.gameObject.transform.position, view = camera.transform.position - center;
        foreach (var batch in kept)
        {
            Matrix4x4[] near = Array.FindAll(batch.matrices, matrix =>
                (matrix.m03 - center.x) * view.x + (matrix.m13 - center.y) * view.y + (matrix.m23 - center.z) * view.z >= 0);
            if (near.Length > 0) commands.DrawMeshInstanced(batch.mesh, batch.submesh, batch.material, 0, near, near.Length, batch.properties);
        }
    }
}
