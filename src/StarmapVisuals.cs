/*
 * Adds optional high-detail pictures to the full starmap: a captured image of the focused planet,
 * a solid surface for the focused star, and a copy of the background starfield. Each starmap late
 * update reaches Update through the Harmony postfix. UpdateMap then decides which planet and star
 * to detail, clears whatever no longer matches, and rebuilds only what is needed. For the planet,
 * an off-screen camera renders the live surface, a rebuilt terrain, or the gas giant sphere into a
 * RenderTexture. That texture is shown on a camera-facing quad in place of the map's own renderer.
 * Planets this code asks to load are tracked in a set so they can be unloaded later.
 */
using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace SphereOpt;

/// <summary>
/// Harmony patch on the starmap's late update; the postfix runs after the map has positioned its
/// own objects for the frame, so the pictures can follow them.
/// </summary>
[HarmonyPatch(typeof(UIStarmap), "_OnLateUpdate")]
internal sealed class StarmapVisuals
{
    /// <summary>
    /// Plugin ID checked through the BepInEx chain loader; while a plugin with this ID is loaded,
    /// every update clears all pictures and draws nothing.
    /// </summary>
    internal const string OtherRenderer = "fr.dsp.celestialmaprevamp";
    /// <summary>
    /// Assigned outside this class; while it is null no planet pictures are made, although planet
    /// loads may still be released.
    /// </summary>
    internal static Shader PlanetShader;
    /// <summary>
    /// Also assigned outside this class; while it is null UpdateStars skips every star.
    /// </summary>
    internal static Shader StarBackingShader;
    [HarmonyPostfix]
    private static void AfterMapUpdate()
    {
        SphereOpt.MapVisuals.Update();
    }

    /// <summary>
    /// Map units per in-game unit: a planet of radius 200 spans 400 / 4000 = 0.1 map units across.
    /// </summary>
    private const float MapScale = 1f / 4000f;
    private const int MapLayer = 20;
    /// <summary>
    /// Layer reserved for the rebuilt terrain and ocean, which only the capture camera and the
    /// terrain sunlight use.
    /// </summary>
    private const int CaptureLayer = 30;
    /// <summary>
    /// Planets narrower than this many screen pixels keep the map's own renderer, because a capture
    /// would add no detail.
    /// </summary>
    private const int MinimumPlanetPixels = 24;
    private readonly Dictionary<UIStarmapPlanet, PlanetPicture> planets = new();
    private readonly Dictionary<UIStarmapStarObject, StarPicture> stars = new();
    /// <summary>
    /// Planets this class asked to load, so that ReleaseRequests can later unload only those and
    /// leave the game's own loads alone.
    /// </summary>
    private readonly HashSet<PlanetData> requested = new();
    /// <summary>
    /// Scratch list for ReleaseRequests, because a HashSet cannot be changed while it is being
    /// enumerated.
    /// </summary>
    private readonly List<PlanetData> released = new();
    private GameData game;
    private StarData system;
    private Camera capture;
    private CommandBuffer commands;
    private CommandBuffer details;
    private TerrainCapture terrainCapture;
    private GameObject backdrop;
    private Mesh quad;
    private PlanetData detailedPlanet;
    private StarData detailedStar;
    private float nextCapture;
    private Vector3 lastMapPosition;
    private Quaternion lastMapRotation;
    /// <summary>
    /// Set by the first exception. After that the pictures stay cleared for the rest of the session
    /// and only pending planet loads are released.
    /// </summary>
    private bool failed;

    /// <summary>
    /// Lets an outside caller keep releasing loads and clearing pictures while the map is closed,
    /// when the Harmony postfix does not run; an open map is skipped so the work is not done twice
    /// in one frame.
    /// </summary>
    internal void UpdateIfClosed()
    {
        UIStarmap map = UIRoot.instance?.uiGame?.starmap;
        if (map == null || !map.isFullOpened)
            Update();
    }

    internal void Update()
    {
        if (failed)
        {
            ReleaseRequests(null);
            return;
        }

        // Any exception from map or planet internals turns the feature off instead of failing
        // again every frame; ClearMap restores the hidden original renderers.
        try { UpdateMap(); }
        catch (Exception exception)
        {
            failed = true;
            ClearMap();
            ReleaseRequests(null);
            SphereOpt.logger.LogWarning("Better Sphere Starmap visuals were stopped: " + exception);
        }
    }

