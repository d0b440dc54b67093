using UnityEngine;

namespace Example;

/// <summary>
/// The small game world that the start plays in: a star with a sphere of two layers of nodes, frames and shells,
/// its swarm and rockets, a factory with an ejector and a silo, a rocky planet and a gas giant, the options window
/// and the Starmap.
/// </summary>
internal sealed class World
{
    internal readonly StarData Star;
    internal readonly PlanetData Home, Giant;
    internal readonly DysonSphere Sphere;
    internal readonly PlanetFactory Factory;
    internal readonly UIOptionWindow Options;

    internal World()
    {
        GameData data = GameMain.data = new GameData();
        Star = data.NewStar(EStarType.MainSeqStar, Vector3.zero);
        Home = Star.NewPlanet(EPlanetType.Ocean, 200, 8000);
        Giant = Star.NewPlanet(EPlanetType.Gas, 600, 20000);
        GameMain.localStar = Star;
        GameMain.localPlanet = Home;
        GameMain.mainPlayer = new Player { uPosition = Home.uPosition };
        Sphere = data.CreateDysonSphere(Star.index);
        for (int l = 0; l < 2; l++)
        {
            DysonSphereLayer layer = Sphere.AddLayer(4000 + 2000 * l, Quaternion.identity);
            int a = layer.NewDysonNode(Vector3.right), b = layer.NewDysonNode(Vector3.up), c = layer.NewDysonNode(Vector3.forward);
            layer.NewDysonFrame(a, b);
            layer.NewDysonFrame(b, c);
            layer.NewDysonShell(new[] { a, b, c });
            layer.nodePool[a].sp = 30;
            layer.framePool[1].spA = 10;
            layer.shellPool[1].cellPoint = 100;
        }
        Factory = data.GetOrCreateFactory(Home);
        Factory.AddEntityDataWithComponents(new EntityData { protoId = 2311 });
        Factory.AddEntityDataWithComponents(new EntityData { protoId = 2312 });
        Factory.factorySystem.ejectorPool[1].bulletCount = 100;
        Factory.factorySystem.siloPool[1].bulletCount = 100;
        Options = new GameObject("Option Window", typeof(RectTransform), typeof(UIOptionWindow)).GetComponent<UIOptionWindow>();
        new GameObject("UI Root").AddComponent<UIRoot>();
    }

    internal static void Run(int frames)
    {
        for (int i = 0; i < frames; i++) GameMain.RunFrame();
    }
}
