/*
 * Narrows the node render data upload in DysonSphere.GameTick to the slots below nrdCursor when
 * the setting allows it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace SphereOpt;

[HarmonyPatch(typeof(DysonSphere), nameof(DysonSphere.GameTick))]
internal static class NodeTickUpload
{
    [HarmonyTranspiler]
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();
        var upload = AccessTools.Method(typeof(ComputeBuffer), nameof(ComputeBuffer.SetData), new[] { typeof(Array) });
        var pool = AccessTools.Field(typeof(DysonSphere), nameof(DysonSphere.nrdPool));
        var buffer = AccessTools.Field(typeof(DysonSphere), nameof(DysonSphere.nrdBuffer));
        // Matches this.nrdBuffer.SetData(this.nrdPool) as five instructions. The range starts at 4
        // so i - 4 stays in bounds, and anything but exactly one match fails patching.
        int[] matches = Enumerable.Range(4, Math.Max(0, code.Count - 4)).Where(i =>
            code[i].Calls(upload) && code[i - 1].LoadsField(pool) &&
            code[i - 2].opcode == OpCodes.Ldarg_0 && code[i - 3].LoadsField(buffer) &&
            code[i - 4].opcode == OpCodes.Ldarg_0).ToArray();
        if (matches.Length != 1)
            throw new InvalidOperationException("The simulation node upload changed.");
        int index = matches[0];
        var call = code[index];
        // Pushing this turns the call into Upload(buffer, pool, sphere). Labels and blocks move so
        // that jumps to the call still run the new load first.
        code.Insert(index, new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(call).MoveBlocksFrom(call));
        call.opcode = OpCodes.Call;
        call.operand = AccessTools.Method(typeof(NodeTickUpload), nameof(Upload));
        return code;
    }

    static void Upload(ComputeBuffer buffer, DysonNodeRData[] pool, DysonSphere sphere)
    {
        int cursor = sphere.nrdCursor;
        // Falls back to a full upload when the setting is off, the cursor is 0 or below, or the
        // cursor is not below the pool length. Example: pool length 1024 and cursor 300 send slots
        // 0 to 299.
        if (!SphereOpt.OptimizeNodeTickUploads.Value || cursor <= 0 || cursor >= pool.Length)
            buffer.SetData(pool);
        else
            buffer.SetData(pool, 0, 0, cursor);
    }
}
