// Stand-in for the game's code: the main loop, game data, player, prototypes, configs and helpers.
using System;
using UnityEngine;

public enum ERenderPlace { Universe, Starmap, Dysonmap }
public enum EMovementState { Walk, Drift, Fly, Sail }
public enum EPlanetType { None, Vocano, Ocean, Desert, Ice, Gas }
public enum EStarType { MainSeqStar, GiantStar, WhiteDwarf, NeutronStar, BlackHole }
public enum EVeinType { None, Iron, Copper, Silicium, Titanium, Stone, Coal, Oil, Fireice, Diamond, Fractal, Crysrub, Grat, Bamboo, Mag, Max }
public enum DPEntry { Null, DysonSphere }

public static partial class GameMain
{
    public static GameData data;
    public static long gameTick;
    public static double gameTime;
    public static PlanetData localPlanet;
    public static StarData localStar;
    public static Player mainPlayer;
    public static UniverseSimulator universeSimulator;

    // The host's part of one frame: the simulation tick, the Universe draws, planet loading, then the engine's frame.
    public static void RunFrame()
    {
        VFPreload.Preload();
        gameTime = ++gameTick / 60.0;
        GameData d = data;
        if (d != null)
        {
            foreach (DysonSphere sphere in d.dysonSpheres) sphere?.BeforeGameTick(gameTick);
            foreach (DysonSphere sphere in d.dysonSpheres) if (sphere != null) { sphere.GameTick(gameTick); sphere.swarm.GameTick(gameTick); }
            for (int i = 0; i < d.factoryCount; i++) d.factories[i].factorySystem.GameTick(gameTick);
            DysonSphere.renderPlace = ERenderPlace.Universe;
            Vector3 eye = mainPlayer == null ? Vector3.zero : mainPlayer.uPosition;
            foreach (DysonSphere sphere in d.dysonSpheres)
            {
                if (sphere == null) continue;
                sphere.DrawModel();
                sphere.swarm.DrawModel(ERenderPlace.Universe, eye);
                sphere.swarm.DrawPost(ERenderPlace.Universe, eye);
                sphere.rocketRenderer.Update(ERenderPlace.Universe);
                sphere.rocketRenderer.Draw(ERenderPlace.Universe);
            }
            for (int i = 0; i < d.factoryCount; i++) d.factories[i].planet.factoryModel.DrawInstancedBatches();
        }
        PlanetModelingManager.Update();
        if (d != null) UniverseSimulator.Sync(d);
        Host.RunFrame();
    }
}

public partial class GameData
{
    public GalaxyData galaxy = new GalaxyData();
    public DysonSphere[] dysonSpheres = new DysonSphere[0];
    public PlanetFactory[] factories = new PlanetFactory[0];
    public int factoryCount;

    public StarData NewStar(EStarType type, Vector3 uPosition)
    {
        int index = galaxy.starCount++;
        Array.Resize(ref galaxy.stars, galaxy.starCount);
        Array.Resize(ref dysonSpheres, galaxy.starCount);
        return galaxy.stars[index] = new StarData { index = index, id = index + 1, type = type, uPosition = uPosition };
    }

    public DysonSphere CreateDysonSphere(int starIndex)
    {
        DysonSphere sphere = dysonSpheres[starIndex] = new DysonSphere();
        sphere.Init(this, galaxy.stars[starIndex]);
        return sphere;
    }

    public PlanetFactory GetOrCreateFactory(PlanetData planet)
    {
        if (planet.factory != null) return planet.factory;
        if (!planet.loaded) PlanetModelingManager.Generate(planet);
        PlanetFactory factory = planet.factory = new PlanetFactory();
        factory.Init(this, planet, factoryCount);
        Array.Resize(ref factories, factoryCount + 1);
        factories[factoryCount++] = factory;
        planet.factoryLoaded = true;
        planet.factoryModel = new FactoryModel { factory = factory };
        return factory;
    }
}

public partial class Player
{
    public EMovementState movementState;
    public bool warping;
    public Vector3 uPosition;
}

public class Proto { public int ID; }
public partial class ItemProto : Proto { public int ModelIndex; public PrefabDesc prefabDesc; }
public partial class ModelProto : Proto { public PrefabDesc prefabDesc; }

public partial class ProtoSet<T> where T : Proto
{
    public T[] dataArray;
    public T Select(int id) => Array.Find(dataArray, proto => proto.ID == id);
}

public partial class PrefabDesc
{
    public bool isEjector, isSilo;
    public int ejectorChargeFrame, ejectorColdFrame, siloChargeFrame, siloColdFrame;
    public int lodCount;
    public Mesh[] lodMeshes;
    public Material[][] lodMaterials;