    private void UpdateMap()
    {
        GameData data = GameMain.data;
        // A new or unloaded game invalidates every cached picture and request. The set is emptied
        // without Unload because its planets belong to the previous game.
        if (game != data) { ClearMap(); requested.Clear(); game = data; }
        UIStarmap map = UIRoot.instance?.uiGame?.starmap;
        UniverseSimulator universe = GameMain.universeSimulator;
        if (data == null || universe == null || map == null || !map.isFullOpened || UIStarmap.isChangingToMilkyWay || Chainloader.PluginInfos.ContainsKey(OtherRenderer))
        { ClearMap(); ReleaseRequests(null); return; }
        // Switching star systems or turning off real planets discards the planet pictures of the
        // old system.
        if (system != map.viewStarSystem || !SphereOpt.MapRealPlanets.Value)
        { ClearPlanets(); system = map.viewStarSystem; }
        // Star selection: an explicitly focused star wins; otherwise the viewed star counts only
        // when no planet is focused or viewed.
        StarData target = map.focusStar?.star;
        if (target == null) target = map.focusPlanet == null && map.viewPlanet == null ? map.viewStar : null;
        // A focused star excludes any planet. Otherwise the focused planet is used, or the viewed
        // one when nothing is focused.
        PlanetData focused = map.focusStar == null ? map.focusPlanet?.planet ?? map.viewPlanet : null;
        if (focused == null && target == null)
        {
            Player player = GameMain.mainPlayer;
            // With nothing selected, a player walking on a planet gets that planet detailed.
            if (player?.movementState == EMovementState.Walk) focused = GameMain.localPlanet;
        }
        // Only a planet of the system shown on the map can be captured, because the map renderers
        // for other systems are not in planetUIs.
        if (!SphereOpt.MapRealPlanets.Value || focused?.star != system) focused = null;
        if (!SphereOpt.MapRealStars.Value) target = null;
        if (detailedPlanet != focused)
        {
            // ClearPlanets sets detailedPlanet to null, so the new value has to be assigned
            // afterwards. Resetting nextCapture makes the next UpdatePlanets capture at once
            // instead of waiting for the throttle.
            ClearPlanets();
            detailedPlanet = focused;
            nextCapture = default;
        }
        if (detailedStar != target)
        {
            ClearStars();
            detailedStar = target;
        }
        // Runs every frame so loads for planets that are no longer focused are given back as soon
        // as the game allows it.
        ReleaseRequests(focused);
        if (target != null) UpdateStars(map, universe, target);
        UpdateBackdrop(map, universe);
        if (focused != null && PlanetShader != null) UpdatePlanets(map, focused);
    }

    private void UpdatePlanets(UIStarmap map, PlanetData target)
    {
        UIStarmapPlanet[] pictures = map.planetUIs;
        if (pictures == null || pictures.Length == 0 || map.screenCamera == null) return;
        float now = Time.unscaledTime;
        Camera mapCamera = map.screenCamera;
        Vector3 position = mapCamera.transform.position;
        Quaternion rotation = mapCamera.transform.rotation;
        // Tiny thresholds filter out float jitter. Any real camera movement forces a fresh capture
        // this frame, because the image depends on the viewing direction.
        bool moved = (position - lastMapPosition).sqrMagnitude > 0.000001f || Quaternion.Angle(rotation, lastMapRotation) > 0.02f;
        lastMapPosition = position;
        lastMapRotation = rotation;
        // Without movement, captures are throttled by nextCapture to at most one every 0.06
        // seconds.
        bool refreshCapture = moved || now >= nextCapture;
        bool loaded = true;
        // False while any planet this class requested is still loading, so at most one load is in
        // flight at a time.
        foreach (PlanetData request in requested)
            if (request.loading)
            { loaded = false; break; }
        UIStarmapPlanet selected = null;
        float selectedPixels = default;
        foreach (UIStarmapPlanet picture in pictures)
        {
            if (picture == null || picture.planet != target || picture.planetRenderer == null) continue;
            Renderer source = picture.planetRenderer;
            // The diameter in map units is projected along the camera's right vector to get its
            // width in pixels. A radius of 200 gives 0.1 units; if that covers 30 pixels the
            // planet passes the 24-pixel minimum.
            float size = picture.planet.realRadius * 2f * MapScale;
            Vector3 center = mapCamera.WorldToScreenPoint(source.transform.position);
            Vector3 edge = mapCamera.WorldToScreenPoint(source.transform.position + mapCamera.transform.right * size);
            float pixels = Mathf.Abs(edge.x - center.x);
            bool visible = picture.active && picture.projected && center.z > 0f && pixels >= MinimumPlanetPixels;
            if (planets.TryGetValue(picture, out PlanetPicture cached))
                cached.SetVisible(visible, mapCamera);
            if (!visible) continue;
            if (!refreshCapture) continue;
            PlanetData planet = picture.planet;
            // Rocky planets need loaded meshes and a terrain material before they can be captured;
            // gas giants are drawn from the map's own sphere and skip this.
            if (planet.type != EPlanetType.Gas && (!planet.loaded || planet.terrainMaterial == null))
            {
                // A load is requested only when no other requested load is pending, the planet is
                // not already loaded, loading or wanted by the game, and the player exists and is
                // not warping. Otherwise the planet waits for a later frame.
                if (!loaded || planet.loaded || planet.loading || planet.wanted
                    || requested.Contains(planet) || GameMain.mainPlayer == null || GameMain.mainPlayer.warping)
                    continue;
                requested.Add(planet);
                planet.Load();
                loaded = false;
                continue;
            }
            // The first picture that is ready is captured and the loop stops, so each refresh
            // renders at most one image.
            selected = picture;
            selectedPixels = pixels;
            break;
        }
        if (selected == null) return;
        if (!planets.TryGetValue(selected, out PlanetPicture selectedPicture))
        {
            // The shared camera, quad and buffers are created lazily before the first picture
            // needs them.
            EnsureCapture();
            selectedPicture = new PlanetPicture(selected, quad, PlanetShader);
            planets.Add(selected, selectedPicture);
        }
        selectedPicture.Render(capture, commands, details, terrainCapture, mapCamera, selectedPixels);
        nextCapture = now + 0.06f;
    }

