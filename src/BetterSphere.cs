/*
 * The plugin entry point binds all configuration, then installs each feature's Harmony patches
 * under a separate Harmony id inside its own try/catch, so a group that fails is unpatched and
 * logged without stopping the others. Extra Starmap shaders and the completed-shell shader load
 * from one bundle. The instanced shell renderer starts only when its config entry is on, the GPU
 * supports compute shaders and instancing, and its own draw prefix is confirmed on DrawModels.
 * Renderers are kept per DysonSphere in a static dictionary that other code fills, queries and
 * clears. SpherePower scales each sphere's energy rates from base values captured after
 * DysonSphere.Init, and replaces the node power call in BeforeGameTick so the sum is computed in
 * long.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Linq;
using System;
using UnityEngine;

namespace SphereOpt
{
    /// <summary>
    /// The soft dependencies make BepInEx load those plugins first when they are installed, so the
    /// Chainloader.PluginInfos lookups made during Awake (OtherMultiplierLoaded,
    /// DisableLossyShellLazyLoading) can find them.
    /// </summary>
    [BepInPlugin("QuavaVex.BetterSphere", "Better Sphere", "1.0.3")]
    [BepInIncompatibility("SphereOpt")]
    [BepInDependency(SpherePower.IncompatiblePlugin, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(SphereOpt.LossyCompressionGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(LauncherAnimations.FastNFuriousGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class SphereOpt : BaseUnityPlugin
    {
        /// <summary>
        /// One renderer per sphere. getInstDysonShellRendererForSphere adds an entry on first
        /// request, and the entry stays until RemoveRenderer drops it.
        /// </summary>
        private static readonly Dictionary<DysonSphere, InstDysonShellRenderer> Renderers = new Dictionary<DysonSphere, InstDysonShellRenderer>();
        internal const string LossyCompressionGuid = "starfi5h.plugin.LossyCompression";
        /// <summary>
        /// Used as the AcceptableValueList for PlanetResolution, so the config accepts only these
        /// six sizes.
        /// </summary>
        internal static readonly int[] MapResolutions = { 256, 512, 1024, 2048, 4096, 8192 };
        internal static readonly StarmapVisuals MapVisuals = new StarmapVisuals();
        /// <summary>
        /// Static so patch classes can log. It is assigned at the very start of Awake, before any
        /// patch group is installed.
        /// </summary>
        public static ManualLogSource logger;
        internal static ConfigEntry<bool> HideSwarm, HideRockets, VanillaLauncherAnimations, AutoOptimizeSolarSails;
        internal static ConfigEntry<int> RocketLimit, SailLimit, SailTrailLimit;
        internal static ConfigEntry<bool> DiscardDismantledSails, CullOffscreenShells, SimplifyDistantShells, SkipUnbuiltShellCells;
        internal static ConfigEntry<bool> OptimizeNodeUploads, OptimizeNodeTickUploads, OptimizeCompletedShells;
        internal static ConfigEntry<bool> MapRealPlanets, MapPlanetAtmosphere, MapRealStars, MapStarfield;
        internal static ConfigEntry<int> MapPlanetResolution;

        private void LateUpdate() { MapVisuals.UpdateIfClosed(); }
        private void OnDestroy() { MapVisuals.Dispose(); }

        private void Awake()
        {
            logger = Logger;
            // Binds the multiplier entries before any patch can run, because CaptureRates and
            // Apply read their values. Install comes later, after the other patch groups.
            SpherePower.Bind(Config);
            HideSwarm = Config.Bind("Launch visuals", "HideSolarSails", false, "Hide the solar swarm in normal play. Launches, movement and absorption continue.");
            HideRockets = Config.Bind("Launch visuals", "HideConstructionRockets", false, "Skip construction rocket rendering in normal play. Launches and construction continue.");
            // Each limit shares the "Launch visuals" section and the 0 to 262144 range set in
            // BindLimit.
            RocketLimit = BindLimit("VisibleRocketLimit", 512, "Construction rockets drawn per star.");
            SailLimit = BindLimit("VisibleSailLimit", 4096, "Solar sail slots drawn per star.");
            SailTrailLimit = BindLimit("VisibleSailTrailLimit", 64, "In-flight sail trail slots drawn per star.");
            VanillaLauncherAnimations = Config.Bind("Launch visuals", "VanillaLauncherAnimations", true, "Display accelerated rail ejectors and silos at approximately vanilla animation cadence.");
            AutoOptimizeSolarSails = Config.Bind("Swarm memory", "AutoOptimizeSolarSails", true, "Compact sail memory when a swarm drains or when at least 4,096 slots and half the used range are empty with light launch activity.");
            DiscardDismantledSails = Config.Bind("Swarm memory", "DiscardDismantledSails", true, "Discard solar sails recovered by dismantling Dyson sphere shells, frames, and nodes instead of returning them to orbit.");
            CullOffscreenShells = Config.Bind("Sphere renderer", "CullOffscreenShells", true, "Skip shell sections entirely outside the camera view in normal play.");
            SimplifyDistantShells = Config.Bind("Sphere renderer", "SimplifyDistantShells", true, "Use fewer triangles for shell cells that cover at most two pixels in normal play.");
            SkipUnbuiltShellCells = Config.Bind("Sphere renderer", "SkipUnbuiltShellCells", true, "Skip shell cells with no construction progress on large layers in normal play.");
            OptimizeNodeUploads = Config.Bind("Sphere renderer", "OptimizeNodeUploads", true, "Reuse node colors and upload only changed node colors during normal-play drawing.");
            OptimizeNodeTickUploads = Config.Bind("Sphere renderer", "OptimizeNodeTickUploads", true, "Upload only the active range of node data during simulation ticks.");
            OptimizeCompletedShells = Config.Bind("Sphere renderer", "OptimizeCompletedShells", true, "Skip the construction noise calculation for completed shell cells in normal play.");
            MapRealPlanets = Config.Bind("Starmap", "RealPlanets", true, "Draw native planet surfaces, oceans, clouds and atmosphere in the viewed Starmap system.");
            MapPlanetAtmosphere = Config.Bind("Starmap", "PlanetAtmosphere", true, "Show clouds and the atmosphere rim on real Starmap planets.");
            // A value outside MapResolutions is rejected by the config system.
            MapPlanetResolution = Config.Bind("Starmap", "PlanetResolution", 2048, new ConfigDescription("Maximum texture size per Starmap planet. Small planets use lower resolutions.", new AcceptableValueList<int>(MapResolutions)));
            MapRealStars = Config.Bind("Starmap", "RealStars", true, "Use native star surfaces in the Starmap.");
            MapStarfield = Config.Bind("Starmap", "Starfield", true, "Show the game's starfield behind the Starmap.");

            // Every group below follows this pattern: it gets its own Harmony id so that
            // UnpatchSelf in the catch removes only the patches this group managed to apply before
            // failing.
            Harmony mapVisuals = new Harmony("QuavaVex.BetterSphere.Starmap");
            try { mapVisuals.CreateClassProcessor(typeof(StarmapVisuals)).Patch(); }
            catch (Exception ex) { mapVisuals.UnpatchSelf(); Logger.LogWarning("Better Sphere Starmap visuals could not start: " + ex); }

            Harmony surfaceDetails = new Harmony("QuavaVex.BetterSphere.SurfaceDetails");
            try
            {
                // Patch returns the patched methods. Available becomes true only if at least one
                // method was actually patched, not merely if no exception was thrown.
                List<MethodInfo> applied = surfaceDetails.CreateClassProcessor(typeof(SurfaceDetailCapture)).Patch();
                SurfaceDetailCapture.Available = applied != null && applied.Count > 0;
            }
            catch (Exception ex) { surfaceDetails.UnpatchSelf(); Logger.LogWarning("Better Sphere natural surface details could not start: " + ex); }

            Harmony settings = new Harmony("QuavaVex.BetterSphere.Settings");
            try { settings.CreateClassProcessor(typeof(SphereSettings)).Patch(); }
            catch (Exception ex) { settings.UnpatchSelf(); Logger.LogWarning("Better Sphere Settings entry could not be added: " + ex); }

            Harmony launchVisuals = new Harmony("QuavaVex.BetterSphere.LaunchVisuals");
            try { launchVisuals.CreateClassProcessor(typeof(LaunchVisuals)).Patch(); }
            catch (Exception ex) { launchVisuals.UnpatchSelf(); Logger.LogWarning("Launch visual controls could not be applied: " + ex); }

            Harmony visualLimits = new Harmony("QuavaVex.BetterSphere.VisualLimits");
            try { visualLimits.CreateClassProcessor(typeof(LaunchVisualLimits)).Patch(); }
            catch (Exception ex) { visualLimits.UnpatchSelf(); Logger.LogWarning("Launch visual limits could not be applied: " + ex); }

            Harmony launcherAnimations = new Harmony("QuavaVex.BetterSphere.LauncherAnimations");
            // BindFastNFurious sits inside the try, so a failure there also unpatches the group
            // and logs instead of aborting Awake.
            try { LauncherAnimations.BindFastNFurious(); launcherAnimations.CreateClassProcessor(typeof(LauncherAnimations)).Patch(); }
            catch (Exception ex) { launcherAnimations.UnpatchSelf(); Logger.LogWarning("Launcher animation controls could not be applied: " + ex); }

            Harmony swarmMemory = new Harmony("QuavaVex.BetterSphere.SwarmMemory");
            try { swarmMemory.CreateClassProcessor(typeof(SwarmMemory)).Patch(); }
            catch (Exception ex) { swarmMemory.UnpatchSelf(); Logger.LogWarning("Automatic solar sail cleanup could not be applied: " + ex); }

            Harmony dismantled = new Harmony("QuavaVex.BetterSphere.DismantledSails");
            // Both classes share one id, so if the nested Swarm class fails to patch, the patches
            // already applied from DismantledSails are removed too.
            try { dismantled.CreateClassProcessor(typeof(DismantledSails)).Patch(); dismantled.CreateClassProcessor(typeof(DismantledSails.Swarm)).Patch(); }
            catch (Exception ex) { dismantled.UnpatchSelf(); Logger.LogWarning("Dismantled solar sail controls could not be applied: " + ex); }

            Harmony dismantling = new Harmony("QuavaVex.BetterSphere.DismantlingPerformance");
            // BulkRemoval and the outer class also share one id and are rolled back together.
            try { dismantling.CreateClassProcessor(typeof(DismantlingPerformance.BulkRemoval)).Patch();
                  dismantling.CreateClassProcessor(typeof(DismantlingPerformance)).Patch(); }
            catch (Exception ex) { dismantling.UnpatchSelf(); Logger.LogWarning("Dismantling performance hooks could not be applied: " + ex); }

            // Runs after the other groups. It skips patching entirely when the other multiplier
            // plugin is loaded.
            SpherePower.Install(Logger);

            string assemblyDirectory = Path.GetDirectoryName(typeof(SphereOpt).Assembly.Location);
            // Runs before the renderer switch below, so the Starmap shaders and the
            // completed-shell shader are loaded even when the instanced renderer is turned off.
            LoadExtraShaders(assemblyDirectory);
            // This entry is read only here in Awake, which is why a change needs a restart.
            if (!Config.Bind("Sphere renderer", "UseInstancedRenderer", true, "Use Better Sphere's instanced shell, frame and node renderer. Restart to apply.").Value)
            {
                Logger.LogInfo("The instanced renderer is turned off in the config. Using the game renderer.");
                return;
            }

            // The catch unpatches everything under this id, including Patch_DysonShell and the
            // other renderer patches applied before a later step threw. The node upload groups
            // started inside StartRenderer use their own ids and are not rolled back by this.
            Harmony harmony = new Harmony("QuavaVex.BetterSphere.Renderer");
            try
            {
                StartRenderer(harmony);
            }
            catch (Exception ex)
            {
                harmony.UnpatchSelf();
                Logger.LogError("Better Sphere renderer could not start. Using the game renderer. " + ex);
            }
        }

        /// <summary>
        /// The value is limited to 0 to 262144, and the description tells users that 0 means
        /// unlimited.
        /// </summary>
        private ConfigEntry<int> BindLimit(string key, int defaultValue, string description)
        {
            return Config.Bind("Launch visuals", key, defaultValue, new ConfigDescription(
                description + " Applies in normal play, the starmap and the Dyson Sphere Editor. Set to 0 for unlimited.",
                new AcceptableValueRange<int>(0, 262144)));
        }

        private void StartRenderer(Harmony harmony)
        {
            // Each throw in this method lands in Awake's catch, which unpatches the renderer group
            // and leaves the game renderer in use.
            if (!SystemInfo.supportsComputeShaders || !SystemInfo.supportsInstancing)
                throw new InvalidOperationException("Compute shaders and GPU instancing are required.");

            string assemblyDirectory = Path.GetDirectoryName(typeof(SphereOpt).Assembly.Location);
            // This bundle is passed to CustomShaderManager and, unlike the one in
            // LoadExtraShaders, is not unloaded here.
            AssetBundle bundle = AssetBundle.LoadFromFile(Path.Combine(assemblyDirectory, "sphereopt-bundle"));
            if (bundle == null)
                throw new InvalidOperationException("The shader bundle could not be opened.");

            CustomShaderManager.InitWithBundle(bundle);
            // RegisterShader confirms that each shader exists and is supported before adding its
            // descriptor. The optional third argument names the stock shader it replaces.
            RegisterShader("dysonshell-inst", "VF Shaders/Dyson Sphere/Dyson Shell Unlit Instanced");
            RegisterShader("dysonframe", "VF Shaders/Dyson Sphere/Frame Inst REPLACE", "VF Shaders/Dyson Sphere/Frame Inst");
            RegisterShader("dysonnode", "VF Shaders/Dyson Sphere/Node Inst REPLACE", "VF Shaders/Dyson Sphere/Node Inst");
            // The frame LOD compute shader must expose a CSMain kernel. Without it the renderer is
            // refused before any patch is applied.
            ComputeShader frameLod = CustomShaderManager.LoadComputeShader("Frame LOD");
            if (frameLod == null || !frameLod.HasKernel("CSMain"))
                throw new InvalidOperationException("The frame LOD compute kernel is missing.");

            harmony.CreateClassProcessor(typeof(Patch_DysonShell)).Patch();
            harmony.CreateClassProcessor(typeof(Patch_DysonSphereSegmentRenderer)).Patch();
            harmony.CreateClassProcessor(typeof(Patch_VFPreload)).Patch();
            // Patching can finish without error and still leave DrawModels without this group's
            // prefix. This checks that a prefix owned by this Harmony id is really present, and
            // throws otherwise so the whole group falls back.
            Patches drawPatches = Harmony.GetPatchInfo(AccessTools.Method(typeof(DysonSphereSegmentRenderer), "DrawModels"));
            if (drawPatches == null || !drawPatches.Prefixes.Any(patch => patch.owner == harmony.Id))
                throw new InvalidOperationException("Better Sphere's draw hook was not installed.");
            // Runs only after the draw hook is confirmed. If LossyCompression's API does not
            // match, the exception also triggers the fallback to the game renderer.
            DisableLossyShellLazyLoading();
            // Each node upload group is optional. A failure only logs, and the instanced renderer
            // stays enabled.
            Harmony nodeUpload = new Harmony("QuavaVex.BetterSphere.NodeRenderUpload");
            try { nodeUpload.CreateClassProcessor(typeof(NodeRenderUpload)).Patch(); }
            catch (Exception ex) { nodeUpload.UnpatchSelf(); Logger.LogWarning("Using the game's node upload path. " + ex); }
            Harmony nodeTick = new Harmony("QuavaVex.BetterSphere.NodeTickUpload");
            try { nodeTick.CreateClassProcessor(typeof(NodeTickUpload)).Patch(); }
            catch (Exception ex) { nodeTick.UnpatchSelf(); Logger.LogWarning("Using the game's simulation node upload path. " + ex); }
            Logger.LogInfo("Better Sphere renderer enabled.");
        }

        /// <summary>
        /// Missing planet or surface shaders only log a warning, and a missing star backing shader
        /// is skipped silently. A missing completed-shell shader throws into the catch, which logs
        /// only the message. Any shaders assigned before that throw stay assigned.
        /// </summary>
        private void LoadExtraShaders(string directory)
        {
            AssetBundle bundle = null;
            try
            {
                bundle = AssetBundle.LoadFromFile(Path.Combine(directory, "better-sphere-shell"));
                // If LoadFromFile returns null, the null-conditional makes every shader null. That
                // produces the warnings and then the completed-shell exception.
                Shader planetShader = bundle?.LoadAsset<Shader>("Assets/sphereopt-bundle/shaders/StarmapPlanet.shader");
                if (planetShader != null && planetShader.isSupported)
                    StarmapVisuals.PlanetShader = planetShader;
                else
                    Logger.LogWarning("The Starmap planet shader is unavailable. Using stock planet globes.");

                Shader starBackingShader = bundle?.LoadAsset<Shader>("Assets/sphereopt-bundle/shaders/StarmapStarBacking.shader");
                Shader surfaceShader = bundle?.LoadAsset<Shader>("Assets/sphereopt-bundle/shaders/StarmapNaturalSurface.shader");
                if (surfaceShader != null && surfaceShader.isSupported)
                    RemoteSurfaceDetails.SurfaceShader = surfaceShader;
                else
                    Logger.LogWarning("The Starmap natural surface shader is unavailable.");
                if (starBackingShader != null && starBackingShader.isSupported)
                    StarmapVisuals.StarBackingShader = starBackingShader;

                Shader completedShader = bundle?.LoadAsset<Shader>("Assets/sphereopt-bundle/shaders/CompletedShell.shader");
                if (completedShader == null || !completedShader.isSupported)
                    throw new InvalidOperationException("The completed-shell shader is unavailable.");
                InstDysonShellRenderer.CompletedShellShader = completedShader;
                Logger.LogInfo("Completed-shell shader loaded.");
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Using the original shell shader. " + ex.Message);
            }
            finally
            {
                // Unload(false) releases the bundle itself but keeps already loaded assets, so the
                // Shader objects stored in static fields stay usable.
                if (bundle != null)
                    bundle.Unload(false);
            }
        }

        /// <summary>
        /// Throwing instead of skipping lets StartRenderer abort the whole renderer when any
        /// required shader is absent or unsupported on this GPU.
        /// </summary>
        private static void RegisterShader(string key, string name, string replaces = null)
        {
            Shader shader = CustomShaderManager.GetShader(name);
            if (shader == null || !shader.isSupported)
                throw new InvalidOperationException("Required shader is unavailable: " + name);
            CustomShaderManager.AddCustomShaderDesc(key, name, replaces);
        }

        /// <summary>
        /// Does nothing when LossyCompression is absent or its lazy loading is already off.
        /// Otherwise it removes only the patches that LossyCompression applied from its LazyLoading
        /// type, then clears the Enable flag.
        /// </summary>
        private void DisableLossyShellLazyLoading()
        {
            PluginInfo plugin;
            if (!Chainloader.PluginInfos.TryGetValue(LossyCompressionGuid, out plugin))
                return;

            // The type and property are found by reflection from the loaded plugin's assembly. A
            // null instance, a missing type or a missing property all end at the throw below.
            Type lazyLoading = plugin.Instance?.GetType().Assembly.GetType("LossyCompression.LazyLoading");
            const BindingFlags publicStatic = BindingFlags.Public | BindingFlags.Static;
            PropertyInfo enabled = lazyLoading?.GetProperty("Enable", publicStatic);
            // The property must be a readable and writable bool, because it is both read and
            // written below.
            if (enabled?.PropertyType != typeof(bool) || !enabled.CanRead || !enabled.CanWrite)
                throw new InvalidOperationException("Could not verify the installed LossyCompression lazy loading API.");

            if (!(bool)enabled.GetValue(null))
                return;

            // A Harmony instance created with the other plugin's id. It is used only for the
            // targeted Unpatch calls below.
            Harmony lossyCompression = new Harmony(LossyCompressionGuid);
            // ToArray takes a snapshot, because unpatching while enumerating the live
            // patched-method collection could change it.
            foreach (MethodBase method in Harmony.GetAllPatchedMethods().ToArray())
            {
                Patches patches = Harmony.GetPatchInfo(method);
                if (patches == null)
                    continue;
                foreach (Patch patch in patches.Prefixes.Concat(patches.Postfixes).Concat(patches.Transpilers).Concat(patches.Finalizers))
                    if (patch.owner == LossyCompressionGuid && patch.PatchMethod.DeclaringType == lazyLoading)
                        lossyCompression.Unpatch(method, patch.PatchMethod);
            }

            // Cleared after unpatching, so lazy loading stays off for this session.
            enabled.SetValue(null, false);
            Logger.LogInfo("Suspended LossyCompression shell lazy loading for this session. Save compression remains available.");
        }

        /// <summary>
        /// Creates and caches a renderer on the first request for a sphere. A null sphere makes the
        /// dictionary lookup throw ArgumentNullException.
        /// </summary>
        public static InstDysonShellRenderer getInstDysonShellRendererForSphere(DysonSphere sphere)
        {
            InstDysonShellRenderer renderer;
            if (!Renderers.TryGetValue(sphere, out renderer))
            {
                renderer = new InstDysonShellRenderer(sphere);
                Renderers.Add(sphere, renderer);
            }
            return renderer;
        }

        /// <summary>
        /// Lookup only. It returns null for a null sphere or a sphere with no renderer yet, and
        /// never creates one.
        /// </summary>
        internal static InstDysonShellRenderer FindRenderer(DysonSphere sphere)
        {
            InstDysonShellRenderer renderer;
            return sphere != null && Renderers.TryGetValue(sphere, out renderer) ? renderer : null;
        }

        public static void RemoveRenderer(DysonSphere sphere)
        {
            if (sphere != null)
                Renderers.Remove(sphere);
        }

        /// <summary>
        /// Each step tolerates null (shell, renderer or layer), so a color change for a sphere or
        /// layer without an instanced renderer is ignored.
        /// </summary>
        public static void UpdateColor(DysonShell shell)
        {
            if (shell == null)
                return;
            InstDysonShellRenderer renderer = FindRenderer(shell.dysonSphere);
            InstDysonShellLayer layer = renderer?.getInstShellLayer(shell.layerId);
            layer?.UpdateColor(shell.id, shell.color);
        }
    }

    internal static class HarmonyExtensions
    {
        /// <summary>
        /// Lib.Harmony has no UnpatchSelf: this removes every patch made under the instance's own id.
        /// </summary>
        internal static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }

    [HarmonyPatch]
    internal static class SpherePower
    {
        /// <summary>
        /// When a plugin with this guid is loaded, Install skips all power patches. The same guid
        /// is a soft dependency so it loads first.
        /// </summary>
        internal const string IncompatiblePlugin = "com.iris.spheremult";
        /// <summary>
        /// The upper bound of the multiplier range. With the 0 lower bound, this keeps scaled rates
        /// non-negative for non-negative base rates.
        /// </summary>
        internal const float MaximumMultiplier = 1000f;
        internal static ConfigEntry<float> NodeMultiplier;
        internal static ConfigEntry<float> FrameMultiplier;
        internal static ConfigEntry<float> ShellMultiplier;
        /// <summary>
        /// True only after the SpherePower patches applied without error.
        /// </summary>
        internal static bool Active { get; private set; }
        internal static bool OtherMultiplierLoaded => Chainloader.PluginInfos.ContainsKey(IncompatiblePlugin);
        /// <summary>
        /// A weak table, so an entry does not keep its sphere alive and is dropped when the sphere
        /// is collected.
        /// </summary>
        private static readonly ConditionalWeakTable<DysonSphere, BaseRates> Rates = new ConditionalWeakTable<DysonSphere, BaseRates>();

        /// <summary>
        /// Holds the unscaled rates so every Apply scales from the base and never compounds.
        /// Example: base 10 with multiplier 2 gives 20; changing the multiplier to 3 gives 30, not
        /// 60.
        /// </summary>
        private sealed class BaseRates
        {
            internal long Node;
            internal long Frame;
            internal long Shell;
        }

        internal static void Bind(ConfigFile config)
        {
            NodeMultiplier = BindRate(config, "NodeMultiplier", "Dyson sphere node power multiplier.");
            FrameMultiplier = BindRate(config, "FrameMultiplier", "Dyson sphere frame power multiplier.");
            ShellMultiplier = BindRate(config, "ShellMultiplier", "Dyson sphere shell cell power multiplier.");
        }

        internal static void Install(ManualLogSource logger)
        {
            if (OtherMultiplierLoaded)
            {
                logger.LogWarning("Sphere Multiplier is enabled. Better Sphere's power multipliers will stay inactive.");
                return;
            }

            Harmony power = new Harmony("QuavaVex.BetterSphere.SpherePower");
            try
            {
                power.CreateClassProcessor(typeof(SpherePower)).Patch();
                Active = true;
            }
            catch (Exception ex)
            {
                power.UnpatchSelf();
                logger.LogWarning("Dyson sphere power multipliers could not be applied: " + ex);
            }
        }

        private static ConfigEntry<float> BindRate(ConfigFile config, string key, string description)
        {
            ConfigEntry<float> entry = config.Bind("Power", key, 1f,
                new ConfigDescription(description, new AcceptableValueRange<float>(0f, MaximumMultiplier)));
            // Re-applies the multipliers to every loaded sphere as soon as the setting changes,
            // with no reload needed.
            entry.SettingChanged += (sender, args) => RefreshLoadedSpheres();
            return entry;
        }

        /// <summary>
        /// Priority.Last makes this postfix run after other Init postfixes, so any rates they set
        /// become the captured base.
        /// </summary>
        [HarmonyPatch(typeof(DysonSphere), "Init")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void CaptureRates(DysonSphere __instance)
        {
            // The entry is created on the first Init. A later Init on the same sphere overwrites
            // the base with the freshly set rates.
            BaseRates rates = Rates.GetValue(__instance, _ => new BaseRates());
            rates.Node = __instance.energyGenPerNode;
            rates.Frame = __instance.energyGenPerFrame;
            rates.Shell = __instance.energyGenPerShell;
            Apply(__instance, rates);
        }

        private static void RefreshLoadedSpheres()
        {
            // GameMain.data is null before a game is loaded, and then there is nothing to refresh.
            DysonSphere[] spheres = GameMain.data?.dysonSpheres;
            if (spheres == null)
                return;
            foreach (DysonSphere sphere in spheres)
            {
                BaseRates rates;
                // Spheres whose Init was never observed have no base rates and are left unchanged.
                if (sphere != null && Rates.TryGetValue(sphere, out rates))
                    Apply(sphere, rates);
            }
        }

        private static void Apply(DysonSphere sphere, BaseRates rates)
        {
            sphere.energyGenPerNode = ScaleRate(rates.Node, NodeMultiplier.Value);
            sphere.energyGenPerFrame = ScaleRate(rates.Frame, FrameMultiplier.Value);
            sphere.energyGenPerShell = ScaleRate(rates.Shell, ShellMultiplier.Value);
            sphere.needRecalculatePower = true;
        }

        /// <summary>
        /// A NaN multiplier is treated as 1. The product is taken in double, capped at int.MaxValue
        /// and truncated. Example: 5,000,000 × 1000 = 5e9, which is capped to 2,147,483,647. That
        /// matches the int rate parameters of CalculateNodePower.
        /// </summary>
        private static long ScaleRate(long rate, float multiplier)
        {
            if (float.IsNaN(multiplier)) multiplier = 1f;
            return (long)Math.Min(int.MaxValue, rate * (double)multiplier);
        }

        [HarmonyPatch(typeof(DysonSphere), "BeforeGameTick")]
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> WidenNodePower(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = instructions.ToList();
            MethodInfo original = AccessTools.Method(typeof(DysonNode), nameof(DysonNode.EnergyGenCurrentTick));
            int call = code.FindIndex(i => i.Calls(original));
            if (call < 0 || call + 1 >= code.Count || code[call + 1].opcode != OpCodes.Conv_I8 || code.Count(i => i.Calls(original)) != 1)
                throw new InvalidOperationException("Unexpected Dyson sphere power calculation.");

            code[call].opcode = OpCodes.Call;
            code[call].operand = AccessTools.Method(typeof(SpherePower), nameof(CalculateNodePower));
            return code;
        }

        /// <summary>
        /// Adds each frame's progress from the end attached to this node (spA for nodeA, spB for
        /// nodeB), then weights node and frame progress in long so large rates cannot overflow int.
        /// Example: sp 10, nodeRate 5, frames spA 4 and spB 6, frameRate 3 gives 50 + 30 = 80.
        /// </summary>
        private static long CalculateNodePower(DysonNode node, int nodeRate, int frameRate)
        {
            long frames = 0;
            foreach (DysonFrame frame in node.frames)
            {
                if (frame.nodeA == node)
                    frames += frame.spA;
                else if (frame.nodeB == node)
                    frames += frame.spB;
            }
            return node.sp * (long)nodeRate + frames * frameRate;
        }
    }
}
