/*
 * Replaces the drawn animation state of accelerated ejectors and silos with values computed from
 * the game tick. Accelerated means boosted, with reduced charge or cooldown spend, or with
 * FastNFurious multipliers. Silo updates record launch ticks per animation pool and silo entity.
 * At draw time the single entityAnimPool read in DrawInstancedBatches is redirected to
 * AnimationsForDraw, which edits a copy so the simulation's pool is untouched. Ejectors get a
 * looping phase, and silos get a cooldown derived from recorded launches. Until BindFastNFurious
 * finds the plugin, multipliers count as 1.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Threading;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;

namespace SphereOpt;

[HarmonyPatch]
internal static class LauncherAnimations
{
    internal const string FastNFuriousGuid = "LokiMoonLabs.FastNFurious";
    /// <summary>
    /// These stay null until BindFastNFurious finds the plugin and entry. They are read with
    /// null-conditionals, so a missing entry counts as disabled or 1.
    /// </summary>
    static ConfigEntry<bool> fastEnabled;
    static ConfigEntry<int> fastEjector;
    static ConfigEntry<int> fastSilo;
    /// <summary>
    /// A reusable copy handed to the renderer. It is shared by all factories and overwritten by the
    /// next call that copies.
    /// </summary>
    static AnimData[] renderAnimations;

    // Remember when each silo last fired during the simulation.
    [HarmonyPrefix, HarmonyPatch(typeof(SiloComponent), nameof(SiloComponent.InternalUpdate))]
    static void BeforeSiloUpdate(ref SiloComponent __instance, out int __state) => __state = __instance.autoIndex;

    /// <summary>
    /// A launch counts only when the silo fired, direction is -1 and autoIndex advanced by exactly
    /// one during this update. Ticks are kept per pool array in a ConditionalWeakTable, so entries
    /// go once the array is collected. This write pairs with the Volatile.Read in
    /// AnimationsForDraw.
    /// </summary>
    [HarmonyPostfix, HarmonyPatch(typeof(SiloComponent), nameof(SiloComponent.InternalUpdate))]
    static void AfterSiloUpdate(ref SiloComponent __instance, AnimData[] animPool, int __state)
    {
        if (!SphereOpt.VanillaLauncherAnimations.Value || !__instance.fired || __instance.direction != -1 || __instance.autoIndex != __state + 1)
            return;
        Volatile.Write(ref SiloPulses.GetOrCreateValue(animPool).GetOrAdd(__instance.entityId, _ => new())
            .LastLaunch, GameMain.gameTick);
    }

    [HarmonyTranspiler, HarmonyPatch(typeof(FactoryModel), nameof(FactoryModel.DrawInstancedBatches))]
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var field = AccessTools.Field(typeof(PlanetFactory), nameof(PlanetFactory.entityAnimPool));
        var result = instructions.ToList();
        // Single throws unless there is exactly one read. The call takes the factory already on
        // the stack in place of the field load.
        var instruction = result.Single(instruction => instruction.LoadsField(field));
        instruction.opcode = OpCodes.Call;
        instruction.operand = AccessTools.Method(typeof(LauncherAnimations), nameof(AnimationsForDraw));
        return result;
    }

    /// <summary>
    /// Returns entityAnimPool itself when no entry needs changing; otherwise it returns the shared
    /// copy with edited entries.
    /// </summary>
    static AnimData[] AnimationsForDraw(PlanetFactory factory)
    {
        var animations = factory.entityAnimPool;
        var system = factory.factorySystem;
        if (!SphereOpt.VanillaLauncherAnimations.Value || system == null) return animations;

        bool copied = false;
        long tick = GameMain.gameTick;
        int ejectorMultiplier = fastEnabled?.Value == true ? fastEjector?.Value ?? 1 : 1;
        int siloMultiplier = fastEnabled?.Value == true ? fastSilo?.Value ?? 1 : 1;

        for (int i = 1; i < system.ejectorCursor; i++)
        {
            ref var launcher = ref system.ejectorPool[i];
            // Skips empty slots and ejectors that are neither moving nor firing (&& binds before
            // ||).
            if (launcher.id != i || launcher.direction == 0 && !launcher.fired) continue;
            var id = launcher.entityId;
            var prefab = LDB.items.Select(factory.entityPool[id].protoId)?.prefabDesc;
            if (prefab == null || !Accelerated(launcher.boost, launcher.chargeSpend,
                launcher.coldSpend, prefab.ejectorChargeFrame, prefab.ejectorColdFrame, ejectorMultiplier))
                continue;
            CopyForDraw(animations, ref copied);
            renderAnimations[id].time = VisualPhase(tick, id,
                prefab.ejectorChargeFrame, prefab.ejectorColdFrame);
        }

        SiloPulses.TryGetValue(animations, out var pulses);
        for (int i = 1; i < system.siloCursor; i++)
        {
            ref var launcher = ref system.siloPool[i];
            if (launcher.id != i) continue;
            var id = launcher.entityId;
            var prefab = LDB.items.Select(factory.entityPool[id].protoId)?.prefabDesc;
            // For silos, animation power above 1.01 also counts as accelerated.
            if (prefab == null || !Accelerated(launcher.boost || animations[id].power > 1.01f,
                launcher.chargeSpend, launcher.coldSpend, prefab.siloChargeFrame,
                prefab.siloColdFrame, siloMultiplier))
                continue;
            float desiredTime = 0;
            if (pulses != null && pulses.TryGetValue(id, out var pulse))
            {
                var launchTick = Volatile.Read(ref pulse.LastLaunch);
                var visibleAge = SiloCooldown(tick, launchTick, ref pulse.VisibleLaunch,
                    prefab.siloChargeFrame, prefab.siloColdFrame);
                // Maps age 0 to coldFrames-1 onto -1 up to just under 0; for example, age 30 of
                // 120 cold frames gives -0.75. Without a visible launch the time stays 0.
                if (visibleAge >= 0) desiredTime = visibleAge / (float)prefab.siloColdFrame - 1;
            }
            // Skips copying when the pool already shows the wanted time with power at most 1.
            // Otherwise the copy also gets power clamped to 1.
            if (animations[id].time == desiredTime && animations[id].power <= 1) continue;
            CopyForDraw(animations, ref copied);
            renderAnimations[id].time = desiredTime;
            renderAnimations[id].power = Math.Min(animations[id].power, 1);
        }

        return copied ? renderAnimations : animations;
    }

    /// <summary>
    /// True when both frame counts are positive and any of these holds: boost, a multiplier above
    /// 1, or a spend below its frames × 10000. The long literal keeps the product from overflowing
    /// int.
    /// </summary>
    static bool Accelerated(bool boost, int chargeSpend, int coldSpend,
        int chargeFrames, int coldFrames, int multiplier) =>
        chargeFrames > 0 && coldFrames > 0 && (boost || multiplier > 1 ||
        chargeSpend < chargeFrames * 10000L || coldSpend < coldFrames * 10000L);

    /// <summary>
    /// Copies at most once per AnimationsForDraw call and reallocates only when the pool length
    /// differs.
    /// </summary>
    static void CopyForDraw(AnimData[] source, ref bool copied)
    {
        if (copied) return;
        if (renderAnimations == null || renderAnimations.Length != source.Length)
            renderAnimations = new AnimData[source.Length];
        Array.Copy(source, renderAnimations, source.Length);
        copied = true;
    }

    /// <summary>
    /// Keeps the visible cooldown start apart from the latest launch, so closely repeated launches
    /// don't restart it. With charge 60 and cold 120: visible start 1000 and a launch at 1100
    /// differ by 100, under 180, so 1000 stays, and tick 1130 gives age 130 ≥ 120, so -1. A launch
    /// at 1180 restarts at 1180.
    /// </summary>
    static long SiloCooldown(long tick, long lastLaunch, ref long visibleLaunch,
        int chargeFrames, int coldFrames)
    {
        if (lastLaunch >= 0 && tick >= lastLaunch && tick - lastLaunch < coldFrames)
        {
            // A new burst of launches restarts the visible cooldown.
            if (visibleLaunch < 0 || lastLaunch - visibleLaunch >=
                chargeFrames + (long)coldFrames)
                visibleLaunch = lastLaunch;
        }

        var age = tick - visibleLaunch;
        return visibleLaunch < 0 || age < 0 || age >= coldFrames ? -1 : age;
    }

    /// <summary>
    /// Cycles through charge frames then cold frames, with an offset derived from the entity id so
    /// ejectors with different ids sit at different points. With charge 60 and cold 120: cycle 30
    /// gives 0.5, cycle 90 (burst 30) gives 10.5, and cycle 150 (burst 90) gives -0.25.
    /// </summary>
    static float VisualPhase(long tick, int entityId, int chargeFrames, int coldFrames)
    {
        uint offset = unchecked((uint)(entityId * -1640531535));
        long cycle = (tick + offset) % (chargeFrames + (long)coldFrames);
        if (cycle < chargeFrames) return (float)cycle / chargeFrames;
        var burst = cycle - chargeFrames;
        return burst < 60 ? 10 + burst / 60f : (float)burst / coldFrames - 1;
    }

    static readonly ConditionalWeakTable<AnimData[], ConcurrentDictionary<int, SiloPulse>> SiloPulses = new();

    /// <summary>
    /// -1 in either field means no launch has been seen yet.
    /// </summary>
    sealed class SiloPulse { public long LastLaunch = -1, VisibleLaunch = -1; }
    /// <summary>
    /// An entry that doesn't exist leaves its field null.
    /// </summary>
    internal static void BindFastNFurious()
    {
        if (!Chainloader.PluginInfos.TryGetValue(FastNFuriousGuid, out var info) || info.Instance == null) return;
        var config = info.Instance.Config;
        config.TryGetEntry("3. Advanced", "multiplierEnabled", out fastEnabled);
        config.TryGetEntry("1. Factory", "ejectorMultiplier", out fastEjector);
        config.TryGetEntry("1. Factory", "siloMultiplier", out fastSilo);
    }
}