    private void EnsureCapture()
    {
        if (capture != null) return;
        // Unit quad centered on the origin, spanning -0.5 to 0.5, with UVs covering the whole
        // texture; PlanetPicture scales it to the planet's diameter.
        quad = new Mesh { name = "Better Sphere map quad" };
        quad.vertices = new[] { new Vector3(-0.5f, -0.5f), new Vector3(-0.5f, 0.5f),
            new Vector3(0.5f, 0.5f), new Vector3(0.5f, -0.5f) };
        quad.uv = new[] { Vector2.zero, Vector2.up, Vector2.one, Vector2.right };
        quad.triangles = new[] { 0, 1, 2, 0, 2, 3 };
        GameObject captureObject = new("Better Sphere planet capture");
        capture = captureObject.AddComponent<Camera>();
        // Disabled so it renders only through the explicit Render calls. Culling mask 0 means only
        // command buffers draw until Render picks a layer mask.
        capture.enabled = false;
        capture.clearFlags = CameraClearFlags.SolidColor;
        capture.backgroundColor = Color.clear;
        capture.cullingMask = 0;
        capture.renderingPath = RenderingPath.Forward;
        capture.allowHDR = false;
        capture.allowMSAA = false;
        capture.aspect = 1f;
        commands = new CommandBuffer { name = "Better Sphere planet surfaces" };
        // Planet surfaces and clouds are drawn after transparent geometry, while natural details
        // go after opaque geometry, so they interleave with whatever the culling mask lets the
        // camera draw itself.
        capture.AddCommandBuffer(CameraEvent.AfterForwardAlpha, commands);
        details = new CommandBuffer { name = "Better Sphere vegetation and ore" };
        capture.AddCommandBuffer(CameraEvent.AfterForwardOpaque, details);
        terrainCapture = new TerrainCapture();
    }

    private void UpdateStars(UIStarmap map, UniverseSimulator universe, StarData target)
    {
        if (map.starUIs == null || map.screenCamera == null) return;
        foreach (UIStarmapStar picture in map.starUIs)
        {
            if (picture == null || picture.starObject == null || picture.star != target || !picture.active) continue;
            UIStarmapStarObject marker = picture.starObject;
            // Neutron stars and black holes keep the map's original look.
            if (StarBackingShader == null || marker.massObj == null || picture.star.type == EStarType.NeutronStar || picture.star.type == EStarType.BlackHole)
                continue;
            // When the map hides the star's mass object, any dimmed glow is restored, but the
            // picture is kept for when it reappears.
            if (!marker.massObj.gameObject.activeInHierarchy)
            {
                if (stars.TryGetValue(marker, out StarPicture hidden)) hidden.RestoreGlow();
                continue;
            }
            if (!stars.TryGetValue(marker, out StarPicture cached))
            {
                // Mesh and material come from the universe simulator's own star renderer, so the
                // map star takes on the full-scale star's look.
                Renderer source = universe.FindStarSimulator(picture.star)?.massRenderer;
                Mesh sphere = source == null ? null : source.GetComponent<MeshFilter>()?.sharedMesh;
                if (sphere == null || source.sharedMaterial == null) continue;
                cached = new StarPicture(marker.massObj, marker.spotObj, sphere, source.sharedMaterial);
                stars.Add(marker, cached);
            }
            // Called every frame so the dimmed glow follows changes to the original glow's
            // strength.
            cached.UpdateGlow();
        }
    }

    private void UpdateBackdrop(UIStarmap map, UniverseSimulator universe)
    {
        // With the option off or its sources missing, any existing copy is destroyed and nothing
        // is drawn.
        if (!SphereOpt.MapStarfield.Value || universe.backgroundStars == null || map.screenCamera == null)
        { if (backdrop != null) UnityEngine.Object.Destroy(backdrop); backdrop = null; return; }
        if (backdrop == null)
        {
            backdrop = new GameObject("Better Sphere starfield");
            Transform chunk = universe.backgroundStars;
            // Each background star mesh is copied with its transform expressed relative to the
            // chunk root, so the copies keep their layout under the new parent.
            foreach (MeshFilter child in chunk.GetComponentsInChildren<MeshFilter>())
            {
                MeshRenderer sourceRenderer = child.GetComponent<MeshRenderer>();
                if (sourceRenderer == null || child.sharedMesh == null) continue;
                GameObject copy = CreateMesh("Background stars", backdrop.transform, child.sharedMesh, sourceRenderer.sharedMaterials);
                Matrix4x4 local = chunk.worldToLocalMatrix * child.transform.localToWorldMatrix;
                copy.transform.localPosition = local.GetColumn(3);
                copy.transform.localRotation = local.rotation;
                copy.transform.localScale = local.lossyScale;
            }
        }
        // The copy follows the map camera's position and not its rotation, so the stars seem
        // infinitely far away and turn with the view.
        backdrop.transform.position = map.screenCamera.transform.position;
    }

    /// <summary>
    /// Unloads planets requested by this class once they are no longer needed, except keep. Planets
    /// still loading are left until they finish.
    /// </summary>
    private void ReleaseRequests(PlanetData keep)
    {
        released.Clear();
        foreach (PlanetData request in requested)
        {
            if (request == keep || request.loading) continue;
            // Planets of the local star or with a factory are dropped from the set without Unload,
            // because the game is using them.
            if (request.star == GameMain.localStar || request.factory != null || request.factoryLoaded || request.factoryLoading) { released.Add(request); continue; }
            // Without a local star or player, or during a warp, unloading is postponed and the
            // planet stays in the set for a later call.
            if (GameMain.localStar == null || GameMain.mainPlayer == null || GameMain.mainPlayer.warping) continue;
            if (request.loaded) request.Unload();
            released.Add(request);
        }
        foreach (PlanetData request in released) requested.Remove(request);
    }

