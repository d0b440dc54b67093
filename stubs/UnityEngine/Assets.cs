// Stand-in for Unity's assets and renderer components: shaders, materials, meshes, textures and bundles in memory, no GPU.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine;

public sealed class Shader : Object
{
    static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
    static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
    Shader() { }
    /// <summary>
    /// Every shader counts as supported, and Find never gives null because it makes a shader for
    /// any name, whereas Unity's Shader.Find returns null for a shader it doesn't know.
    /// </summary>
    public bool isSupported => true;
    // One shared Shader per name, made on first use; asset bundles hand out the same ones.
    public static Shader Find(string name) => shaders.TryGetValue(name, out Shader s) && s ? s : shaders[name] = new Shader { name = name };
    public static int PropertyToID(string name) => ids.TryGetValue(name, out int id) ? id : ids[name] = ids.Count + 1;
    // Global shader values, which every shader sees.
    public static readonly Dictionary<int, object> Globals = new Dictionary<int, object>();
    public static void SetGlobalInt(string name, int value) => Globals[PropertyToID(name)] = value;
}

public sealed class ComputeShader : Object
{
    internal string[] kernels;
    public bool HasKernel(string name) => kernels.Contains(name);
}

// The property store that materials and property blocks share: values by property id.
public abstract class PropertyValues : Object
{
    /// <summary>
    /// HasProperty below only tells whether a value was stored; Unity's Material.HasProperty asks
    /// the shader whether it declares the property, set or not.
    /// </summary>
    internal readonly Dictionary<int, object> values = new Dictionary<int, object>();
    // True once the property was set.
    public bool HasProperty(string name) => values.ContainsKey(Shader.PropertyToID(name));
    T Get<T>(string name) => values.TryGetValue(Shader.PropertyToID(name), out object v) ? (T)v : default;
    void Set(string name, object value) => values[Shader.PropertyToID(name)] = value;
    public float GetFloat(string name) => Get<float>(name);
    public Vector4 GetVector(string name) => Get<Vector4>(name);
    public Color GetColor(string name) => Get<Color>(name);
    public Texture GetTexture(string name) => Get<Texture>(name);
    public void SetFloat(string name, float value) => Set(name, value);
    public void SetFloat(int nameID, float value) => values[nameID] = value;
    public void SetVector(string name, Vector4 value) => Set(name, value);
    public void SetVector(int nameID, Vector4 value) => values[nameID] = value;
    public void SetColor(string name, Color value) => Set(name, value);
    public void SetTexture(string name, Texture value) => Set(name, value);
    public void SetBuffer(int nameID, ComputeBuffer value) => values[nameID] = value;
}

public class Material : PropertyValues
{
    public Shader shader;
    public int renderQueue = 2000;
    public bool enableInstancing;
    public Material(Shader shader) => this.shader = shader;
    public Material(Material source)
    {
        shader = source.shader; name = source.name; renderQueue = source.renderQueue; enableInstancing = source.enableInstancing;
        foreach (KeyValuePair<int, object> e in source.values) values[e.Key] = e.Value;
    }
    public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
    public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
    public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set { Vector4 st = ST("_MainTex"); SetVector("_MainTex_ST", new Vector4(value.x, value.y, st.z, st.w)); } }
    public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set { Vector4 st = ST("_MainTex"); SetVector("_MainTex_ST", new Vector4(st.x, st.y, value.x, value.y)); } }
    public Vector2 GetTextureScale(string name) { Vector4 st = ST(name); return new Vector2(st.x, st.y); }
    public Vector2 GetTextureOffset(string name) { Vector4 st = ST(name); return new Vector2(st.z, st.w); }
    // Scale and offset are kept as the name_ST vector, as shaders see them.
    Vector4 ST(string name) => HasProperty(name + "_ST") ? GetVector(name + "_ST") : new Vector4(1, 1, 0, 0);
}

public sealed class MaterialPropertyBlock : PropertyValues
{
    public void Clear() => values.Clear();
    // Draws and renderers keep the values as they were at the call, as on the GPU.
    internal MaterialPropertyBlock Copy()
    {
        var copy = new MaterialPropertyBlock();
        foreach (KeyValuePair<int, object> e in values) copy.values[e.Key] = e.Value;
        return copy;
    }
}

