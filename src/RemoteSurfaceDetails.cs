/*
 * Gathers vegetation and ore-vein placements from a planet into per-model instance batches and
 * records instanced draws of them into a command buffer. Populate reads the factory pools when
 * present, else the raw planet data. It groups each live entry by model index and vein type
 * through GetModel, which creates one ModelBatch per key on first use. Record picks a LOD from a
 * pixel size and hands one shared matrix array and property block to every batch, which culls and
 * draws in chunks. The batches own their generated materials and destroy them in Dispose.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace SphereOpt {
    internal sealed class RemoteSurfaceDetails: IDisposable {
        /// <summary>
        /// Every batch material is created from this shader, so it must be assigned before Record
        /// first builds materials.
        /// </summary>
        internal static Shader SurfaceShader;
        private readonly Dictionary<(int,EVeinType), ModelBatch> models = new();
        private readonly MaterialPropertyBlock properties = new();
        /// <summary>
        /// Scratch array shared by all batches during Record; its length of 128 caps the instance
        /// count of each DrawMeshInstanced call.
        /// </summary>
        private readonly Matrix4x4[] matrices = new Matrix4x4[128];
        
        internal void Populate(PlanetData planet) {
            var factory = planet.factory; var raw = planet.data;
            // The cursor comes from the same source as the pool: the factory cursor when the
            // factory pool exists, otherwise the raw cursor, or 0 when neither exists.
            var vege = factory?.vegePool ?? raw?.vegePool; int vegeCount = factory?.vegePool != null ? factory.vegeCursor : raw?.vegeCursor ?? 0;
            // Slot 0 is skipped, and entries whose id differs from their index count as empty
            // slots. Vegetation uses vein type 0 in its batch key.
            if (vege != null) for (int id = 1; id < vegeCount && id < vege.Length; id++) { ref var data = ref vege[id]; if (data.id != id) continue; GetModel(data.modelIndex, 0)?.Add(data.pos, data.rot, data.scl); }
            var veins = factory?.veinPool ?? raw?.veinPool; int veinCount = factory?.veinPool != null ? factory.veinCursor : raw?.veinCursor ?? 0;
            // Veins with no amount left are dropped. The angle is id * 137.508 mod 360, so id 3
            // gives 412.524 - 360 = 52.524 and neighbouring ids get spread-out angles.
            if (veins != null) for (int id = 1; id < veinCount && id < veins.Length; id++) { ref var vein = ref veins[id]; if (vein.id != id || vein.amount <= 0) continue; var rotation = Maths.SphericalRotation(vein.pos, id * 137.508f % 360f); GetModel(vein.modelIndex, vein.type)?.Add(vein.pos, rotation, Vector3.one); }
        }
        private ModelBatch GetModel(int id, EVeinType vein) {
            // Ids of 0 or below mean no model. Batches are cached per (model, vein type) pair, so
            // one model gets a separately tinted batch for each vein type.
            if (id <= 0) return null; var key = (id, vein); if (models.TryGetValue(key, out var existing)) return existing;
            // Models missing from LDB or without LODs return null without being cached, so the
            // lookup is repeated for every such entry.
            var model = LDB.models.Select(id); if (model?.prefabDesc == null || model.prefabDesc.lodCount == 0) return null;
            return models[key] = new(model.prefabDesc, vein);
        }
        /// <summary>
        /// 800 pixels or more picks LOD 0, 400 to 799 picks LOD 1, and anything smaller picks LOD
        /// 2, so 500 pixels gives LOD 1. The view vector is the camera's direction from the world
        /// origin, which batches use for culling.
        /// </summary>
        internal void Record(CommandBuffer commands, Camera camera, float pixels, Vector3 sun) { var view = camera.transform.position.normalized; int lod = pixels >= 800 ? 0 : pixels >= 400 ? 1 : 2; properties.SetVector("_CaptureSun", sun); foreach (var model in models.Values) model.Record(commands, view, lod, matrices, properties); }
        /// <summary>
        /// Clearing the cache lets a later Populate build fresh batches.
        /// </summary>
        public void Dispose() { foreach (var model in models.Values) model.Dispose(); models.Clear(); }
        private sealed class ModelBatch: IDisposable {
            private static readonly string[] AlbedoNames = { "_MainTex", "_AlbedoTex", "_BaseMap", "_Albedo", "_ColorTex", "_DiffuseTex" };
            /// <summary>
            /// materials holds one array per LOD, built on demand and indexed like
            /// prefab.lodMeshes. oreTint is null for untinted batches.
            /// </summary>
            private readonly PrefabDesc prefab; private readonly Material[][] materials; private readonly List<Matrix4x4> instances = new(); private readonly Color? oreTint;
            internal ModelBatch(PrefabDesc prefab, EVeinType vein) { this.prefab = prefab; oreTint = VeinTint(vein); materials = new Material[prefab.lodCount][]; }
            internal void Add(Vector3 position, Quaternion rotation, Vector3 scale) => instances.Add(Matrix4x4.TRS(position, rotation, scale));
            private Material[] GetMaterials(int lod, int submeshes) {
                // Built once per LOD and reused afterwards; the submesh count comes from the mesh
                // of that LOD.
                if (materials[lod] != null) return materials[lod]; var chain = materials[lod] = new Material[submeshes]; var source = prefab.lodMaterials[lod];
                for (int submesh = 0; submesh < submeshes; submesh++) {
                    var original = source != null && submesh < source.Length ? source[submesh] : null;
                    // A material is made even when no source material exists, so every submesh is
                    // drawn.
                    chain[submesh] = new Material(SurfaceShader) { enableInstancing = true };
                    // Cutoff starts at 0 and is raised below only for untinted, textured
                    // materials.
                    var material = chain[submesh]; material.SetFloat("_Cutoff", 0);
                    // A vein tint sets the colour up front. Without a source material the submesh
                    // keeps that colour or the shader default.
                    if (oreTint is { } veinTint) material.color = veinTint; if (original == null) continue;
                    bool hasTexture = false;
                    // The first albedo name that holds a Texture2D wins, and its tiling and offset
                    // are copied with it.
                    foreach (var name in AlbedoNames) if (original.HasProperty(name) && original.GetTexture(name) is Texture2D texture) {
                        material.mainTexture = texture; material.mainTextureScale = original.GetTextureScale(name); material.mainTextureOffset = original.GetTextureOffset(name); hasTexture = true; break;
                    }
                    // Source colours whose largest component is 0.01 or less are ignored, so the
                    // material keeps its default colour; alpha is forced to 1.
                    if (oreTint is null && original.HasProperty("_Color")) { var color = original.GetColor("_Color"); if (color.maxColorComponent > 0.01f) material.color = new Color(color.r, color.g, color.b, 1); }
                    // The source cutoff is copied and clamped to 0..1 only when a texture was
                    // found. Untextured materials keep a cutoff of 0.
                    if (oreTint is null && hasTexture && original.HasProperty("_Cutoff")) material.SetFloat("_Cutoff", Mathf.Clamp01(original.GetFloat("_Cutoff")));
                }
                return chain;
            }
            /// <summary>
            /// None gives null so source colours are used; any type not listed falls back to a
            /// neutral colour.
            /// </summary>
            private static Color? VeinTint(EVeinType vein) => vein switch {
                EVeinType.None => null,
                EVeinType.Iron => new Color32(94, 159, 228, 255),
                EVeinType.Copper => new Color32(232, 132, 86, 255),
                EVeinType.Silicium => new Color32(91, 187, 147, 255),
                EVeinType.Titanium => new Color32(184, 196, 218, 255),
                EVeinType.Stone => new Color32(160, 143, 119, 255),
                EVeinType.Coal => new Color32(78, 79, 88, 255),
                EVeinType.Oil => new Color32(87, 76, 109, 255),
                EVeinType.Fireice => new Color32(111, 204, 238, 255),
                EVeinType.Diamond => new Color32(205, 231, 245, 255),
                EVeinType.Fractal => new Color32(162, 110, 208, 255),
                EVeinType.Crysrub => new Color32(243, 187, 103, 255),
                EVeinType.Grat => new Color32(244, 207, 116, 255),
                EVeinType.Bamboo => new Color32(179, 154, 225, 255),
                EVeinType.Mag => new Color32(222, 113, 153, 255),
                _ => new Color32(166, 157, 174, 255),
            };
            internal void Record(CommandBuffer commands, Vector3 view, int lod, Matrix4x4[] batch, MaterialPropertyBlock properties) {
                // The requested LOD is clamped to the prefab's last LOD, so LOD 2 on a two-LOD
                // prefab draws LOD 1.
                lod = Math.Min(lod, prefab.lodCount - 1); var mesh = prefab.lodMeshes[lod]; if (mesh == null) return; var materials = GetMaterials(lod, mesh.subMeshCount); int count = 0;
                // The local function captures count by reference, draws the filled prefix of the
                // shared array and resets count to 0.
                void Flush() { Draw(commands, mesh, materials, batch, count, properties); count = 0; }
                foreach (var matrix in instances) {
                    // The matrix translation is dotted with the view direction, and instances with
                    // a negative result are skipped. These are the ones on the hemisphere facing
                    // away from the camera.
                    if (matrix.m03 * view.x + matrix.m13 * view.y + matrix.m23 * view.z < 0) continue;
                    // Drawing as soon as the array fills lets any number of instances pass through
                    // the fixed 128-slot array.
                    batch[count++] = matrix; if (count >= batch.Length) Flush();
                }
                if (count > 0) Flush();
            }
            /// <summary>
            /// Each submesh is a separate instanced draw with the same matrices and property block.
            /// </summary>
            private static void Draw(CommandBuffer commands, Mesh mesh, Material[] materials, Matrix4x4[] batch, int count, MaterialPropertyBlock properties) { for (int submesh = 0; submesh < materials.Length; submesh++) if (materials[submesh] != null) commands.DrawMeshInstanced(mesh, submesh, materials[submesh], 0, batch, count, properties); }
            /// <summary>
            /// Only materials created by GetMaterials are destroyed; the prefab's own materials are
            /// left alone.
            /// </summary>
            public void Dispose() { foreach (var chain in materials) if (chain != null) foreach (var material in chain) if (material != null) Object.Destroy(material); }
        }
    }
}
