using HarmonyLib;

namespace SphereOpt;

[HarmonyPatch]
internal static class SwarmMemory
{
}
