using HarmonyLib;

namespace SphereOpt;

[HarmonyPatch]
internal static class DismantlingPerformance
{
    [HarmonyPatch]
    internal static class BulkRemoval
    {
    }
}