    private void ClearPlanets()
    {
        foreach (PlanetPicture picture in planets.Values) picture.Dispose();
        planets.Clear();
        detailedPlanet = null;
    }
    private void ClearStars()
    {
        foreach (StarPicture picture in stars.Values) picture.Dispose();
        stars.Clear();
        detailedStar = null;
    }
    private void ClearMap()
    {
        ClearPlanets();
        ClearStars();
        system = null;
        if (backdrop != null) UnityEngine.Object.Destroy(backdrop);
        backdrop = null;
        // The command buffers are detached before the camera object is destroyed and then
        // released, so nothing still refers to them.
        if (capture != null) { capture.RemoveCommandBuffer(CameraEvent.AfterForwardAlpha, commands); capture.RemoveCommandBuffer(CameraEvent.AfterForwardOpaque, details); UnityEngine.Object.Destroy(capture.gameObject); }
        capture = null;
        commands?.Release();
        commands = null;
        details?.Release();
        details = null;
        terrainCapture?.Dispose();
        terrainCapture = null;
        if (quad != null) UnityEngine.Object.Destroy(quad);
        quad = null;
    }

    internal void Dispose()
    {
        ClearMap();
        // Loads for a different game are not touched, because those planets belong to data that is
        // no longer current.
        if (game == GameMain.data) ReleaseRequests(null);
    }
    /// <summary>
    /// Shared helper for every drawn copy: the object goes on the map layer, takes the given shared
    /// mesh and materials, and has shadows and light probes turned off.
    /// </summary>
    private static GameObject CreateMesh(string name, Transform parent, Mesh mesh, Material[] materials)
    {
        GameObject result = new(name, typeof(MeshFilter), typeof(MeshRenderer)) { layer = MapLayer };
        result.transform.SetParent(parent, false);
        result.GetComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer renderer = result.GetComponent<MeshRenderer>();
        renderer.sharedMaterials = materials;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        renderer.lightProbeUsage = LightProbeUsage.Off;
        return result;
    }

    /// <summary>
    /// Replaces a map star's mass renderer with a copy of the full-scale star surface over a dark
    /// solid disc, and dims the star's glow while shown. Dispose puts both back.
    /// </summary>
    private sealed class StarPicture : IDisposable
    {
        private readonly Renderer original;
        private readonly bool wasHidden;
        private readonly GameObject picture;
        private readonly Material material;
        private readonly Material backing;
        private readonly Renderer glow;
        private readonly Material originalGlow;
        private readonly Material dimmedGlow;

        internal StarPicture(Renderer source, Renderer glow, Mesh mesh, Material native)
        {
            original = source;
            this.glow = glow;
            // A dimmed copy is made only when the glow material has _Multiplier; otherwise
            // UpdateGlow leaves the glow alone.
            originalGlow = glow == null ? null : glow.sharedMaterial;
            if (originalGlow != null && originalGlow.HasProperty("_Multiplier"))
                dimmedGlow = new Material(originalGlow);
            wasHidden = source.forceRenderingOff;
            // The render queue is copied from the hidden renderer so the copy sorts like the
            // original.
            material = new Material(native) { renderQueue = source.sharedMaterial.renderQueue };
            material.SetFloat("_Multiplier", 0.65f);
            picture = CreateMesh("Better Sphere star surface", source.transform, mesh, new[] { material });
            Mesh sourceMesh = source.GetComponent<MeshFilter>()?.sharedMesh;
            // The scale fits the simulator mesh to the map mesh's largest bounds: a map mesh 2
            // units across and a simulator mesh 1 unit across give a scale of 2.
            float meshSize = Mathf.Max(mesh.bounds.size.x, mesh.bounds.size.y, mesh.bounds.size.z);
            if (sourceMesh != null && meshSize > 0f)
            {
                Vector3 size = sourceMesh.bounds.size;
                picture.transform.localScale = Vector3.one * (Mathf.Max(size.x, size.y, size.z) / meshSize);
            }
            // Drawn one queue earlier, behind the surface. It is 8% of the surface color with full
            // alpha, so stars behind it are hidden through transparent areas.
            backing = new Material(StarmapVisuals.StarBackingShader) { renderQueue = material.renderQueue - 1 };
            Color color = material.HasProperty("_Color") ? material.GetColor("_Color") : Color.white;
            backing.color = new Color(color.r * 0.08f, color.g * 0.08f, color.b * 0.08f, 1f);
            CreateMesh("Better Sphere solid star disc", picture.transform, mesh, new[] { backing });
            // The original is hidden only after everything else is built; wasHidden keeps its
            // earlier state for Dispose.
            original.forceRenderingOff = true;
        }

        internal void UpdateGlow()
        {
            if (glow != null && dimmedGlow != null && originalGlow != null)
            {
                // Kept in sync every call, so the dimmed copy stays at 40% of the original's
                // current strength.
                dimmedGlow.renderQueue = originalGlow.renderQueue;
                dimmedGlow.SetFloat("_Multiplier", originalGlow.GetFloat("_Multiplier") * 0.4f);
                // Swapped in only while the renderer still shows the original material, so a
                // material set elsewhere is not overwritten.
                if (glow.sharedMaterial == originalGlow)
                    glow.sharedMaterial = dimmedGlow;
            }
        }

        internal void RestoreGlow()
        {
            if (glow != null && glow.sharedMaterial == dimmedGlow)
                glow.sharedMaterial = originalGlow;
        }

