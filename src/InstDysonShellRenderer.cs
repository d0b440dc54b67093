using UnityEngine;

namespace SphereOpt;

/// <summary>
/// Draws a sphere's shells instanced, one InstDysonShellLayer for each of the sphere's layers.
/// </summary>
public class InstDysonShellRenderer
{
    public static Shader CompletedShellShader;
    private readonly DysonSphere sphere;
    private readonly InstDysonShellLayer[] layers;
    /// <summary>
    /// Copies of the game's shell material; the completed one stays null without CompletedShellShader.
    /// </summary>
    private readonly Material material, completedMaterial;

    public InstDysonShellRenderer(DysonSphere sphere)
    {
        this.sphere = sphere;
        layers = new InstDysonShellLayer[sphere.layersIdBased.Length];
        material = new Material(Configs.builtin.dysonShellMat)
            { shader = CustomShaderManager.GetShader("VF Shaders/Dyson Sphere/Dyson Shell Unlit Instanced"), enableInstancing = true };
        if (CompletedShellShader != null)
            completedMaterial = new Material(material) { shader = CompletedShellShader };
        SyncLayers();
    }

    public InstDysonShellLayer getInstShellLayer(int layerId) => layerId > 0 && layerId < layers.Length ? layers[layerId] : null;

    /// <summary>
    /// A layer that the sphere added or replaced gets a new InstDysonShellLayer; one that it removed is freed.
    /// </summary>
    private void SyncLayers()
    {
        for (int id = 1; id < layers.Length; id++)
        {
            DysonSphereLayer layer = sphere.layersIdBased[id];
            if (layers[id]?.Layer == layer)
                continue;
            layers[id]?.Free();
            layers[id] = layer == null ? null : new InstDysonShellLayer(layer);
        }
    }

    public void Draw(ERenderPlace place)
    {
        SyncLayers();
        Camera camera = place == ERenderPlace.Universe ? GameCamera.main : null;
        foreach (InstDysonShellLayer layer in layers)
            layer?.Draw(place, camera, material, completedMaterial);
    }

    internal void Free()
    {
        foreach (InstDysonShellLayer layer in layers)
            layer?.Free();
        Object.Destroy(material);
        if (completedMaterial != null)
            Object.Destroy(completedMaterial);
    }
}
