// Stand-in for the game's code: the Starmap's opening and its planet and star elements with their camera, the
// universe simulator with its star, planet and cloud simulators and background stars, and the planets' vegetation
// and veins, generated when a planet loads and drawn on the live planet each frame.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class UIStarmap
{
    public const float MapScale = 1f / 4000f;
    // How far the map camera stands from what it looks at, in map units.
    const float ViewDistance = 0.5f;

    // Opens the map on the local system, making the camera and a star element a star on first use.
    public void _Open()
    {
        if (screenCamera == null) screenCamera = new GameObject("Starmap Camera").AddComponent<Camera>();
        StarData[] stars = GameMain.data.galaxy.stars;
        if (starUIs.Length != stars.Length)
        {
            foreach (UIStarmapStar ui in starUIs) Destroy(ui.gameObject);
            starUIs = Array.ConvertAll(stars, star =>
            {
                UIStarmapStar ui = Element<UIStarmapStar>("Star " + star.id, star.uPosition);
                UIStarmapStarObject marker = ui.starObject = ui.gameObject.AddComponent<UIStarmapStarObject>();
                marker.massObj = UniverseSimulator.NewSphere(ui.transform, "Mass", Mat("UI/Starmap Star"), 0.2f, 20);
                marker.spotObj = UniverseSimulator.NewSphere(ui.transform, "Spot", Mat("UI/Starmap Star Spot"), 0.6f, 20);
                marker.spotObj.sharedMaterial.SetFloat("_Multiplier", 1f);
                ui.star = star;
                ui.active = true;
                return ui;
            });
        }
        isFullOpened = true;
        SetViewStar(GameMain.localStar ?? stars[0]);
    }

    public void _Close()
    {
        isFullOpened = false;
        focusPlanet = null;
        focusStar = null;
        viewPlanet = null;
    }

    // Shows a system: its planets' elements replace the last system's, and the focus is dropped.
    public void SetViewStar(StarData star)
    {
        viewStarSystem = viewStar = star;
        focusPlanet = null;
        focusStar = null;
        viewPlanet = null;
        foreach (UIStarmapPlanet ui in planetUIs) Destroy(ui.gameObject);
        planetUIs = Array.ConvertAll(star.planets, planet =>
        {
            UIStarmapPlanet ui = Element<UIStarmapPlanet>(planet.displayName, planet.uPosition);
            ui.planetRenderer = UniverseSimulator.NewSphere(ui.transform, "Globe", Mat(planet.type == EPlanetType.Gas ? "UI/Starmap Gas Giant" : "UI/Starmap Planet"), planet.realRadius * 2f * MapScale, 20);
            ui.planet = planet;
            ui.active = true;
            return ui;
        });
    }

    // The camera looks along +z at the focused planet or star, or else the viewed star.
    void PlaceCamera()
    {
        Vector3 target = (focusPlanet != null ? focusPlanet.planet : viewPlanet)?.uPosition ?? (focusStar != null ? focusStar.star : viewStar).uPosition;
        screenCamera.transform.position = target * MapScale - Vector3.forward * ViewDistance;
    }

    T Element<T>(string name, Vector3 uPosition) where T : Component
    {
        T element = UniverseSimulator.Child<T>(transform, name);
        element.transform.localPosition = uPosition * MapScale;
        return element;
    }

    static Material Mat(string shader) => new Material(Shader.Find(shader));
}

public partial class UniverseSimulator
{
    GameData gameData;

    // Made for each game the frame runs: a star simulator a star, the background stars, and the simulator of the
    // local planet once it is loaded.
    public static void Sync(GameData data)
    {
        UniverseSimulator universe = GameMain.universeSimulator;
        if (universe == null || universe.gameData != data)
        {
            if (universe != null) Destroy(universe.gameObject);
            universe = GameMain.universeSimulator = new GameObject("Universe").AddComponent<UniverseSimulator>();
            universe.gameData = data;
            universe.backgroundStars = new GameObject("Background Stars").transform;
            universe.backgroundStars.SetParent(universe.transform, false);
            NewSphere(universe.backgroundStars, "Star Chunk", new Material(Shader.Find("VF Shaders/Universe/Background Stars")), 1000f, 0);
        }
        for (int i = universe.starSimulators.Length; i < data.galaxy.starCount; i++)
        {
            Array.Resize(ref universe.starSimulators, i + 1);
            StarSimulator star = universe.starSimulators[i] = Child<StarSimulator>(universe.transform, "Star " + (i + 1));
            star.massRenderer = NewSphere(star.transform, "Mass", new Material(Shader.Find("VF Shaders/Forward/Star")), 1f, 0);
            star.sunLight = star.gameObject.AddComponent<Light>();
            star.sunLight.color = star.sunAtmosColor = new Color(1f, 0.92f, 0.8f);
        }
        PlanetData local = GameMain.localPlanet;
        if (local == null || !local.loaded || local.gameObject != null) return;
        PlanetSimulator planet = Child<PlanetSimulator>(universe.transform, local.displayName);
        planet.transform.rotation = local.runtimeRotation;
        planet.planetData = local;
        local.gameObject = planet.gameObject;
        planet.surfaceRenderer = new Renderer[] { NewSphere(planet.transform, "Surface", local.terrainMaterial, local.realRadius * 2f, 9) };
        planet.cloudSimulator = Child<CloudSimulator>(planet.transform, "Clouds");
        planet.cloudSimulator.nephogram = NewSphere(planet.cloudSimulator.transform, "Nephogram", local.nephogramMaterial, local.realRadius * 2f, 9);
    }

