using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace SphereOpt;

/// <summary>
/// The cells of one sphere layer's shells, one HexData a cell, drawn instanced in three groups by construction
/// progress: none, partial and complete. Each group has its own buffers and ShellSections.
/// </summary>
public class InstDysonShellLayer
{
    public struct HexData
    {
        public Vector3 pos;
        public float progress;
        public Color32 color;
    }

    public const int HEXDATA_STRIDE = 20;
    /// <summary>
    /// Layers with more cells than this leave their unbuilt cells out in normal play when SkipUnbuiltShellCells is on.
    /// </summary>
    internal const int LargeLayerCells = 512;
    private static readonly int HexBuffer = Shader.PropertyToID("_HexBuffer"), Rotation = Shader.PropertyToID("_LayerRotation"),
        Center = Shader.PropertyToID("_Center"), Radius = Shader.PropertyToID("_Radius");
    internal static readonly Mesh FullMesh = CellMesh("Shell cell", 6), DistantMesh = CellMesh("Shell cell (distant)", 3);
    internal readonly DysonSphereLayer Layer;
    internal readonly Group[] groups = { new Group(), new Group(), new Group() };
    /// <summary>
    /// Each shell as it was when the cells were built, so that a changed, added or removed shell rebuilds them.
    /// </summary>
    private readonly List<(DysonShell shell, Vector3[] cells, int points)> built = new();
    private readonly MaterialPropertyBlock properties = new MaterialPropertyBlock();
    private int cellCount;

    public InstDysonShellLayer(DysonSphereLayer layer) { Layer = layer; }

    /// <summary>
    /// A polygon of the given sides around the cell's centre, one cell wide, in the plane that the shader turns to
    /// the sphere's surface.
    /// </summary>
    private static Mesh CellMesh(string name, int sides)
    {
        var vertices = new Vector3[sides + 1];
        var triangles = new int[sides * 3];
        for (int i = 0; i < sides; i++)
        {
            double angle = i * 2 * Math.PI / sides;
            vertices[i + 1] = new Vector3((float)Math.Cos(angle), 0, (float)Math.Sin(angle)) * (DysonShell.cellSize / 2);
            triangles[3 * i + 1] = i + 1;
            triangles[3 * i + 2] = (i + 1) % sides + 1;
        }
        return new Mesh { name = name, vertices = vertices, triangles = triangles };
    }

    private IEnumerable<DysonShell> Shells()
    {
        for (int i = 1; i < Layer.shellCursor; i++)
            if (Layer.shellPool[i] is DysonShell shell && shell.id == i) yield return shell;
    }

    private void Build()
    {
        Free();
        built.Clear();
        foreach (Group group in groups) { group.Cells.Clear(); group.Shells.Clear(); }
        foreach (DysonShell shell in Shells())
        {
            built.Add((shell, shell.cells, shell.cellPoint));
            for (int c = 0; c < shell.cells.Length; c++)
            {
                // Cell c is built from the shell's structure points c * cellCost to (c + 1) * cellCost.
                float progress = Mathf.Clamp01((shell.cellPoint - c * DysonShell.cellCost) / (float)DysonShell.cellCost);
                Group group = groups[progress <= 0 ? 0 : progress < 1 ? 1 : 2];
                group.Cells.Add(new HexData { pos = shell.cells[c], progress = progress, color = shell.color });
                group.Shells.Add(shell.id);
            }
        }
        cellCount = groups.Sum(group => group.Cells.Count);
    }

    public void UpdateColor(int shellId, Color32 color)
    {
        foreach (Group group in groups)
        {
            bool changed = false;
            for (int c = 0; c < group.Cells.Count; c++)
                if (group.Shells[c] == shellId)
                {
                    HexData cell = group.Cells[c];
                    cell.color = color;
                    group.Cells[c] = cell;
                    changed = true;
                }
            // Uploaded again at the next draw.
            if (changed)
                group.Free();
        }
    }

