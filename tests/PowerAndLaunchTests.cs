/*
 * Builds a small world fresh in each test, sets the plugin's config entries and runs frames
 * through GameMain.RunFrame. The power tests read the sphere's energy fields. The launch tests
 * read the draws and animation buffer that the Unity stubs record. Config entries are static and
 * shared between tests, so every test puts back the values it changes in a finally block.
 */
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace SphereOpt.Tests;

public class PowerAndLaunchTests
{
    /// <summary>
    /// xUnit creates a new instance for every test, so the plugin host is loaded before each one.
    /// </summary>
    public PowerAndLaunchTests() => PluginHost.Load();

    // One layer of two nodes and a frame; a factory with an ejector (entity 1) and a silo (entity 2).
    static (DysonSphere sphere, PlanetFactory factory) NewWorld(float lumino = 1)
    {
        // Resets the tick and replaces GameMain.data, so no objects from an earlier test remain.
        GameMain.gameTick = 0;
        GameData data = GameMain.data = new GameData();
        StarData star = data.NewStar(EStarType.MainSeqStar, Vector3.zero);
        star.dysonLumino = lumino;
        DysonSphere sphere = data.CreateDysonSphere(0);
        DysonSphereLayer layer = sphere.AddLayer(4000, Quaternion.identity);
        layer.NewDysonFrame(layer.NewDysonNode(Vector3.right), layer.NewDysonNode(Vector3.up));
        PlanetFactory factory = data.GetOrCreateFactory(star.NewPlanet(EPlanetType.Ocean, 200, 8000));
        factory.AddEntityDataWithComponents(new EntityData { protoId = 2311 });
        factory.AddEntityDataWithComponents(new EntityData { protoId = 2312 });
        factory.factorySystem.ejectorPool[1].bulletCount = factory.factorySystem.siloPool[1].bulletCount = 100;
        return (sphere, factory);
    }

    /// <summary>
    /// Clears the recorded draws first, so Drawn sees only the frames run by this call.
    /// </summary>
    static void Frames(int count) { Graphics.Draws.Clear(); for (int i = 0; i < count; i++) GameMain.RunFrame(); }

    /// <summary>
    /// Gives the largest instance count drawn with that material, or 0 when nothing used it, since
    /// DefaultIfEmpty supplies default int.
    /// </summary>
    static int Drawn(Material material) => Graphics.Draws.Where(d => d.Material == material).Select(d => d.Count).DefaultIfEmpty().Max();

    static (int, int, int) DrawnLaunches() =>
        (Drawn(Configs.builtin.dysonSailMat), Drawn(Configs.builtin.dysonBulletMat), Drawn(Configs.builtin.dysonRocketMat));

    /// <summary>
    /// Reads the animation compute buffer's in-memory array, which the stub types by the element
    /// type uploaded.
    /// </summary>
    static AnimData[] DrawnAnimations(PlanetFactory factory) => (AnimData[])factory.planet.factoryModel.animBuffer.Data;

    // Bind hands back the double's entry.
    static ConfigEntry<T> FastNFurious<T>(string section, string key) =>
        Chainloader.PluginInfos[LauncherAnimations.FastNFuriousGuid].Instance.Config.Bind(section, key, default(T));

    [Fact]
    public void InitScalesTheGamesRates()
    {
        try
        {
            SpherePower.NodeMultiplier.Value = 2;
            SpherePower.FrameMultiplier.Value = 3;
            SpherePower.ShellMultiplier.Value = 4;
            DysonSphere sphere = NewWorld().sphere;
            // These numbers imply base rates of 30000, 20000 and 500 at lumino 1: 30000 × 2 =
            // 60000 per node, 20000 × 3 = 60000 per frame and 500 × 4 = 2000 per shell.
            Assert.Equal((60000L, 60000L, 2000L), (sphere.energyGenPerNode, sphere.energyGenPerFrame, sphere.energyGenPerShell));
        }
        finally { SpherePower.NodeMultiplier.Value = SpherePower.FrameMultiplier.Value = SpherePower.ShellMultiplier.Value = 1; }
    }

