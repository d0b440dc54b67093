/*
 * Skips the swarm and rocket draw and update methods when they render to the universe view and the
 * matching hide setting is on.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace SphereOpt;

[HarmonyPatch]
internal static class LaunchVisuals
{
    static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(DysonSwarm), nameof(DysonSwarm.DrawModel));
        yield return AccessTools.Method(typeof(DysonSwarm), nameof(DysonSwarm.DrawPost));
        yield return AccessTools.Method(typeof(DysonRocketRenderer), nameof(DysonRocketRenderer.Update));
        yield return AccessTools.Method(typeof(DysonRocketRenderer), nameof(DysonRocketRenderer.Draw));
    }

    /// <summary>
    /// Returning false skips the original. __0 is the render place argument, and any other place
    /// always runs. DysonSwarm methods follow HideSwarm, and the two rocket renderer methods follow
    /// HideRockets.
    /// </summary>
    static bool Prefix(ERenderPlace __0, MethodBase __originalMethod) =>
        __0 != ERenderPlace.Universe ||
        (__originalMethod.DeclaringType == typeof(DysonSwarm) ? !SphereOpt.HideSwarm.Value :
        !SphereOpt.HideRockets.Value);
}