        public void Dispose()
        {
            RestoreGlow();
            if (original != null) original.forceRenderingOff = wasHidden;
            UnityEngine.Object.Destroy(picture);
            UnityEngine.Object.Destroy(material);
            UnityEngine.Object.Destroy(backing);
            if (dimmedGlow != null) UnityEngine.Object.Destroy(dimmedGlow);
        }
    }

    /// <summary>
    /// One captured planet image, drawn on a camera-facing quad next to the map's planet renderer.
    /// It owns its material, RenderTexture and natural-detail recorder.
    /// </summary>
    private sealed class PlanetPicture : IDisposable
    {
        private readonly UIStarmapPlanet ui;
        private readonly Renderer original;
        private readonly bool wasHidden;
        private readonly GameObject picture;
        private readonly Material display;
        private RenderTexture target;
        private RemoteSurfaceDetails remoteDetails;
        private bool remoteDetailsFailed;
        /// <summary>
        /// The atmosphere setting at the last capture; SetVisible hides a texture made under a
        /// different setting until a new capture is taken.
        /// </summary>
        private bool capturedAtmosphere;
        /// <summary>
        /// Quad scale beyond the planet diameter, leaving room for atmosphere and clouds; the
        /// capture field of view is widened by the same factor.
        /// </summary>
        private const float Padding = 1.22f;
        private readonly MaterialPropertyBlock properties = new();
        private readonly MaterialPropertyBlock cloud = new();

        internal PlanetPicture(UIStarmapPlanet ui, Mesh mesh, Shader shader)
        {
            this.ui = ui;
            original = ui.planetRenderer;
            wasHidden = original.forceRenderingOff;
            // Fixed queue just above the default transparent queue.
            display = new Material(shader) { renderQueue = 3001 };
            // Parented beside the map renderer so it follows the same orbit transform. It starts
            // inactive because there is no texture yet.
            picture = CreateMesh("Better Sphere planet image", original.transform.parent, mesh, new[] { display });
            picture.SetActive(false);
        }

        internal void SetVisible(bool visible, Camera mapCamera)
        {
            if (picture == null || original == null) return;
            // The picture replaces the original only with a texture that matches the current
            // atmosphere setting; otherwise the original renderer is shown again, unless it was
            // hidden to begin with.
            bool upToDate = visible && target != null && capturedAtmosphere == SphereOpt.MapPlanetAtmosphere.Value;
            picture.SetActive(upToDate);
            original.forceRenderingOff = upToDate || wasHidden;
            if (!upToDate) return;
            // The quad's forward points from the camera to the planet, so its face points back at
            // the camera, with the camera's up keeping it upright.
            Vector3 axis = original.transform.position - mapCamera.transform.position;
            if (axis.sqrMagnitude > 0f)
                picture.transform.SetPositionAndRotation(original.transform.position, Quaternion.LookRotation(axis, mapCamera.transform.up));
            display.SetVector("_PlanetCenter", original.transform.position);
            // The world radius of the opaque disc on the quad: the quad's world scale times the
            // fraction set at the last Render.
            display.SetFloat("_PlanetRadius", Mathf.Abs(picture.transform.lossyScale.x) * display.GetFloat("_OpaqueRadius"));
        }

