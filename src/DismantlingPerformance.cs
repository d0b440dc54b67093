using HarmonyLib;

namespace SphereOpt;

/// <summary>
/// While the game removes a whole layer, the node render data rebuild that each node removal triggers is put off
/// and done once when the layer is gone, which leaves the same render data.
/// </summary>
[HarmonyPatch]
internal static class DismantlingPerformance
{
    static bool bulk, deferred;

    [HarmonyPrefix, HarmonyPatch(typeof(DysonSphere), nameof(DysonSphere.RebuildNodeRData))]
    static bool Defer()
    {
        deferred |= bulk;
        return !bulk;
    }

    [HarmonyPatch(typeof(DysonSphere), nameof(DysonSphere.RemoveLayer))]
    internal static class BulkRemoval
    {
        static void Prefix() => bulk = true;

        // Also runs when the removal throws, so later single removals are not left deferred.
        static void Finalizer(DysonSphere __instance)
        {
            bulk = false;
            if (!deferred) return;
            deferred = false;
            __instance.RebuildNodeRData();
        }
    }
}
