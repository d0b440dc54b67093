/*
 * Tests the instanced Dyson shell renderer against a host that records every draw call. NewSphere
 * builds the layers, Look aims the shared main camera, and Shells renders one sphere model and
 * keeps only the draws that use the two shell layer meshes. Count adds up instance counts per
 * layer. The cases cover culling, the choice between near and distant meshes, completed-cell
 * shading, startup failures, node buffer uploads, and how long a per-sphere renderer lives. Every
 * option a test turns off is set back to true in a finally block, so later tests run with all
 * features on.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace SphereOpt.Tests
{
    public class RendererTests
    {
        /// <summary>
        /// Used to reach the private instance methods StartRenderer and
        /// DisableLossyShellLazyLoading by reflection.
        /// </summary>
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

        // A sphere with one shell a layer over the same three directions, 100 structure points in each.
        static DysonSphere NewSphere(params float[] radii)
        {
            PluginHost.Load();
            // Each call replaces GameMain.data, so no sphere is shared between tests.
            GameData data = GameMain.data = new GameData();
            DysonSphere sphere = data.CreateDysonSphere(data.NewStar(EStarType.MainSeqStar, Vector3.zero).index);
            foreach (float radius in radii)
            {
                DysonSphereLayer layer = sphere.AddLayer(radius, Quaternion.identity);
                layer.NewDysonShell(new[] { layer.NewDysonNode(Vector3.right), layer.NewDysonNode(Vector3.up), layer.NewDysonNode(Vector3.forward) });
                // Slot 1 is read back as the shell just created on this layer; its cellPoint is
                // what the expected cell counts in the tests depend on.
                layer.shellPool[1].cellPoint = 100;
            }
            return sphere;
        }

        static void Look(Vector3 eye, Vector3 target)
        {
            // The camera is created once and reused, so later calls only move its transform.
            GameCamera.main ??= new GameObject("Main Camera", typeof(Camera)).GetComponent<Camera>();
            GameCamera.main.transform.SetPositionAndRotation(eye, Quaternion.LookRotation(target - eye));
        }

        static DrawCall[] Shells(DysonSphere sphere, ERenderPlace place = ERenderPlace.Universe)
        {
            // Clearing the list first keeps the draws of earlier frames out of the result.
            Graphics.Draws.Clear();
            DysonSphere.renderPlace = place;
            sphere.DrawModel();
            // renderPlace is static, so it is put back to Universe; a Dysonmap call would
            // otherwise leak into later renders.
            DysonSphere.renderPlace = ERenderPlace.Universe;
            return Graphics.Draws.Where(d => d.Mesh == InstDysonShellLayer.FullMesh || d.Mesh == InstDysonShellLayer.DistantMesh).ToArray();
        }

        /// <summary>
        /// Draws are matched to a layer by comparing their _Radius property exactly with the radius
        /// given to NewSphere. A layer split over several draw calls is summed, e.g. 2 calls of 200
        /// and 235 give 435.
        /// </summary>
        static int Count(DrawCall[] draws, float radius) => draws.Where(d => d.Properties.GetFloat("_Radius") == radius).Sum(d => d.Count);

        [Fact]
        public void RendererDrawsEachLayersShellCellsInstanced()
        {
            DysonSphere sphere = NewSphere(4000, 6000);
            Look(new Vector3(8000, 0, 0), Vector3.zero);
            Graphics.Draws.Clear();
            // A full game frame is run instead of Shells, so the startup log and the shader
            // replacement go through the normal path.
            GameMain.RunFrame();
            Assert.Contains("Better Sphere renderer enabled.", PluginHost.Log.ToString());
            Assert.DoesNotContain(Graphics.Draws, d => d.Material == Configs.builtin.dysonShellMat);
            // The built-in shell material is never drawn and the shell keeps no mesh of its own,
            // so shells reach the screen only through the instanced layers.
            Assert.Null(sphere.layersIdBased[1].shellPool[1].mesh);
            Assert.Equal("VF Shaders/Dyson Sphere/Frame Inst REPLACE", Configs.builtin.dysonFrameMat.shader.name);
            Assert.Equal("VF Shaders/Dyson Sphere/Node Inst REPLACE", Configs.builtin.dysonNodeMat.shader.name);
            DrawCall[] draws = Graphics.Draws.Where(d => d.Mesh == InstDysonShellLayer.FullMesh).ToArray();
            // The small layer draws all its cells; the large one only the 34 with progress.
            Assert.Equal(435, Count(draws, 4000));
            Assert.Equal(34, Count(draws, 6000));
        }

        [Fact]
        public void RendererOptionsCullSimplifySkipAndShadeCompletedCellsInNormalPlayOnly()
        {
            DysonSphere sphere = NewSphere(4000, 6000);
            Look(new Vector3(8000, 0, 0), new Vector3(16000, 0, 0));
            // The camera sits at x = 8000 and faces away from the sphere, so culling leaves no
            // shell draws.
            Assert.Empty(Shells(sphere));
            Look(new Vector3(8000, 0, 0), new Vector3(0, -4000, -4000));
            // Looking diagonally at part of the sphere draws some but not all of the small layer's
            // 435 cells, and the cells are spread over more than three draw calls.
            DrawCall[] some = Shells(sphere);
            Assert.InRange(Count(some, 4000), 1, 434);
            Assert.True(some.Length > 3);
            // The Dysonmap editor view draws every cell of both layers (435 + 946 = 1381), with no
            // culling, no skipping and never the completed-cell shader.
            DrawCall[] editor = Shells(sphere, ERenderPlace.Dysonmap);
            Assert.Equal(435 + 946, editor.Sum(d => d.Count));
            Assert.DoesNotContain(editor, d => d.Material.shader == InstDysonShellRenderer.CompletedShellShader);

            Look(new Vector3(8000, 0, 0), Vector3.zero);
            DrawCall[] near = Shells(sphere);
            Assert.All(near, d => Assert.Same(InstDysonShellLayer.FullMesh, d.Mesh));
            // Near the sphere, every draw uses the full mesh, and the completed-cell shader covers
            // exactly 33 * 2 instances.
            Assert.Equal(33 * 2, near.Where(d => d.Material.shader == InstDysonShellRenderer.CompletedShellShader).Sum(d => d.Count));
            // At 200000 units every shell switches to the distant mesh.
            Look(new Vector3(200000, 0, 0), Vector3.zero);
            Assert.All(Shells(sphere), d => Assert.Same(InstDysonShellLayer.DistantMesh, d.Mesh));

            Look(new Vector3(8000, 0, 0), new Vector3(16000, 0, 0));
            // With the camera facing away and all three options off, nothing is culled or skipped:
            // all 1381 cells are drawn, and none of them with the completed shader.
            SphereOpt.CullOffscreenShells.Value = SphereOpt.SkipUnbuiltShellCells.Value = SphereOpt.OptimizeCompletedShells.Value = false;
            try
            {
                DrawCall[] all = Shells(sphere);
                Assert.Equal(435 + 946, all.Sum(d => d.Count));
                Assert.DoesNotContain(all, d => d.Material.shader == InstDysonShellRenderer.CompletedShellShader);
            }
            finally { SphereOpt.CullOffscreenShells.Value = SphereOpt.SkipUnbuiltShellCells.Value = SphereOpt.OptimizeCompletedShells.Value = true; }
        }

        [Fact]
        public void RendererStartFailsWithoutItsBundleOrWithAnotherLossyCompressionApi()
        {
            PluginHost.Load();
            // The bundle file lies next to the plugin assembly. It is moved away so that
            // StartRenderer must fail, and it is moved back in finally so other tests can load it.
            string bundle = Path.Combine(Path.GetDirectoryName(typeof(SphereOpt).Assembly.Location), "sphereopt-bundle");
            var harmony = new Harmony("tests.renderer");
            File.Move(bundle, bundle + ".moved");
            try
            {
                // Reflection Invoke wraps the thrown exception, so its message is read from
                // InnerException.
                var error = Assert.Throws<TargetInvocationException>(() => typeof(SphereOpt).GetMethod("StartRenderer", Private).Invoke(PluginHost.Plugin, new object[] { harmony }));
                Assert.Contains("bundle could not be opened", error.InnerException.Message);
                // A failed start leaves no patches behind on the given Harmony instance.
                Assert.Empty(harmony.GetPatchedMethods());
            }
            finally { File.Move(bundle + ".moved", bundle); }

            // Better Sphere's own assembly has no LossyCompression.LazyLoading.
            PluginInfo lossy = Chainloader.PluginInfos[SphereOpt.LossyCompressionGuid];
            // The LossyCompression id is pointed at this plugin's own info, and the real entry is
            // restored in finally.
            Chainloader.PluginInfos[SphereOpt.LossyCompressionGuid] = PluginHost.Plugin.Info;
            try
            {
                var error = Assert.Throws<TargetInvocationException>(() => typeof(SphereOpt).GetMethod("DisableLossyShellLazyLoading", Private).Invoke(PluginHost.Plugin, null));
                Assert.Contains("Could not verify", error.InnerException.Message);
            }
            finally { Chainloader.PluginInfos[SphereOpt.LossyCompressionGuid] = lossy; }
        }

        [Fact]
        public void NodeUploadsSendOnlyTheChangedRangeInNormalPlayAndTheCursorOnTicks()
        {
            DysonSphere sphere = NewSphere(4000);
            DysonSphereLayer layer = sphere.layersIdBased[1];
            Shells(sphere);
            layer.nodePool[1].color = layer.nodePool[3].color = new Color32(255, 0, 0, 255);
            Shells(sphere);
            // Nodes 1 and 3 change, so one range covering three elements is uploaded, the
            // unchanged node between them included.
            Assert.Equal(3, sphere.nrdBuffer.LastUploadCount);
            long uploaded = sphere.nrdBuffer.UploadedElements;
            Shells(sphere);
            // A frame with no change uploads nothing more.
            Assert.Equal(uploaded, sphere.nrdBuffer.UploadedElements);
            Shells(sphere, ERenderPlace.Dysonmap);
            // In the Dysonmap view the whole node pool is uploaded.
            Assert.Equal(sphere.nrdPool.Length, sphere.nrdBuffer.LastUploadCount);
            sphere.GameTick(0);
            // A game tick uploads the elements up to nrdCursor.
            Assert.Equal(sphere.nrdCursor, sphere.nrdBuffer.LastUploadCount);
        }

        [Fact]
        public void RendererStartSuspendsOnlyLossyCompressionLazyLoading()
        {
            PluginHost.Load();
            // LossyCompressionPlugin below sets Enable to true on Awake. After the plugin starts,
            // Enable is false and only the GenerateGeometry prefix is gone; its Free patch is
            // still owned by the LossyCompression id.
            Assert.False(LossyCompression.LazyLoading.Enable);
            Assert.DoesNotContain(SphereOpt.LossyCompressionGuid, Harmony.GetPatchInfo(AccessTools.Method(typeof(DysonShell), "GenerateGeometry"))?.Owners ?? Enumerable.Empty<string>());
            Assert.Contains(SphereOpt.LossyCompressionGuid, Harmony.GetPatchInfo(AccessTools.Method(typeof(DysonSphere), "Free")).Owners);
            Assert.Contains("Suspended LossyCompression shell lazy loading", PluginHost.Log.ToString());
        }

        [Fact]
        public void RendererIsOnePerSphereFollowsShellColoursAndGoesWithTheSphere()
        {
            DysonSphere sphere = NewSphere(4000);
            InstDysonShellRenderer renderer = SphereOpt.getInstDysonShellRendererForSphere(sphere);
            // Asking twice for the same sphere returns the same renderer, and a second sphere gets
            // its own. The sphere has no layer 2, so that lookup is null.
            Assert.Same(renderer, SphereOpt.getInstDysonShellRendererForSphere(sphere));
            Assert.NotSame(renderer, SphereOpt.getInstDysonShellRendererForSphere(NewSphere(4000)));
            Assert.Null(renderer.getInstShellLayer(2));
            Shells(sphere, ERenderPlace.Dysonmap);
            // The colour is set after a first Dysonmap draw, so the group buffer must pick up the
            // change on the next draw.
            sphere.layersIdBased[1].shellPool[1].SetColor(new Color32(255, 0, 0, 255));
            Material copy = Shells(sphere, ERenderPlace.Dysonmap)[0].Material;
            InstDysonShellLayer.Group completed = renderer.getInstShellLayer(1).groups[2];
            Assert.All(completed.Buffer.Data.Cast<InstDysonShellLayer.HexData>(), cell => Assert.Equal(255, cell.color.r));
            // Freeing the sphere removes its renderer and releases the group buffer.
            sphere.Free();
            Assert.Null(SphereOpt.FindRenderer(sphere));
            Assert.Null(completed.Buffer);
            // Unity destroys objects at the end of a frame, so a frame is run before the material
            // copy compares equal to null through Unity's overloaded ==.
            Host.RunFrame();
            Assert.True(copy == null);
        }
    }

    /// <summary>Test double of LossyCompression: lazy shell loading, and one patch of its own, under its id.</summary>
    [BepInPlugin(SphereOpt.LossyCompressionGuid, "LossyCompression", "1.0.0")]
    [HarmonyPatch(typeof(DysonSphere), nameof(DysonSphere.Free))]
    public class LossyCompressionPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Both patches are applied under the LossyCompression id, which the ownership checks in
        /// RendererStartSuspendsOnlyLossyCompressionLazyLoading look for.
        /// </summary>
        private void Awake()
        {
            var harmony = new Harmony(SphereOpt.LossyCompressionGuid);
            harmony.CreateClassProcessor(typeof(LossyCompression.LazyLoading)).Patch();
            harmony.CreateClassProcessor(typeof(LossyCompressionPlugin)).Patch();
            LossyCompression.LazyLoading.Enable = true;
        }

        /// <summary>
        /// The empty postfix exists only so that a Free patch is registered under the id.
        /// </summary>
        static void Postfix() { }
    }
}

namespace LossyCompression
{
    /// <summary>
    /// While this patch is applied, the prefix returns false, so GenerateGeometry's body is
    /// skipped.
    /// </summary>
    [HarmonyPatch(typeof(DysonShell), nameof(DysonShell.GenerateGeometry))]
    public static class LazyLoading
    {
        public static bool Enable { get; set; }
        static bool Prefix() => false;
    }
}