    internal static T Child<T>(Transform parent, string name) where T : Component
    {
        GameObject child = new GameObject(name);
        child.transform.SetParent(parent, false);
        return child.AddComponent<T>();
    }

    internal static MeshRenderer NewSphere(Transform parent, string name, Material material, float size, int layer)
    {
        GameObject sphere = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer)) { layer = layer };
        sphere.transform.SetParent(parent, false);
        sphere.transform.localScale = Vector3.one * size;
        sphere.GetComponent<MeshFilter>().sharedMesh = Configs.builtin.sphereMesh;
        MeshRenderer renderer = sphere.GetComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        return renderer;
    }
}

public partial class PlanetSimulator
{
    public PlanetData planetData;

    void LateUpdate() { if (planetData.factory != null) DrawNatural(); }

    // Draws the live planet's vegetation and veins from its factory, one instanced batch a model.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DrawNatural()
    {
        PlanetFactory factory = planetData.factory;
        Matrix4x4 world = transform.localToWorldMatrix;
        var batches = new Dictionary<int, List<Matrix4x4>>();
        void Add(int model, Matrix4x4 local)
        {
            if (!batches.TryGetValue(model, out List<Matrix4x4> batch)) batches[model] = batch = new List<Matrix4x4>();
            batch.Add(world * local);
        }
        for (int id = 1; id < factory.vegeCursor; id++)
            if (factory.vegePool[id].id == id) Add(factory.vegePool[id].modelIndex, Matrix4x4.TRS(factory.vegePool[id].pos, factory.vegePool[id].rot, factory.vegePool[id].scl));
        for (int id = 1; id < factory.veinCursor; id++)
            if (factory.veinPool[id].id == id && factory.veinPool[id].amount > 0) Add(factory.veinPool[id].modelIndex, Matrix4x4.TRS(factory.veinPool[id].pos, Maths.SphericalRotation(factory.veinPool[id].pos, 0), Vector3.one));
        foreach (KeyValuePair<int, List<Matrix4x4>> batch in batches)
        {
            PrefabDesc prefab = LDB.models.Select(batch.Key).prefabDesc;
            Graphics.DrawMeshInstanced(prefab.lodMeshes[0], 0, prefab.lodMaterials[0][0], batch.Value.ToArray(), batch.Value.Count, null, UnityEngine.Rendering.ShadowCastingMode.On, true, 9, null);
        }
    }
}

public static partial class PlanetModelingManager
{
    // The planet's atmosphere, cloud and ocean materials, and twelve plants and a vein of each of six types spread
    // evenly over its surface.
    static void GenerateSurface(PlanetData planet)
    {
        if (planet.type == EPlanetType.Gas) return;
        planet.atmosMaterial = new Material(Shader.Find("VF Shaders/Forward/Planet Atmosphere"));
        planet.nephogramMaterial = new Material(Shader.Find("VF Shaders/Forward/Planet Clouds"));
        if (planet.waterItemId != 0) planet.oceanMaterial = new Material(Shader.Find("VF Shaders/Forward/Planet Water"));
        PlanetRawData data = planet.data;
        data.vegePool = new VegeData[data.vegeCursor = 13];
        data.veinPool = new VeinData[data.veinCursor = 7];
        for (int id = 1; id < 13; id++) data.vegePool[id] = new VegeData { id = id, modelIndex = 1, pos = Spread(planet, id, 12), rot = Quaternion.identity, scl = Vector3.one };
        for (int id = 1; id < 7; id++) data.veinPool[id] = new VeinData { id = id, modelIndex = 2, amount = 1000, type = (EVeinType)id, pos = Spread(planet, id, 6) };
    }

    // Point index of count on the surface, along a golden-angle spiral from pole to pole.
    static Vector3 Spread(PlanetData planet, int index, int count)
    {
        float y = 1f - (2f * index - 1f) / count, ring = Mathf.Sqrt(1f - y * y), angle = index * 2.39996f;
        return new Vector3((float)Math.Cos(angle) * ring, y, (float)Math.Sin(angle) * ring) * planet.realRadius;
    }
}
