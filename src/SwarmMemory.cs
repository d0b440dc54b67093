using System;
using HarmonyLib;

namespace SphereOpt;

/// <summary>
/// Compacts a swarm's sails after its tick: the live sails move to the front in their order, so the sail cursor,
/// the free list and the pool shrink and the swarm's loops and draws cover fewer slots.
/// </summary>
[HarmonyPatch]
internal static class SwarmMemory
{
    internal const int MinEmptySlots = 4096;
    /// <summary>Sails in flight from this many on are heavy launch activity, which soon refills the free slots.</summary>
    internal const int HeavyLaunches = 256;

    [HarmonyPostfix, HarmonyPatch(typeof(DysonSwarm), nameof(DysonSwarm.GameTick))]
    static void AfterTick(DysonSwarm __instance)
    {
        int used = __instance.sailCursor - 1, empty = __instance.sailRecycleCursor;
        // A drained swarm, or one whose empty slots are at least MinEmptySlots and half the used range.
        if (SphereOpt.AutoOptimizeSolarSails.Value && __instance.bulletCursor - 1 < HeavyLaunches && empty > 0 &&
            (empty == used || empty >= MinEmptySlots && empty * 2 >= used))
            Compact(__instance);
    }

    static void Compact(DysonSwarm swarm)
    {
        DysonSail[] pool = new DysonSail[swarm.sailCursor - swarm.sailRecycleCursor];
        int cursor = 1;
        for (int i = 1; i < swarm.sailCursor; i++)
        {
            if (swarm.sailPool[i].id != i) continue;
            pool[cursor] = swarm.sailPool[i];
            pool[cursor].id = cursor;
            cursor++;
        }
        swarm.sailPool = pool;
        swarm.sailCursor = cursor;
        swarm.sailRecycle = Array.Empty<int>();
        swarm.sailRecycleCursor = 0;
    }
}