        /// <summary>
        /// Renders the planet into target from a virtual camera that looks along the same direction
        /// the map camera sees it from, then resizes the quad and shows it.
        /// </summary>
        internal void Render(Camera camera, CommandBuffer commands, CommandBuffer details,
            TerrainCapture terrain, Camera mapCamera, float pixels)
        {
            PlanetData planet = ui.planet;
            Vector3 axis = (mapCamera.transform.position - original.transform.position).normalized;
            if (axis == Vector3.zero) return;
            float radius = planet.realRadius;
            float distanceInUnits = Vector3.Distance(mapCamera.transform.position, original.transform.position) / MapScale;
            bool gas = planet.type == EPlanetType.Gas;
            // The live simulator is used only for the rocky planet the player is on, whose real
            // surface renderers are active in the scene.
            PlanetSimulator live = !gas && planet == GameMain.localPlanet && planet.gameObject != null
                ? planet.gameObject.GetComponent<PlanetSimulator>() : null;
            bool liveSurface = live != null && live.gameObject.activeInHierarchy && live.surfaceRenderer != null
                && live.surfaceRenderer.Length > 0 && live.surfaceRenderer[0] != null && live.surfaceRenderer[0].gameObject.activeInHierarchy;
            // The live surface is captured where it stands in the world; a rebuilt terrain and gas
            // spheres are drawn at the origin.
            Vector3 center = liveSurface ? live.transform.position : Vector3.zero;
            // Gas giants are always viewed from 8 radii. Rocky planets use the true distance
            // clamped to 1.15–8 radii, which keeps perspective without clipping into the surface.
            float separation = gas ? 8f * radius : Mathf.Clamp(distanceInUnits, 1.15f * radius, 8f * radius);
            // Tangent of the angle the sphere subtends: radius 200 at 1600 gives 200 / sqrt(1600²
            // − 200²) ≈ 0.126.
            float opaque = radius / Mathf.Sqrt(separation * separation - radius * radius);
            Vector3 up = mapCamera.transform.up;
            if (liveSurface)
            {
                // The view direction is turned into the planet's frame. The live surface uses its
                // current transform, and the rebuilt terrain uses the inverse of runtimeRotation
                // because it is drawn without rotation.
                Quaternion surface = live.transform.rotation * Quaternion.Inverse(planet.runtimeRotation);
                axis = surface * axis;
                up = surface * up;
            }
            else if (!gas)
            {
                Quaternion surface = Quaternion.Inverse(planet.runtimeRotation);
                axis = surface * axis;
                up = surface * up;
            }
            camera.transform.SetPositionAndRotation(center + axis * separation, Quaternion.LookRotation(-axis, up));
            // Continuing the example, 0.126 × 1.22 ≈ 0.154 and 2·atan(0.154) ≈ 17.5°, so the
            // sphere fills the same share of the frame that it fills of the quad.
            camera.fieldOfView = 2f * Mathf.Atan(opaque * Padding) * Mathf.Rad2Deg;
            // The quad spans one unit and is scaled by diameter times Padding, so the opaque
            // planet fills this fraction of the quad's half-width.
            display.SetFloat("_OpaqueRadius", 0.5f / Padding);
            StarSimulator starSimulator = GameMain.universeSimulator.FindStarSimulator(planet.star);
            Color starLight = starSimulator == null ? Color.white : starSimulator.sunAtmosColor;
            bool atmosphere = SphereOpt.MapPlanetAtmosphere.Value;
            display.SetColor("_AtmosphereColor", gas || !atmosphere || planet.atmosMaterial == null ? Color.clear : new Color(starLight.r, starLight.g, starLight.b, 0.35f));
            // The clip planes wrap the sphere closely, from just in front of its near side to past
            // its far side, with a floor of 0.1.
            camera.nearClipPlane = Mathf.Max(0.1f, separation - radius * 1.1f);
            camera.farClipPlane = separation + radius * 2f;
            Quaternion rotation = planet.runtimeRotation;
            Vector3 sunDirection = (Vector3)(planet.star.uPosition - planet.uPosition).normalized;
            // The rebuilt terrain is drawn without rotation, so the sun direction is moved into
            // the planet's own frame to match.
            if (!liveSurface && !gas)
            {
                sunDirection = Quaternion.Inverse(rotation) * sunDirection;
                rotation = Quaternion.identity;
            }
            properties.Clear();
            properties.SetVector("_SunDir", sunDirection);
            properties.SetVector("_Rotation", new Vector4(rotation.x, rotation.y, rotation.z, rotation.w));
            properties.SetFloat("_Distance", separation);
            properties.SetVector("_PlanetPos", center);
            commands.Clear();
            details.Clear();
            if (gas)
            {
                // The gas giant is drawn with the map's own sphere and material, scaled from mesh
                // units to the real diameter.
                Mesh gasSphere = original.GetComponent<MeshFilter>()?.sharedMesh;
                if (gasSphere == null || original.sharedMaterial == null) return;
                Vector3 size = gasSphere.bounds.size;
                float meshDiameter = Mathf.Max(size.x, size.y, size.z);
                if (meshDiameter <= 0f) return;
                commands.DrawMesh(gasSphere, Matrix4x4.TRS(Vector3.zero, rotation,
                    Vector3.one * (2f * radius / meshDiameter)),
                    original.sharedMaterial, 0, 0, properties);
            }
            else if (!liveSurface)
            {
                // Builds the terrain tiles and ocean. With no meshes nothing is rendered, and any
                // earlier texture is kept.
                if (!terrain.Prepare(planet, starSimulator, rotation, sunDirection, properties)) return;
                if (SphereOpt.MapPlanetAtmosphere.Value) DrawClouds(commands, planet, sunDirection, rotation, center);
            }
            else if (SphereOpt.MapPlanetAtmosphere.Value)
            {
                // Clouds on the live surface need the sun in world space, so the local sun
                // direction is turned back by the live rotation.
                Vector3 sunlight = live.transform.rotation * Quaternion.Inverse(rotation) * sunDirection;
                DrawClouds(commands, planet, sunlight, live.transform.rotation, center);
            }
            int maximum = SphereOpt.MapPlanetResolution.Value;
            // Texture size is 1.5 times the on-screen pixels, rounded up to a power of two and
            // clamped to 256 and the configured maximum: 300 pixels gives 450, then 512.
            int textureSize = Mathf.Clamp(Mathf.NextPowerOfTwo(Mathf.CeilToInt(pixels * 1.5f)), 256, maximum);
            // An existing texture is kept while the planet covers 32–75% of its width. For 512
            // that means 164–384 pixels, which stops resizing as the planet moves around one size
            // boundary.
            if (target != null && target.width <= maximum && pixels >= target.width * 0.32f && pixels <= target.width * 0.75f)
                textureSize = target.width;
            if (target == null || target.width != textureSize)
            {
                ReleaseTexture();
                target = new RenderTexture(textureSize, textureSize, 24, RenderTextureFormat.ARGB32)
                { antiAliasing = 1, useMipMap = false };
                target.filterMode = FilterMode.Bilinear;
                target.wrapMode = TextureWrapMode.Clamp;
                target.name = "Better Sphere planet " + planet.id;
                display.mainTexture = target;
            }
            try
            {
                // The finally block deactivates the terrain and detaches the texture even when
                // rendering throws, so the isolated terrain never shows up in other cameras.
                camera.targetTexture = target;
                if (liveSurface)
                {
                    SurfaceDetailCapture.Record(details, camera, planet);
                    RenderLiveSurface(camera, live, separation);
                }
                else
                {
                    // Gas giants come only from the command buffer; rocky remote planets also need
                    // the capture layer holding the rebuilt terrain.
                    camera.cullingMask = gas ? 0 : 1 << CaptureLayer;
                    if (!gas)
                    {
                        RecordRemoteDetails(details, camera, planet, pixels, sunDirection);
                        terrain.SetActive(true);
                    }
                    camera.Render();
                }
            }
            finally { terrain.SetActive(false); camera.targetTexture = null; }
            // Recorded only after a successful render, so SetVisible compares against the image
            // actually stored.
            capturedAtmosphere = atmosphere;
            Mesh sphere = original.GetComponent<MeshFilter>()?.sharedMesh;
            // The quad matches the map sphere's drawn size from its mesh bounds and local x scale,
            // falling back to the scaled real diameter when there is no mesh.
            float diameter = sphere == null
                ? radius * 2f * MapScale
                : Mathf.Max(sphere.bounds.size.x, sphere.bounds.size.y, sphere.bounds.size.z)
                    * Mathf.Abs(original.transform.localScale.x);
            picture.transform.localScale = Vector3.one * (diameter * Padding);
            SetVisible(true, mapCamera);
        }

