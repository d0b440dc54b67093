using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace SphereOpt;

[HarmonyPatch]
internal static class SurfaceDetailCapture
{
    internal static bool Available;

    internal static void Record(CommandBuffer commands, Camera camera, PlanetData planet)
    {
    }
}