    /// <summary>
    /// The game builds a PrefabDesc from a model's prefab objects. This stub takes only a LOD count
    /// and a shader name, and gives each LOD the placeholder sphere and its own new material of
    /// that shader.
    /// </summary>
    public PrefabDesc(int lods, string shader)
    {
        lodCount = lods;
        lodMeshes = new Mesh[lods];
        lodMaterials = new Material[lods][];
        for (int i = 0; i < lods; i++) { lodMeshes[i] = Configs.builtin.sphereMesh; lodMaterials[i] = new[] { new Material(Shader.Find(shader)) }; }
    }
}

// The game's prototype database, here a vegetation, a vein and the two launcher models and items.
public static partial class LDB
{
    public static ProtoSet<ItemProto> items;
    public static ProtoSet<ModelProto> models;

    static LDB()
    {
        const string standard = "VF Shaders/Forward/PBR Standard";
        PrefabDesc ejector = new PrefabDesc(2, standard) { isEjector = true, ejectorChargeFrame = 20, ejectorColdFrame = 100 };
        PrefabDesc silo = new PrefabDesc(2, standard) { isSilo = true, siloChargeFrame = 30, siloColdFrame = 60 };
        models = new ProtoSet<ModelProto> { dataArray = new[] {
            new ModelProto { ID = 1, prefabDesc = new PrefabDesc(3, standard + " Vegetation") },
            new ModelProto { ID = 2, prefabDesc = new PrefabDesc(2, standard + " Vein") },
            new ModelProto { ID = 72, prefabDesc = ejector },
            new ModelProto { ID = 74, prefabDesc = silo } } };
        items = new ProtoSet<ItemProto> { dataArray = new[] {
            new ItemProto { ID = 2311, ModelIndex = 72, prefabDesc = ejector },
            new ItemProto { ID = 2312, ModelIndex = 74, prefabDesc = silo } } };
    }
}

public static partial class Configs
{
    public static BuiltinConfig builtin = new BuiltinConfig();
}

// The game's built-in assets. The art is missing, so every mesh is one placeholder sphere.
public partial class BuiltinConfig
{
    public Mesh sphereMesh = new Mesh { name = "Placeholder sphere", vertices = new[] { new Vector3(.5f, 0, 0), new Vector3(-.5f, 0, 0),
        new Vector3(0, .5f, 0), new Vector3(0, -.5f, 0), new Vector3(0, 0, .5f), new Vector3(0, 0, -.5f) },
        triangles = new[] { 0, 2, 4, 2, 1, 4, 1, 3, 4, 3, 0, 4, 2, 0, 5, 1, 2, 5, 3, 1, 5, 0, 3, 5 } };
    public Material dysonNodeMat = Mat("VF Shaders/Dyson Sphere/Node Inst"), dysonFrameMat = Mat("VF Shaders/Dyson Sphere/Frame Inst"),
        dysonShellMat = Mat("VF Shaders/Dyson Sphere/Dyson Shell Unlit"), dysonSailMat = Mat("VF Shaders/Dyson Swarm/Sail Inst"),
        dysonBulletMat = Mat("VF Shaders/Dyson Swarm/Sail Bullet"), dysonRocketMat = Mat("VF Shaders/Dyson Sphere/Rocket Inst");
    public GameObject[] oceanSpheres;

    public BuiltinConfig()
    {
        GameObject ocean = new GameObject("Ocean Sphere", typeof(MeshFilter));
        ocean.GetComponent<MeshFilter>().sharedMesh = sphereMesh;
        oceanSpheres = new[] { ocean };
    }

    static Material Mat(string shader) => new Material(Shader.Find(shader));
}

// The game's profiler, off unless its window is open.
public static partial class DeepProfiler
{
    /// <summary>
    /// Both calls are empty in this stub, so no sample is ever recorded. The game's profiler
    /// records samples while it is switched on.
    /// </summary>
    public static void BeginSample(DPEntry entry, int thread = -1, long data = -1) { }
    public static void EndSample(DPEntry entry, int thread = -1) { }
}

public static partial class Maths
{
    // A rotation whose up axis is the surface normal at pos, turned by angle degrees about it.
    public static Quaternion SphericalRotation(Vector3 pos, float angle) =>
        Quaternion.FromToRotation(Vector3.up, pos) * Quaternion.AngleAxis(angle, Vector3.up);
}

internal static class Pool
{
    internal static void Grow<T>(ref T[] pool, int cursor) { if (cursor >= pool.Length) Array.Resize(ref pool, Math.Max(8, cursor * 2)); }
}
