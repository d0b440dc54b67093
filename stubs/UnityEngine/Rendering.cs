// Stand-in for Unity's rendering calls: cameras, Graphics, command buffers and compute buffers record what is drawn, no GPU.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;

namespace UnityEngine;

public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
public enum RenderingPath { UsePlayerSettings = -1, Forward = 1 }
public enum RenderTextureFormat { ARGB32 = 0 }
public enum FilterMode { Point, Bilinear, Trilinear }
public enum TextureWrapMode { Repeat, Clamp }
public enum LightType { Spot, Directional, Point }
public enum LightRenderMode { Auto, ForcePixel, ForceVertex }
public enum LightShadows { None, Hard, Soft }
public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
public enum ComputeBufferType { Default = 0, IndirectArguments = 256 }
public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, Points = 5 }

// One recorded draw; Count is the number of instances drawn.
public class DrawCall
{
    public Mesh Mesh;
    public Material Material;
    public int Count;
    public Camera Camera;
    public int Layer;
    public MaterialPropertyBlock Properties;

    internal DrawCall(Mesh mesh, Material material, int count, Camera camera, int layer, MaterialPropertyBlock properties)
    { Mesh = mesh; Material = material; Count = count; Camera = camera; Layer = layer; Properties = properties?.Copy(); }
    // Indirect draws read the instance count from the argument buffer: element argsOffset / 4 + 1.
    internal static int Instances(ComputeBuffer args, int argsOffset) => args.Data == null ? 0 : Convert.ToInt32(args.Data.GetValue(argsOffset / 4 + 1));
}

// One Camera.Render call: the target, the culling mask and the draws of the command buffers that ran.
public class RenderRecord
{
    public Camera Camera;
    public RenderTexture TargetTexture;
    public int CullingMask;
    public List<DrawCall> Draws;
}

public sealed class Camera : Behaviour
{
    public static readonly List<RenderRecord> Renders = new List<RenderRecord>();
    readonly List<(CameraEvent evt, CommandBuffer buffer)> buffers = new List<(CameraEvent, CommandBuffer)>();
    float? fixedAspect;
    public float fieldOfView = 60, nearClipPlane = 0.3f, farClipPlane = 1000;
    public int pixelWidth = 1920, pixelHeight = 1080, cullingMask = -1;
    public RenderTexture targetTexture;
    public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
    public Color backgroundColor;
    public RenderingPath renderingPath = RenderingPath.UsePlayerSettings;
    public bool allowHDR = true, allowMSAA = true;
    public float aspect { get => fixedAspect ?? (float)pixelWidth / pixelHeight; set => fixedAspect = value; }

    public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer) => buffers.Add((evt, buffer));
    public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer) => buffers.RemoveAll(b => b.evt == evt && b.buffer == buffer);
    /// <summary>
    /// This stub only appends a record and draws nothing; Graphics.Draws is left untouched, whereas
    /// Unity renders the draws queued through Graphics.
    /// </summary>
    public void Render() => Renders.Add(new RenderRecord
    {
        Camera = this, TargetTexture = targetTexture, CullingMask = cullingMask,
        Draws = buffers.OrderBy(b => b.evt).SelectMany(b => b.buffer.Draws).ToList()
    });

    // Perspective projection to pixels; z is the distance along the camera's forward axis.
    public Vector3 WorldToScreenPoint(Vector3 position)
    {
        Vector3 p = Quaternion.Inverse(transform.rotation) * (position - transform.position);
        float t = (float)Math.Tan(fieldOfView * Mathf.Deg2Rad / 2);
        return new Vector3((p.x / (p.z * t * aspect) + 1) * pixelWidth / 2, (p.y / (p.z * t) + 1) * pixelHeight / 2, p.z);
    }
}

public static class Graphics
{
    public static readonly List<DrawCall> Draws = new List<DrawCall>();

    /// <summary>
    /// The matrix, submesh and shadow arguments are ignored in this stub, which only records one
    /// DrawCall with count 1; Unity draws the mesh at that matrix.
    /// </summary>
    public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera = null, int submeshIndex = 0,
        MaterialPropertyBlock properties = null, ShadowCastingMode castShadows = ShadowCastingMode.On, bool receiveShadows = true)
        => Draws.Add(new DrawCall(mesh, material, 1, camera, layer, properties));
    // A count below 0 draws all matrices.
    public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count = -1,
        MaterialPropertyBlock properties = null, ShadowCastingMode castShadows = ShadowCastingMode.On, bool receiveShadows = true, int layer = 0, Camera camera = null)
        => Draws.Add(new DrawCall(mesh, material, count < 0 ? matrices.Length : count, camera, layer, properties));
    /// <summary>
    /// The instance count is read from the buffer's in-memory copy at call time, and is 0 if
    /// nothing was uploaded; Unity reads the arguments on the GPU when the draw runs.
    /// </summary>
    public static void DrawMeshInstancedIndirect(Mesh mesh, int submeshIndex, Material material, Bounds bounds, ComputeBuffer bufferWithArgs, int argsOffset = 0,
        MaterialPropertyBlock properties = null, ShadowCastingMode castShadows = ShadowCastingMode.On, bool receiveShadows = true, int layer = 0, Camera camera = null)
        => Draws.Add(new DrawCall(mesh, material, DrawCall.Instances(bufferWithArgs, argsOffset), camera, layer, properties));
    public static void DrawProcedural(Material material, Bounds bounds, MeshTopology topology, int vertexCount, int instanceCount = 1, Camera camera = null,
        MaterialPropertyBlock properties = null, ShadowCastingMode castShadows = ShadowCastingMode.On, bool receiveShadows = true, int layer = 0)
        => Draws.Add(new DrawCall(null, material, instanceCount, camera, layer, properties));
}

// Keeps its data in memory and counts the elements uploaded.
public sealed class ComputeBuffer
{
    public int count { get; }
    public int stride { get; }
    public Array Data { get; private set; }
    public long UploadedElements { get; private set; }
    public int LastUploadCount { get; private set; }
    public bool Released { get; private set; }
    public ComputeBuffer(int count, int stride) { this.count = count; this.stride = stride; }
    /// <summary>
    /// The buffer type is ignored in this stub; in Unity it sets how the buffer can be used.
    /// </summary>
    public ComputeBuffer(int count, int stride, ComputeBufferType type) : this(count, stride) { }

    public void SetData(Array data) => Upload(data, 0, 0, data.Length);
    public void SetData<T>(List<T> data) where T : struct => Upload(data.ToArray(), 0, 0, data.Count);
    public void SetData(Array data, int managedBufferStartIndex, int computeBufferStartIndex, int count) => Upload(data, managedBufferStartIndex, computeBufferStartIndex, count);
    public void Release() => Released = true;

    // The buffer holds count * stride bytes, typed as the elements uploaded; more than fits throws, as in Unity.
    void Upload(Array data, int from, int to, int length)
    {
        Type element = data.GetType().GetElementType();
        if (Data?.GetType().GetElementType() != element) Data = Array.CreateInstance(element, (int)((long)count * stride / Marshal.SizeOf(element)));
        Array.Copy(data, from, Data, to, length);
        UploadedElements += length;
        LastUploadCount = length;
    }
}
