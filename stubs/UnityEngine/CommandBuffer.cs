// Stand-in for Unity's UnityEngine.Rendering types: a command buffer that records its draws, no GPU.
using System.Collections.Generic;

namespace UnityEngine.Rendering;

public enum CameraEvent { AfterForwardOpaque = 11, AfterForwardAlpha = 17 }
public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
public enum LightProbeUsage { Off, BlendProbes }

// Records its draws; a camera that renders with it attached copies them into its RenderRecord.
public sealed class CommandBuffer
{
    public string name = "";
    public readonly List<DrawCall> Draws = new List<DrawCall>();
    public void Clear() => Draws.Clear();
    public void Release() => Draws.Clear();
    public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex = 0, int shaderPass = -1, MaterialPropertyBlock properties = null)
        => Draws.Add(new DrawCall(mesh, material, 1, null, 0, properties));
    public void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, int shaderPass, Matrix4x4[] matrices, int count = -1, MaterialPropertyBlock properties = null)
        => Draws.Add(new DrawCall(mesh, material, count < 0 ? matrices.Length : count, null, 0, properties));
}
