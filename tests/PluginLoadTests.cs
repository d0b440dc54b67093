/*
 * Loads the plugin through PluginHost and checks two results. The config file written under
 * BepInEx's config path must list every expected key. Each listed game method must carry a Harmony
 * patch whose owner is the plugin id plus the feature name.
 */
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Xunit;

namespace SphereOpt.Tests;

public class PluginLoadTests
{
    [Fact]
    public void LoadBindsTheConfigAndEveryFeaturePatchesTheGame()
    {
        PluginHost.Load();
        string config = File.ReadAllText(Path.Combine(Paths.ConfigPath, "QuavaVex.BetterSphere.cfg"));
        foreach (string key in new[] { "NodeMultiplier", "HideSolarSails", "VisibleSailLimit", "AutoOptimizeSolarSails", "CullOffscreenShells", "RealPlanets", "UseInstancedRenderer" })
            Assert.Contains(key + " = ", config);

        (string owner, System.Type type, string method)[] expected =
        {
            ("Starmap", typeof(UIStarmap), "_OnLateUpdate"), ("Settings", typeof(UIOptionWindow), "_OnOpen"),
            ("LaunchVisuals", typeof(DysonRocketRenderer), "Draw"), ("VisualLimits", typeof(DysonSwarm), "DrawModel"),
            ("VisualLimits", typeof(DysonSwarm), "DrawPost"), ("VisualLimits", typeof(DysonSwarm), "Dispatch_AppendNear"),
            ("VisualLimits", typeof(DysonRocketRenderer), "Update"), ("LauncherAnimations", typeof(FactoryModel), "DrawInstancedBatches"),
            ("LauncherAnimations", typeof(SiloComponent), "InternalUpdate"), ("SpherePower", typeof(DysonSphere), "Init"),
            ("SpherePower", typeof(DysonSphere), "BeforeGameTick"), ("Renderer", typeof(DysonSphereSegmentRenderer), "DrawModels"),
            ("Renderer", typeof(VFPreload), "SaveMaterial"), ("NodeRenderUpload", typeof(DysonSphere), "DrawModel"),
            ("NodeTickUpload", typeof(DysonSphere), "GameTick"),
        };
        foreach ((string owner, System.Type type, string method) in expected)
        {
            // GetPatchInfo gives null for a method that was never patched. The ?? turns that into
            // an empty owner list, so the assertion reports the missing owner instead of throwing.
            Patches patches = Harmony.GetPatchInfo(AccessTools.Method(type, method));
            Assert.Contains("QuavaVex.BetterSphere." + owner, patches?.Owners ?? Enumerable.Empty<string>());
        }
        // A "could not" anywhere in the load log fails the test, even when every patch above is in
        // place.
        Assert.DoesNotContain("could not", PluginHost.Log.ToString());
    }
}
