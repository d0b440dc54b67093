/*
 * Replaces the node color update in DysonSphere.DrawModel with UpdateColors, which recomputes each
 * node's HSV color and writes only changed entries. In the universe view with the setting on, it
 * uploads only the span from the first to the last change. There, colors are converted through a
 * bounded cache keyed by packed RGBA.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace SphereOpt;

// Upload only the contiguous changed color range. The profiler sample remains around
// the replaced block.
[HarmonyPatch(typeof(DysonSphere), nameof(DysonSphere.DrawModel))]
internal static class NodeRenderUpload
{
    [HarmonyTranspiler]
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();
        var begin = AccessTools.Method(typeof(DeepProfiler), nameof(DeepProfiler.BeginSample),
            new[] { typeof(DPEntry), typeof(int), typeof(long) });
        var upload = AccessTools.Method(typeof(ComputeBuffer), nameof(ComputeBuffer.SetData), new[] { typeof(System.Array) });
        var convert = AccessTools.Method(typeof(Color), nameof(Color.RGBToHSV));
        // The block runs from just after the profiler BeginSample call to just before the
        // _Global_DS_RenderPlace string load. It must end with SetData(Array) and contain exactly
        // one RGBToHSV call, or patching fails.
        int start = code.FindIndex(instruction => instruction.Calls(begin)) + 1;
        int end = code.FindIndex(instruction => instruction.opcode == OpCodes.Ldstr &&
            Equals(instruction.operand, "_Global_DS_RenderPlace"));
        if (start <= 0 || end <= start || !code[end - 1].Calls(upload) ||
            code.GetRange(start, end - start).Count(instruction => instruction.Calls(convert)) != 1)
            throw new System.InvalidOperationException("The node color update block changed.");

        // Removing the block is valid only if none of its instructions carries exception blocks
        // and no outside instruction targets a label inside it.
        var internalLabels = new HashSet<Label>(code.Skip(start).Take(end - start).SelectMany(i => i.labels));
        if (code.Skip(start).Take(end - start).Any(i => i.blocks.Count != 0) ||
            code.Take(start).Concat(code.Skip(end)).Any(i =>
            i.operand is Label label && internalLabels.Contains(label)))
            throw new System.InvalidOperationException("Unexpected control flow around the node color update.");

        code.RemoveRange(start, end - start);
        code.Insert(start, new CodeInstruction(OpCodes.Ldarg_0));
        code.Insert(start + 1, new CodeInstruction(OpCodes.Call,
            AccessTools.Method(typeof(NodeRenderUpload), nameof(UpdateColors))));
        return code;
    }

    static void UpdateColors(DysonSphere sphere)
    {
        bool compactRender = DysonSphere.renderPlace == ERenderPlace.Universe && SphereOpt.OptimizeNodeUploads.Value;
        var pool = sphere.nrdPool;
        // firstChanged starts at the cursor and lastChanged at 0, so the first change sets both.
        int firstChanged = sphere.nrdCursor;
        int lastChanged = 0;
        for (int i = 1; i < sphere.nrdCursor; i++)
        {
            ref var rdata = ref pool[i];
            if (rdata.layerId == 0) continue;
            var node = sphere.FindNode(rdata.layerId, rdata.id);
            if (node == null) continue;
            // Both paths produce the same HSV-plus-alpha vector; only the compact path uses the
            // cache.
            Vector4 color = compactRender ? RenderColor(node.color) : ConvertColor(node.color);
            if (rdata.color.Equals(color)) continue;
            rdata.color = color;
            if (i < firstChanged) firstChanged = i;
            lastChanged = i;
        }

        if (!compactRender)
        {
            sphere.nrdBuffer.SetData(pool);
            return;
        }

        // Example: changes in slots 3 and 7 upload slots 3 to 7, including unchanged 4 to 6. With
        // no change and a cursor of at least 1, lastChanged stays below firstChanged and nothing
        // is sent.
        if (lastChanged >= firstChanged)
            sphere.nrdBuffer.SetData(pool, firstChanged, firstChanged,
                lastChanged - firstChanged + 1);
    }

    static readonly Dictionary<uint, Vector4> Colors = new();

    /// <summary>
    /// Packs the four bytes into one key. The whole cache is dropped once it holds 4096 colors.
    /// </summary>
    static Vector4 RenderColor(Color32 source)
    {
        uint key = source.r | ((uint)source.g << 8) | ((uint)source.b << 16) | ((uint)source.a << 24);
        if (Colors.TryGetValue(key, out var converted)) return converted;
        converted = ConvertColor(source);
        if (Colors.Count >= 4096) Colors.Clear();
        Colors.Add(key, converted);
        return converted;
    }

    static Vector4 ConvertColor(Color rgb)
    {
        Color.RGBToHSV(rgb, out float h, out float s, out float v);
        return new Vector4(h, s, v, rgb.a);
    }
}
