using HarmonyLib;

namespace SphereOpt;

/// <summary>
/// The game builds its shells' cells but no longer their meshes, which the instanced layers replace.
/// </summary>
[HarmonyPatch]
internal static class Patch_DysonShell
{
    [HarmonyPatch(typeof(DysonShell), nameof(DysonShell.GenerateModelObjects))]
    [HarmonyPrefix]
    static bool GenerateModelObjects() => false;

    [HarmonyPatch(typeof(DysonShell), nameof(DysonShell.SetColor))]
    [HarmonyPostfix]
    static void SetColor(DysonShell __instance) => SphereOpt.UpdateColor(__instance);

    [HarmonyPatch(typeof(DysonSphere), nameof(DysonSphere.Free))]
    [HarmonyPostfix]
    static void Free(DysonSphere __instance)
    {
        SphereOpt.FindRenderer(__instance)?.Free();
        SphereOpt.RemoveRenderer(__instance);
    }
}