        /// <summary>
        /// Natural-object drawing for remote planets. It is built lazily from the planet data once,
        /// and the first failure turns it off for this picture for good.
        /// </summary>
        private void RecordRemoteDetails(CommandBuffer commands, Camera camera, PlanetData planet, float pixels, Vector3 sun)
        {
            if (RemoteSurfaceDetails.SurfaceShader == null || remoteDetailsFailed
                || (planet.data == null && planet.factory == null)) return;
            try
            {
                if (remoteDetails == null) { remoteDetails = new RemoteSurfaceDetails(); remoteDetails.Populate(planet); }
                remoteDetails.Record(commands, camera, pixels, sun);
            }
            catch (Exception exception)
            {
                // Partly recorded commands are thrown away so the capture still draws without
                // them.
                commands.Clear();
                remoteDetails?.Dispose();
                remoteDetails = null;
                remoteDetailsFailed = true;
                SphereOpt.logger.LogWarning($"Unable to draw natural objects for {planet.displayName}: {exception}");
            }
        }

        private static void RenderLiveSurface(Camera camera, PlanetSimulator planet, float distance)
        {
            Renderer surface = planet.surfaceRenderer[0];
            // The mask combines the layers of the surface, ocean collider and reform renderer,
            // then is limited by a fixed mask.
            int layers = 1 << surface.gameObject.layer;
            if (planet.oceanCollider != null) layers |= 1 << planet.oceanCollider.gameObject.layer;
            if (planet.reformRenderer != null) layers |= 1 << planet.reformRenderer.gameObject.layer;
            camera.cullingMask = layers & unchecked((int)0x80006210);
            Material material = surface.sharedMaterial;
            // The surface and reform materials get the capture distance only during this render;
            // the old values are put back in finally.
            float previous = SetCaptureDistance(material, distance);
            float previous0 = SetCaptureDistance(planet.reformMat0, distance);
            float previous1 = SetCaptureDistance(planet.reformMat1, distance);
            try { camera.Render(); }
            finally { RestoreDistance(material, previous); RestoreDistance(planet.reformMat0, previous0); RestoreDistance(planet.reformMat1, previous1); }
        }

        /// <summary>
        /// Returns NaN when nothing was changed, which tells RestoreDistance to skip the material.
        /// </summary>
        private static float SetCaptureDistance(Material material, float distance)
        {
            if (material == null || !material.HasProperty("_Distance")) return float.NaN;
            float previous = material.GetFloat("_Distance");
            material.SetFloat("_Distance", distance);
            return previous;
        }

        private static void RestoreDistance(Material material, float distance)
        {
            if (!float.IsNaN(distance)) material.SetFloat("_Distance", distance);
        }

        private void DrawClouds(CommandBuffer commands, PlanetData planet, Vector3 sun,
            Quaternion rotation, Vector3 origin)
        {
            Renderer nephogram = planet.gameObject == null
                ? null : planet.gameObject.GetComponent<PlanetSimulator>()?.cloudSimulator?.nephogram;
            Mesh mesh = nephogram == null ? null : nephogram.GetComponent<MeshFilter>()?.sharedMesh;
            if (mesh == null || planet.nephogramMaterial == null) return;
            // The cloud shell sits above the surface by 35.5% of the atmosphere height.
            float cloudRadius = planet.realRadius + planet.atmosphereHeight * 0.355f;
            cloud.Clear();
            cloud.SetFloat("_Seed", planet.seed % 4096);
            // Cloud time is game time divided by 900 and wrapped to 0–288, so the capture shows
            // the clouds at the current game time.
            cloud.SetFloat("_CloudTime", (float)(GameMain.gameTime / 900 % 288));
            cloud.SetVector("_LocalSunDirection", Quaternion.Inverse(rotation) * sun);
            cloud.SetVector("_PlanetRPos", origin);
            cloud.SetVector("_PlanetRRot", new Vector4(rotation.x, rotation.y, rotation.z, rotation.w));
            cloud.SetFloat("_NephogramRadius", cloudRadius);
            // The planet's cloud mesh is drawn at the planet center and rotation, scaled by the
            // cloud diameter.
            commands.DrawMesh(mesh, Matrix4x4.TRS(origin, rotation, Vector3.one * (2f * cloudRadius)),
                planet.nephogramMaterial, 0, 0, cloud);
        }

        private void ReleaseTexture()
        {
            if (target == null) return;
            target.Release();
            UnityEngine.Object.Destroy(target);
            target = null;
        }

        public void Dispose()
        {
            if (original != null) original.forceRenderingOff = wasHidden;
            UnityEngine.Object.Destroy(picture);
            UnityEngine.Object.Destroy(display);
            remoteDetails?.Dispose();
            ReleaseTexture();
        }
    }

