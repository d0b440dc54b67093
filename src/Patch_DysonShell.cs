using HarmonyLib;

namespace SphereOpt;

[HarmonyPatch]
internal static class Patch_DysonShell
{
}
