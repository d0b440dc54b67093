/*
 * Caps how many swarm sails, sail trails and rockets are drawn. It rewrites reads of the cursor
 * fields in the swarm and rocket rendering methods into static calls that may return a smaller
 * count. Only the loaded integer changes, and a limit of zero or below keeps the real cursor.
 * Limits are read from SphereOpt settings on every call, so a changed setting applies on the next
 * call without repatching.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;

namespace SphereOpt;

[HarmonyPatch]
internal static class LaunchVisualLimits
{
    [HarmonyTranspiler, HarmonyPatch(typeof(DysonSwarm), nameof(DysonSwarm.DrawModel))]
    static IEnumerable<CodeInstruction> LimitDrawModel(IEnumerable<CodeInstruction> instructions) => LimitSwarm(instructions);
    [HarmonyTranspiler, HarmonyPatch(typeof(DysonSwarm), nameof(DysonSwarm.DrawPost))]
    static IEnumerable<CodeInstruction> LimitDrawPost(IEnumerable<CodeInstruction> instructions) => LimitSwarm(instructions);
    [HarmonyTranspiler, HarmonyPatch(typeof(DysonSwarm), nameof(DysonSwarm.Dispatch_AppendNear))]
    static IEnumerable<CodeInstruction> LimitAppendNear(IEnumerable<CodeInstruction> instructions) => LimitSwarm(instructions);
    /// <summary>
    /// Shared by the three swarm transpilers. Each ldfld of sailCursor or bulletCursor becomes a
    /// static call that takes the swarm reference already on the stack, so the stack stays
    /// balanced. A method with no sailCursor read throws and fails to patch instead of staying
    /// unlimited; bulletCursor reads are optional.
    /// </summary>
    static IEnumerable<CodeInstruction> LimitSwarm(IEnumerable<CodeInstruction> instructions)
    {
        var sailCursor = AccessTools.Field(typeof(DysonSwarm), "sailCursor");
        var bulletCursor = AccessTools.Field(typeof(DysonSwarm), "bulletCursor");
        var source = instructions.ToList();
        if (!source.Any(instruction => instruction.LoadsField(sailCursor)))
            throw new InvalidOperationException("Expected a sail draw cursor.");
        foreach (var instruction in source)
        {
            if (instruction.LoadsField(sailCursor))
            {
                instruction.opcode = OpCodes.Call;
                instruction.operand = AccessTools.Method(typeof(LaunchVisualLimits), nameof(SailCursor));
            }
            else if (instruction.LoadsField(bulletCursor))
            {
                instruction.opcode = OpCodes.Call;
                instruction.operand = AccessTools.Method(typeof(LaunchVisualLimits), nameof(TrailCursor));
            }
            yield return instruction;
        }
    }

    [HarmonyTranspiler, HarmonyPatch(typeof(DysonRocketRenderer), nameof(DysonRocketRenderer.Update))]
    static IEnumerable<CodeInstruction> LimitRockets(IEnumerable<CodeInstruction> instructions)
    {
        var cursor = AccessTools.Field(typeof(DysonSphere), nameof(DysonSphere.rocketCursor));
        var getter = AccessTools.Method(typeof(LaunchVisualLimits), nameof(RocketCursor));
        var source = instructions.ToList();
        if (source.Count(instruction => instruction.LoadsField(cursor)) != 4)
            throw new InvalidOperationException("Expected four rocket renderer cursor reads.");
        foreach (var instruction in source)
        {
            if (instruction.LoadsField(cursor))
            {
                // The sphere is already on the stack, and pushing this (the renderer) matches
                // RocketCursor(sphere, renderer). Labels and exception blocks move to the inserted
                // load, so a branch into the old read runs both instructions.
                yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(instruction).MoveBlocksFrom(instruction);
                instruction.opcode = OpCodes.Call;
                instruction.operand = getter;
            }
            yield return instruction;
        }
    }

    /// <summary>
    /// Once the renderer holds at least the limit of rockets, every patched read gets 0 instead of
    /// the sphere's cursor. For example, with limit 200 and rocketCount 200 it returns 0.
    /// </summary>
    static int RocketCursor(DysonSphere sphere, DysonRocketRenderer renderer)
    {
        int limit = SphereOpt.RocketLimit.Value;
        return limit > 0 && renderer.rocketCount >= limit ? 0 : sphere.rocketCursor;
    }

    static int SailCursor(DysonSwarm swarm) => LimitCursor(swarm.sailCursor, SphereOpt.SailLimit.Value, 0);

    static int TrailCursor(DysonSwarm swarm) => LimitCursor(swarm.bulletCursor, SphereOpt.SailTrailLimit.Value, 1);

    /// <summary>
    /// Clamps to limit plus reservedSlots only when limit is positive. Example: cursor 5000 and
    /// limit 1000 give 1000 for sails and 1001 for trails, which reserve one slot. Limit 0 returns
    /// 5000.
    /// </summary>
    static int LimitCursor(int cursor, int limit, int reservedSlots) =>
        limit > 0 ? Math.Min(cursor, limit + reservedSlots) : cursor;
}
