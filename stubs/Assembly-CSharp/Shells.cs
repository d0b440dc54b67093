// Stand-in for the game's code: shell cells and colour, freeing a sphere, and the game's main camera.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class DysonShell
{
    // Cells are about cellSize apart; each takes cellCost structure points, built in the order of cells.
    public const float cellSize = 200f;
    public const int cellCost = 3;
    public Vector3[] cells = new Vector3[0];

    // The cell centres in layer space: each fan triangle split into a grid, pushed onto the layer sphere.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateGeometry()
    {
        List<Vector3> list = new List<Vector3>();
        for (int t = 2; t < nodes.Count; t++)
        {
            Vector3 a = nodes[0].pos, b = nodes[t - 1].pos - a, c = nodes[t].pos - a;
            int n = Mathf.CeilToInt(Mathf.Max(b.magnitude, c.magnitude) / cellSize);
            for (int i = 0; i < n; i++)
                for (int j = 0; i + j < n; j++) list.Add((a + b * ((i + 1 / 3f) / n) + c * ((j + 1 / 3f) / n)).normalized * a.magnitude);
        }
        cells = list.ToArray();
    }

    // The sphere editor's colour change.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetColor(Color32 value) => color = value;
}

public partial class DysonSphere
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Free() => nrdBuffer.Release();
}

public static partial class GameCamera
{
    public static Camera main;
}