    /// <summary>
    /// A private copy of a loaded planet's terrain tiles and ocean on the capture layer, lit by its
    /// own directional light. The root stays inactive except during a capture.
    /// </summary>
    private sealed class TerrainCapture : IDisposable
    {
        private readonly GameObject root;
        private readonly Light sun;
        private MeshFilter oceanMesh;
        private MeshRenderer oceanRenderer;
        private readonly List<MeshFilter> meshes = new();
        private readonly List<MeshRenderer> renderers = new();
        private readonly MaterialPropertyBlock oceanProperties = new();

        internal TerrainCapture()
        {
            root = new GameObject("Better Sphere isolated terrain");
            root.SetActive(false);
            GameObject lightObject = new("Better Sphere terrain sunlight");
            lightObject.transform.SetParent(root.transform, false);
            sun = lightObject.AddComponent<Light>();
            sun.type = LightType.Directional;
            sun.renderMode = LightRenderMode.ForcePixel;
            // Lights only the capture layer, so the rebuilt terrain is not lit by scene lights
            // through this light.
            sun.cullingMask = 1 << CaptureLayer;
            sun.shadows = LightShadows.None;
        }

        internal bool Prepare(PlanetData planet, StarSimulator star, Quaternion rotation, Vector3 sunDirection,
            MaterialPropertyBlock properties)
        {
            root.transform.SetPositionAndRotation(Vector3.zero, rotation);
            // The light's forward is set opposite the sun direction, so it shines from the star
            // onto the planet.
            if (sunDirection.sqrMagnitude > 0f) sun.transform.rotation = Quaternion.FromToRotation(Vector3.forward, -sunDirection);
            sun.color = star?.sunLight != null ? star.sunLight.color : Color.white;
            sun.intensity = 1f;
            PrepareOcean(planet, sunDirection);
            int count = 0;
            // Tile objects are pooled: a new child is made only when there are more meshes than
            // ever before, and the rest are reused.
            foreach (Mesh mesh in planet.meshes)
            {
                if (mesh == null) continue;
                if (count == meshes.Count)
                {
                    GameObject child = CreateMesh("Terrain tile", root.transform, mesh, new[] { planet.terrainMaterial });
                    child.layer = CaptureLayer;
                    meshes.Add(child.GetComponent<MeshFilter>());
                    renderers.Add(child.GetComponent<MeshRenderer>());
                }
                meshes[count].sharedMesh = mesh;
                MeshRenderer renderer = renderers[count++];
                renderer.sharedMaterial = planet.terrainMaterial;
                // The shared property block carries the sun direction, rotation, distance and
                // position set in Render.
                renderer.SetPropertyBlock(properties);
                renderer.enabled = true;
            }
            // Leftover tiles from a planet with more meshes are emptied and disabled.
            for (int index = count; index < meshes.Count; index++)
            {
                meshes[index].sharedMesh = null;
                renderers[index].sharedMaterial = null;
                renderers[index].enabled = false;
            }
            // False when the planet has no meshes, which makes Render stop before capturing.
            return count != 0;
        }

        private void PrepareOcean(PlanetData planet, Vector3 sunDirection)
        {
            GameObject[] oceans = Configs.builtin.oceanSpheres;
            Mesh mesh = null;
            if (planet.waterItemId != 0 && planet.oceanMaterial != null && oceans != null && oceans.Length != 0)
            {
                // A negative water item ID within range picks that ocean sphere; any other value
                // uses the first.
                int index = planet.waterItemId < 0 && -planet.waterItemId < oceans.Length ? -planet.waterItemId : 0;
                mesh = oceans[index]?.GetComponent<MeshFilter>()?.sharedMesh;
            }
            if (mesh == null)
            {
                if (oceanRenderer != null)
                {
                    oceanRenderer.enabled = false;
                    oceanRenderer.sharedMaterial = null;
                    oceanMesh.sharedMesh = null;
                }
                return;
            }
            if (oceanMesh == null)
            {
                GameObject child = CreateMesh("Better Sphere isolated ocean", root.transform, mesh, new[] { planet.oceanMaterial });
                child.layer = CaptureLayer;
                oceanMesh = child.GetComponent<MeshFilter>();
                oceanRenderer = child.GetComponent<MeshRenderer>();
            }
            oceanMesh.sharedMesh = mesh;
            // The ocean sphere is scaled to the diameter at water level, 2 × (realRadius +
            // waterHeight).
            oceanMesh.transform.localScale = Vector3.one * ((planet.realRadius + planet.waterHeight) * 2f);
            oceanRenderer.sharedMaterial = planet.oceanMaterial;
            oceanProperties.SetVector("_SunDir", sunDirection);
            oceanProperties.SetVector("_PlanetPos", Vector3.zero);
            oceanProperties.SetColor("_Planet_WaterAmbientColor0", planet.ambientDesc.waterAmbientColor0);
            oceanProperties.SetColor("_Planet_WaterAmbientColor1", planet.ambientDesc.waterAmbientColor1);
            oceanProperties.SetColor("_Planet_WaterAmbientColor2", planet.ambientDesc.waterAmbientColor2);
            oceanRenderer.SetPropertyBlock(oceanProperties);
            oceanRenderer.enabled = true;
        }

        internal void SetActive(bool active) => root.SetActive(active);

        public void Dispose() => UnityEngine.Object.Destroy(root);
    }
}