    [Fact]
    public void MultipliersReapplyFromTheBaseAndNodePowerDoesNotOverflow()
    {
        try
        {
            DysonSphere sphere = NewWorld(2000).sphere;
            SpherePower.NodeMultiplier.Value = 5;
            SpherePower.NodeMultiplier.Value = 2;
            // Setting 5 and then 2 must give 2 times the base, not 10: 30000 × 2000 × 2 =
            // 120000000, so each change rescales from the unmultiplied rate.
            Assert.Equal(120000000L, sphere.energyGenPerNode);
            DysonNode node = sphere.layersIdBased[1].nodePool[1];
            node.sp = sphere.layersIdBased[1].framePool[1].spA = 30;
            sphere.BeforeGameTick(1);
            // 30 × 120000000 + 30 × 40000000 = 4800000000, which is above int.MaxValue, so the
            // tick total has to be kept without wrapping.
            Assert.Equal(30 * 120000000L + 30 * 40000000L, sphere.energyGenCurrentTick);
            Assert.NotEqual(sphere.energyGenCurrentTick, node.EnergyGenCurrentTick(120000000, 40000000));
            SpherePower.NodeMultiplier.Value = 1000;
            // 30000 × 2000 × 1000 = 60000000000 does not fit in an int, so the per-node rate is
            // clamped to int.MaxValue.
            Assert.Equal(int.MaxValue, sphere.energyGenPerNode);
        }
        finally { SpherePower.NodeMultiplier.Value = 1; }
    }

    [Fact]
    public void SpherePowerStaysUnpatchedBesideSphereMultiplier()
    {
        new Harmony("QuavaVex.BetterSphere.SpherePower").UnpatchSelf();
        // While a plugin is registered under IncompatiblePlugin, Install leaves the game
        // unpatched, so the multiplier of 2 is ignored and the base 30000 remains.
        Chainloader.PluginInfos[SpherePower.IncompatiblePlugin] = new PluginInfo();
        try
        {
            SpherePower.NodeMultiplier.Value = 2;
            SpherePower.Install(new ManualLogSource("Test"));
            Assert.Equal(30000L, NewWorld().sphere.energyGenPerNode);
        }
        finally
        {
            Chainloader.PluginInfos.Remove(SpherePower.IncompatiblePlugin);
            // Removing the entry and installing again restores the patches for later tests.
            SpherePower.Install(new ManualLogSource("Test"));
            SpherePower.NodeMultiplier.Value = 1;
        }
    }

    [Fact]
    public void HiddenSailsAndRocketsAreSkippedInTheUniverseOnly()
    {
        DysonSphere sphere = NewWorld().sphere;
        sphere.swarm.AddSolarSail(new DysonSail());
        sphere.swarm.AddBullet(new SailBullet());
        sphere.AddDysonRocket(new DysonRocket(), sphere.layersIdBased[1].nodePool[1]);
        try
        {
            SphereOpt.HideSwarm.Value = SphereOpt.HideRockets.Value = true;
            Frames(1);
            Assert.Equal((0, 0, 0), DrawnLaunches());
            sphere.swarm.DrawModel(ERenderPlace.Starmap, Vector3.zero);
            sphere.swarm.DrawPost(ERenderPlace.Dysonmap, Vector3.zero);
            sphere.rocketRenderer.Update(ERenderPlace.Starmap);
            sphere.rocketRenderer.Draw(ERenderPlace.Starmap);
            // Sail and bullet counts equal the cursors, which are one past the last slot, so one
            // of each gives 2; the rocket count is the single rocket.
            Assert.Equal((2, 2, 1), DrawnLaunches());
        }
        finally { SphereOpt.HideSwarm.Value = SphereOpt.HideRockets.Value = false; }
    }

