/*
 * Before each DrawModels, a Harmony prefix has SphereOpt's shell renderer for the same sphere draw
 * at that place. Because the prefix returns void, the original method still runs after it.
 */
using HarmonyLib;

namespace SphereOpt;

[HarmonyPatch(typeof(DysonSphereSegmentRenderer), nameof(DysonSphereSegmentRenderer.DrawModels))]
internal static class Patch_DysonSphereSegmentRenderer
{
    [HarmonyPrefix]
    static void DrawModels(DysonSphereSegmentRenderer __instance, ERenderPlace place) =>
        SphereOpt.getInstDysonShellRendererForSphere(__instance.dysonSphere).Draw(place);
}
