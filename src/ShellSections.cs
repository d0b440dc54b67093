/*
 * Splits a shell layer's hex cells into up to 27 spatial sections on a 3x3x3 grid and draws only
 * sections that pass a view test. The constructor buckets the cells and grows each section's
 * bounds. DrawIfUseful tests the sections and returns false when too many cells are visible.
 * Otherwise it builds one shared indirect-argument buffer and per-section cell buffers on first
 * need and issues indirect draws. Free releases the GPU buffers.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace SphereOpt {
    internal sealed class ShellSections {
        private const int SectionCount = 27;
        private static readonly int HexBuffer = Shader.PropertyToID("_HexBuffer");
        private static readonly int[] CandidatePlanes = { 0, 1, 2, 3 };
        private readonly Section[] sections = new Section[SectionCount];
        private ComputeBuffer arguments;

        public ShellSections(List<InstDysonShellLayer.HexData> cells, float radius) {
            foreach (var cell in cells) {
                Vector3 p = cell.pos;
                // Each axis maps to 0, 1 or 2 around plus or minus radius/3. With radius 300, a
                // cell at (-150, 50, 200) lands in 0 + 3*1 + 9*2 = 21.
                int index = Bucket(p.x, radius) + 3 * Bucket(p.y, radius) + 9 * Bucket(p.z, radius);
                var section = sections[index];
                // The first cell seeds a zero-size bounds at its own position, so later cells grow
                // it from there rather than from the origin.
                if (section == null) { section = sections[index] = new() { Bounds = new Bounds(p, Vector3.zero) }; }
                else section.Bounds.Encapsulate(p);
                section.Cells.Add(cell);
            }
        }
        private static int Bucket(float coordinate, float radius) => coordinate < -radius / 3f ? 0 : coordinate > radius / 3f ? 2 : 1;

        public bool DrawIfUseful(Camera camera, Plane[] planes, Vector3 position, Quaternion rotation, float padding,
                                 int total, Mesh fullMesh, Mesh distantMesh, bool simplified, Material material,
                                 MaterialPropertyBlock properties, Bounds drawBounds, int layer) {
            int visibleCount = 0;
            foreach (var section in sections) {
                if (section == null) continue;
                var center = position + rotation * section.Bounds.center;
                // The bounds cover only cell centres, so padding is added to the sphere radius.
                float sectionRadius = section.Bounds.extents.magnitude + padding;
                section.Visible = InsideView(camera.transform.position, center, sectionRadius, planes);
                if (section.Visible) visibleCount += section.Cells.Count;
            }
            // With 1000 cells, 800 visible returns false without drawing.
            if (visibleCount > total * 0.75f) return false;
            // Nothing visible counts as handled with no draws.
            if (visibleCount == 0) return true;

            if (arguments == null) {
                // There are ten uints per section: five for the full mesh at s*10 and five for the
                // distant mesh at s*10+5. Empty sections stay zero.
                var data = new uint[SectionCount * 10];
                for (int s = 0; s < SectionCount; s++)
                    if (sections[s] != null) { FillArguments(data, s * 10, fullMesh, sections[s].Cells.Count); FillArguments(data, s * 10 + 5, distantMesh, sections[s].Cells.Count); }
                (arguments = new ComputeBuffer(2 * SectionCount, 5 * sizeof(uint), ComputeBufferType.IndirectArguments)).SetData(data);
            }
            for (int s = 0; s < SectionCount; s++) {
                var section = sections[s];
                if (section == null || !section.Visible) continue;
                // A section's cell buffer is created the first time it is visible and then kept.
                if (section.Buffer == null) { (section.Buffer = new ComputeBuffer(section.Cells.Count, InstDysonShellLayer.HEXDATA_STRIDE)).SetData(section.Cells); }
                properties.SetBuffer(HexBuffer, section.Buffer);
                // The byte offset selects the section's argument block, so section 4 drawn
                // simplified starts at (40 + 5) * 4 = 180 bytes.
                Graphics.DrawMeshInstancedIndirect(simplified ? distantMesh : fullMesh, 0, material, drawBounds, arguments, (s * 10 + (simplified ? 5 : 0)) * sizeof(uint), properties, ShadowCastingMode.Off, false, layer, camera);
            }
            return true;
        }

        internal static bool InsideView(Vector3 eye, Vector3 center, float radius, Plane[] planes) {
            // Only the first four planes are tested, each measured from the eye. A sphere is out
            // when its centre lies more than its radius on a plane's negative side.
            foreach (var index in CandidatePlanes) if (Vector3.Dot(planes[index].normal, center - eye) < -radius) return false;
            return true;
        }
        internal static void FillArguments(uint[] data, int offset, Mesh mesh, int count) {
            // Only submesh 0 is described; the fifth field, start instance, stays 0.
            data[offset] = mesh.GetIndexCount(0); data[offset + 1] = (uint)count; data[offset + 2] = mesh.GetIndexStart(0); data[offset + 3] = mesh.GetBaseVertex(0);
        }
        public void Free() { arguments?.Release(); foreach (var section in sections) section?.Buffer?.Release(); }
        /// <summary>
        /// Visible is rewritten for every section on each DrawIfUseful call before the draw loop
        /// reads it.
        /// </summary>
        private sealed class Section { public readonly List<InstDysonShellLayer.HexData> Cells = new(); public Bounds Bounds; public ComputeBuffer Buffer; public bool Visible; }
    }
}
