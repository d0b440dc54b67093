using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace SphereOpt;

/// <summary>
/// Marks the game's dismantling of a shell, frame or node, so that the sails it returns to the swarm can be told
/// from the sails that ejectors launch, which reach the swarm through the same AddSolarSail.
/// </summary>
[HarmonyPatch]
internal static class DismantledSails
{
    static bool dismantling;

    static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(DysonSphereLayer), nameof(DysonSphereLayer.RemoveDysonNode));
        yield return AccessTools.Method(typeof(DysonSphereLayer), nameof(DysonSphereLayer.RemoveDysonFrame));
        yield return AccessTools.Method(typeof(DysonSphereLayer), nameof(DysonSphereLayer.RemoveDysonShell));
    }

    // __state keeps the mark from before, so a removal inside another leaves it on for the rest of the outer one.
    // The finalizer also runs when the removal throws, so the mark never stays on.
    static void Prefix(out bool __state) { __state = dismantling; dismantling = true; }
    static void Finalizer(bool __state) => dismantling = __state;

    /// <summary>Drops a sail returned by dismantling while DiscardDismantledSails is on.</summary>
    [HarmonyPatch(typeof(DysonSwarm), nameof(DysonSwarm.AddSolarSail))]
    internal static class Swarm
    {
        static bool Prefix() => !dismantling || !SphereOpt.DiscardDismantledSails.Value;
    }
}