public sealed class Mesh : Object
{
    Vector3[] points = new Vector3[0];
    public Vector2[] uv = new Vector2[0];
    public int[] triangles = new int[0];
    public int subMeshCount = 1;
    public Bounds bounds;
    // Setting the vertices recomputes the bounds.
    public Vector3[] vertices
    {
        // The array itself is handed out, so edits to it show without reassigning, whereas Unity's
        // getter returns a copy.
        get => points;
        set
        {
            points = value;
            bounds = new Bounds(value.Length > 0 ? value[0] : Vector3.zero, Vector3.zero);
            foreach (Vector3 p in value) bounds.Encapsulate(p);
        }
    }
    /// <summary>
    /// The submesh argument is ignored: every submesh reports all triangle indices from start 0,
    /// while Unity gives each submesh its own count and start.
    /// </summary>
    public uint GetIndexCount(int submesh) => (uint)triangles.Length;
    public uint GetIndexStart(int submesh) => 0;
    public uint GetBaseVertex(int submesh) => 0;
}

public class Texture : Object
{
    public int width, height;
    public FilterMode filterMode = FilterMode.Bilinear;
    public TextureWrapMode wrapMode;
}

public sealed class Texture2D : Texture { }

public sealed class RenderTexture : Texture
{
    public int depth, antiAliasing = 1;
    public RenderTextureFormat format;
    public bool useMipMap;
    public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { this.width = width; this.height = height; this.depth = depth; this.format = format; }
    // There is no GPU memory to free.
    public void Release() { }
}

public sealed class Font : Object { }
public sealed class Sprite : Object { }

public class Renderer : Component
{
    internal MaterialPropertyBlock propertyBlock;
    public Material[] sharedMaterials = new Material[0];
    public Material sharedMaterial { get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null; set => sharedMaterials = new[] { value }; }
    public bool enabled = true, forceRenderingOff, receiveShadows = true;
    public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
    public LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes;
    public void SetPropertyBlock(MaterialPropertyBlock properties) => propertyBlock = properties?.Copy();
}

public sealed class MeshRenderer : Renderer { }
public sealed class MeshFilter : Component { public Mesh sharedMesh; }
public class Collider : Component { }

public sealed class Light : Behaviour
{
    public LightType type = LightType.Point;
    public LightRenderMode renderMode;
    public LightShadows shadows;
    public int cullingMask = -1;
    public Color color = Color.white;
    public float intensity = 1;
}

public static class SystemInfo
{
    /// <summary>
    /// Both are fixed at true whatever the hardware, while Unity reports what the graphics device
    /// supports.
    /// </summary>
    public static bool supportsComputeShaders => true;
    public static bool supportsInstancing => true;
}

// The placeholder bundle is a text file. Lines starting with '#' are comments (blank lines are skipped); every
// other line is tab-separated: assetPath<TAB>type<TAB>name[<TAB>kernel,kernel...], where type is Shader or
// ComputeShader and the kernels are a compute shader's. A Shader is the one Shader.Find(name) returns.
public sealed class AssetBundle : Object
{
    readonly Dictionary<string, Object> assets = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);
    AssetBundle() { }
    // Null when the file is missing.
    public static AssetBundle LoadFromFile(string path)
    {
        if (!File.Exists(path)) return null;
        var bundle = new AssetBundle { name = Path.GetFileName(path) };
        foreach (string line in File.ReadAllLines(path))
        {
            if (line.Trim().Length == 0 || line.StartsWith("#")) continue;
            string[] f = line.Split('\t');
            bundle.assets[f[0]] = f[1] == "Shader" ? Shader.Find(f[2])
                : (Object)new ComputeShader { name = f[2], kernels = f.Length > 3 ? f[3].Split(',') : new string[0] };
        }
        return bundle;
    }
    public T LoadAsset<T>(string name) where T : Object => assets.TryGetValue(name, out Object asset) ? asset as T : null;
    public T[] LoadAllAssets<T>() where T : Object => assets.Values.OfType<T>().ToArray();
    public void Unload(bool unloadAllLoadedObjects)
    {
        if (unloadAllLoadedObjects) foreach (Object asset in assets.Values) DestroyImmediate(asset);
        DestroyImmediate(this);
    }
}