    /// <summary>
    /// The camera is the game's main camera in normal play and null elsewhere, where every cell is drawn in full.
    /// </summary>
    internal void Draw(ERenderPlace place, Camera camera, Material material, Material completedMaterial)
    {
        if (!built.SequenceEqual(Shells().Select(shell => (shell, shell.cells, shell.cellPoint))))
            Build();
        bool normalPlay = place == ERenderPlace.Universe;
        Vector3 position = Layer.dysonSphere.starData.uPosition;
        Quaternion rotation = Layer.orbitRotation;
        float radius = Layer.orbitRadius;
        properties.SetVector(Rotation, new Vector4(rotation.x, rotation.y, rotation.z, rotation.w));
        properties.SetVector(Center, position);
        properties.SetFloat(Radius, radius);
        var bounds = new Bounds(position, Vector3.one * (2 * radius + DysonShell.cellSize));
        bool simplified = false;
        Plane[] planes = null;
        if (normalPlay && camera != null)
        {
            Transform view = camera.transform;
            if (SphereOpt.SimplifyDistantShells.Value)
            {
                // No cell is nearer to the eye than the layer's surface, so a cell there gives the most pixels.
                Vector3 near = view.position + view.forward * Mathf.Abs((view.position - position).magnitude - radius);
                simplified = (camera.WorldToScreenPoint(near + view.up * DysonShell.cellSize) - camera.WorldToScreenPoint(near)).magnitude <= 2;
            }
            if (SphereOpt.CullOffscreenShells.Value)
                planes = GeometryUtility.CalculateFrustumPlanes(camera);
        }
        bool skipUnbuilt = normalPlay && SphereOpt.SkipUnbuiltShellCells.Value && cellCount > LargeLayerCells;
        bool completed = normalPlay && SphereOpt.OptimizeCompletedShells.Value && completedMaterial != null;
        for (int g = skipUnbuilt ? 1 : 0; g < groups.Length; g++)
        {
            Group group = groups[g];
            int count = group.Cells.Count;
            Material groupMaterial = g == 2 && completed ? completedMaterial : material;
            if (count == 0)
                continue;
            if (planes != null)
            {
                group.Sections ??= new ShellSections(group.Cells, radius);
                if (group.Sections.DrawIfUseful(camera, planes, position, rotation, DysonShell.cellSize, count, FullMesh, DistantMesh,
                        simplified, groupMaterial, properties, bounds, 0))
                    continue;
            }
            if (group.Buffer == null)
            {
                (group.Buffer = new ComputeBuffer(count, HEXDATA_STRIDE)).SetData(group.Cells);
                // Five uints for the full mesh, then five for the distant mesh.
                var arguments = new uint[10];
                ShellSections.FillArguments(arguments, 0, FullMesh, count);
                ShellSections.FillArguments(arguments, 5, DistantMesh, count);
                (group.Arguments = new ComputeBuffer(2, 5 * sizeof(uint), ComputeBufferType.IndirectArguments)).SetData(arguments);
            }
            properties.SetBuffer(HexBuffer, group.Buffer);
            Graphics.DrawMeshInstancedIndirect(simplified ? DistantMesh : FullMesh, 0, groupMaterial, bounds, group.Arguments,
                simplified ? 5 * sizeof(uint) : 0, properties, ShadowCastingMode.Off, false, 0, camera);
        }
    }

    internal void Free()
    {
        foreach (Group group in groups)
            group.Free();
    }

    /// <summary>
    /// Shells holds the shell id of each cell, for UpdateColor.
    /// </summary>
    internal sealed class Group
    {
        public readonly List<HexData> Cells = new();
        public readonly List<int> Shells = new();
        public ComputeBuffer Buffer, Arguments;
        public ShellSections Sections;

        public void Free()
        {
            Buffer?.Release();
            Arguments?.Release();
            Sections?.Free();
            Buffer = Arguments = null;
            Sections = null;
        }
    }
}