    [Fact]
    public void LimitsCapWhatIsDrawnAndZeroIsUnlimited()
    {
        DysonSphere sphere = NewWorld().sphere;
        for (int i = 0; i < 10; i++) sphere.swarm.AddSolarSail(new DysonSail());
        for (int i = 0; i < 5; i++) sphere.swarm.AddBullet(new SailBullet());
        for (int i = 0; i < 3; i++) sphere.AddDysonRocket(new DysonRocket(), sphere.layersIdBased[1].nodePool[1]);
        try
        {
            SphereOpt.SailLimit.Value = 3;
            SphereOpt.SailTrailLimit.Value = 2;
            SphereOpt.RocketLimit.Value = 2;
            Frames(1);
            Assert.Equal((3, 3, 2), DrawnLaunches());
            // The limits change only what is drawn: the cursors still cover all 10 sails, 5
            // bullets and 3 rockets.
            Assert.Equal((11, 6, 4), (sphere.swarm.sailCursor, sphere.swarm.bulletCursor, sphere.rocketCursor));
            SphereOpt.SailLimit.Value = SphereOpt.SailTrailLimit.Value = SphereOpt.RocketLimit.Value = 0;
            Frames(1);
            Assert.Equal((11, 6, 3), DrawnLaunches());
        }
        finally
        {
            foreach (ConfigEntry<int> limit in new[] { SphereOpt.SailLimit, SphereOpt.SailTrailLimit, SphereOpt.RocketLimit }) limit.Value = limit.DefaultValue;
        }
    }

    [Fact]
    public void BoostedLaunchersAreDrawnAtVanillaCadenceFromACopy()
    {
        PlanetFactory factory = NewWorld().factory;
        FactorySystem system = factory.factorySystem;
        system.ejectorPool[1].boost = system.siloPool[1].boost = true;
        try
        {
            // Runs until the silo has fired, so the 40 frames below count from the launch.
            do Frames(1); while (!system.siloPool[1].fired);
            // The boosted silo cooled in 30 frames; the drawn one is 40 of 60 frames in.
            Frames(40);
            Assert.Equal(0, factory.entityAnimPool[2].time);
            Assert.Equal(40 / 60f - 1, DrawnAnimations(factory)[2].time, 4);
            Assert.NotEqual(factory.entityAnimPool[1].time, DrawnAnimations(factory)[1].time);
            AnimData[] game = (AnimData[])factory.entityAnimPool.Clone();
            factory.planet.factoryModel.DrawInstancedBatches();
            // Drawing the batches again leaves the game's animation pool unchanged.
            Assert.Equal(game, factory.entityAnimPool);
            SphereOpt.VanillaLauncherAnimations.Value = false;
            Frames(1);
            Assert.Equal(factory.entityAnimPool.Take(3), DrawnAnimations(factory).Take(3));
        }
        finally { SphereOpt.VanillaLauncherAnimations.Value = true; }
    }

    [Fact]
    public void FastNFuriousMultipliersQualifyAndTheCopyIsLeftAloneWhenNothingDoes()
    {
        PlanetFactory factory = NewWorld().factory;
        ConfigEntry<bool> enabled = FastNFurious<bool>("3. Advanced", "multiplierEnabled");
        ConfigEntry<int> ejector = FastNFurious<int>("1. Factory", "ejectorMultiplier");
        var copy = Traverse.Create(typeof(LauncherAnimations)).Field<AnimData[]>("renderAnimations");
        try
        {
            enabled.Value = true;
            ejector.Value = 2;
            Frames(5);
            // With the multiplier on and the ejector at 2, the ejector qualifies, so its drawn
            // time differs from the game's.
            Assert.NotEqual(factory.entityAnimPool[1].time, DrawnAnimations(factory)[1].time);
            AnimData[] kept = (AnimData[])copy.Value.Clone();
            enabled.Value = false;
            Frames(5);
            Assert.Equal(factory.entityAnimPool.Take(3), DrawnAnimations(factory).Take(3));
            // With the multiplier off nothing qualifies: the drawn data matches the game's, and
            // the renderAnimations copy keeps its earlier values.
            Assert.Equal(kept, copy.Value);
        }
        finally { enabled.Value = false; ejector.Value = 1; }
    }
}
