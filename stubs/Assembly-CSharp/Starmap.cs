// Stand-in for the game's code: stars and planets, their loading and simulators, and the Starmap UI.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class GalaxyData
{
    public StarData[] stars = new StarData[0];
    public int starCount;
}

public partial class StarData
{
    public int id, index;
    public EStarType type;
    public Vector3 uPosition;
    public float dysonLumino = 1f;
    public PlanetData[] planets = new PlanetData[0];

    public PlanetData NewPlanet(EPlanetType type, float radius, float orbitRadius)
    {
        int index = planets.Length, id = this.id * 100 + index + 1;
        Array.Resize(ref planets, index + 1);
        return planets[index] = new PlanetData { id = id, index = index, star = this, type = type, seed = id * 7919, displayName = "Planet " + id,
            realRadius = radius, uPosition = uPosition + new Vector3(orbitRadius, 0, 0), waterItemId = type == EPlanetType.Ocean ? 1000 : 0 };
    }
}

public partial class PlanetData
{
    public int id, index, seed, waterItemId;
    public string displayName;
    public StarData star;
    public EPlanetType type;
    public float realRadius, atmosphereHeight, waterHeight;
    public Vector3 uPosition;
    public Quaternion runtimeRotation = Quaternion.identity;
    public bool loaded, loading, wanted;
    public PlanetRawData data;
    public Mesh[] meshes;
    public Material terrainMaterial, oceanMaterial, atmosMaterial, nephogramMaterial;
    public AmbientDesc ambientDesc = new AmbientDesc();
    public GameObject gameObject;

    // Queues the planet's generation, which finishes on a later frame.
    public void Load()
    {
        if (loaded || loading) return;
        loading = true;
        PlanetModelingManager.loadQueue.Enqueue(this);
    }

    public void Unload()
    {
        loaded = false;
        data = null;
        meshes = null;
    }
}

public partial class AmbientDesc { public Color waterAmbientColor0, waterAmbientColor1, waterAmbientColor2; }

public partial class PlanetRawData
{
    public VegeData[] vegePool = new VegeData[1];
    public VeinData[] veinPool = new VeinData[1];
    public int vegeCursor = 1, veinCursor = 1;
}

public struct VegeData
{
    public int id, modelIndex;
    public Vector3 pos, scl;
    public Quaternion rot;
}

public struct VeinData
{
    public int id, modelIndex, amount;
    public EVeinType type;
    public Vector3 pos;
}

// Generates one queued planet a frame: its raw data, terrain meshes and materials.
public static partial class PlanetModelingManager
{
    public static readonly Queue<PlanetData> loadQueue = new Queue<PlanetData>();

    public static void Update()
    {
        if (loadQueue.Count > 0) Generate(loadQueue.Dequeue());
    }

    public static void Generate(PlanetData planet)
    {
        planet.data = new PlanetRawData();
        GenerateSurface(planet);
        planet.meshes = new[] { Configs.builtin.sphereMesh };
        planet.terrainMaterial = planet.type == EPlanetType.Gas ? null : new Material(Shader.Find("VF Shaders/Forward/Planet Terrain"));
        planet.loaded = true;
        planet.loading = false;
    }
}

public partial class UniverseSimulator : MonoBehaviour
{
    public StarSimulator[] starSimulators = new StarSimulator[0];
    public Transform backgroundStars;

    public StarSimulator FindStarSimulator(StarData star) => star != null && star.index < starSimulators.Length ? starSimulators[star.index] : null;
}

public partial class StarSimulator : MonoBehaviour
{
    public Renderer massRenderer;
    public Light sunLight;
    public Color sunAtmosColor;
}

public partial class PlanetSimulator : MonoBehaviour
{
    public Renderer[] surfaceRenderer;
    public Collider oceanCollider;
    public Renderer reformRenderer;
    public Material reformMat0, reformMat1;
    public CloudSimulator cloudSimulator;
}

public partial class CloudSimulator : MonoBehaviour { public Renderer nephogram; }

public partial class UIRoot : MonoBehaviour
{
    public static UIRoot instance;
    public UIGame uiGame;

    void Awake()
    {
        instance = this;
        uiGame = gameObject.AddComponent<UIGame>();
    }
}

public partial class UIGame : MonoBehaviour
{
    public UIStarmap starmap;

    void Awake() => starmap = gameObject.AddComponent<UIStarmap>();
}

public partial class UIStarmap : MonoBehaviour
{
    public static bool isChangingToMilkyWay;
    public bool isFullOpened;
    public StarData viewStarSystem, viewStar;
    public PlanetData viewPlanet;
    public UIStarmapStar focusStar;
    public UIStarmapPlanet focusPlanet;
    public UIStarmapPlanet[] planetUIs = new UIStarmapPlanet[0];
    public UIStarmapStar[] starUIs = new UIStarmapStar[0];
    public Camera screenCamera;

    void LateUpdate() { if (isFullOpened) _OnLateUpdate(); }

    // Marks the planet globes in front of the map camera as projected.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _OnLateUpdate()
    {
        if (screenCamera != null) PlaceCamera();
        foreach (UIStarmapPlanet ui in planetUIs)
            ui.projected = ui.active && screenCamera != null && screenCamera.WorldToScreenPoint(ui.transform.position).z > 0f;
    }
}

public partial class UIStarmapPlanet : MonoBehaviour
{
    public PlanetData planet;
    public Renderer planetRenderer;
    public bool active, projected;
}

public partial class UIStarmapStar : MonoBehaviour
{
    public StarData star;
    public UIStarmapStarObject starObject;
    public bool active;
}

public partial class UIStarmapStarObject : MonoBehaviour { public Renderer massObj, spotObj; }
