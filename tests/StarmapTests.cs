/*
 * Tests the Starmap planet visuals. The map renders pictures of planets into textures in place of
 * the game's planet renderers, loads planets for this one at a time, releases them later, and
 * stops with a warning if something fails. Open rebuilds the game data and the UI root for every
 * test, and sets the shared home and far stars. Focus sets the focused planet, runs three frames
 * and returns the last camera render as that planet's picture.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

namespace SphereOpt.Tests;

public class StarmapTests
{
    private static StarData home, far;

    /// <summary>
    /// A home system (the local planet with its factory, a rocky planet, a gas giant), a far system with two rocky
    /// planets, and the map open on the home system.
    /// </summary>
    private static UIStarmap Open()
    {
        PluginHost.Load();
        // The previous UI root is destroyed so that each test builds a fresh starmap.
        if (UIRoot.instance != null) UnityEngine.Object.Destroy(UIRoot.instance.gameObject);
        GameData data = GameMain.data = new GameData();
        home = GameMain.localStar = data.NewStar(EStarType.MainSeqStar, Vector3.zero);
        far = data.NewStar(EStarType.NeutronStar, new Vector3(400000, 0, 0));
        GameMain.localPlanet = home.NewPlanet(EPlanetType.Ocean, 200, 8000);
        home.NewPlanet(EPlanetType.Desert, 150, 14000);
        home.NewPlanet(EPlanetType.Gas, 600, 20000);
        far.NewPlanet(EPlanetType.Ice, 150, 8000);
        far.NewPlanet(EPlanetType.Desert, 150, 12000);
        // Only the local planet gets a factory, which makes it the live planet in these tests.
        data.GetOrCreateFactory(GameMain.localPlanet);
        GameMain.mainPlayer = new Player();
        UIStarmap map = new GameObject("UI Root").AddComponent<UIRoot>().uiGame.starmap;
        map._Open();
        return map;
    }

    private static void Run(int frames) { for (int i = 0; i < frames; i++) GameMain.RunFrame(); }

    private static RenderRecord Focus(UIStarmap map, int planet)
    {
        map.focusPlanet = map.planetUIs[planet];
        Run(3);
        return Camera.Renders.Last();
    }

    [Fact]
    public void MapPicturesRemoteLiveAndGasPlanetsTheStarAndTheStarfield()
    {
        UIStarmap map = Open();
        RenderRecord remote = Focus(map, 1);
        // The remote planet is loaded for the picture, and the game's own renderer for it is
        // turned off.
        Assert.True(map.planetUIs[1].planet.loaded);
        Assert.True(map.planetUIs[1].planetRenderer.forceRenderingOff);
        Assert.Equal(256, remote.TargetTexture.width);
        // Plants keep their own colour, each ore gets its vein type's tint (copper here), the far hemisphere is left out.
        Assert.Contains(remote.Draws, d => (Color32)d.Material.color is { r: 232, g: 132, b: 86 });
        Assert.InRange(remote.Draws.Sum(d => d.Count), 1, 17);
        // Every draw has its own colour, so no two draws share a tint.
        Assert.Equal(remote.Draws.Count, remote.Draws.Select(d => d.Material.color).Distinct().Count());

        RenderRecord live = Focus(map, 0);
        // The local planet is captured live, with its nephogram material and between 1 and 11
        // vegetation draws.
        Assert.True(SurfaceDetailCapture.Available);
        Assert.Contains(live.Draws, d => d.Material == GameMain.localPlanet.nephogramMaterial);
        Assert.InRange(live.Draws.Count(d => d.Material.shader.name.EndsWith("Vegetation")), 1, 11);

        RenderRecord gas = Focus(map, 2);
        // The gas giant is drawn once with its own renderer's material, at 1024 wide. A
        // MapPlanetResolution of 512 lowers that, and the value is set back to 2048 afterwards.
        Assert.Equal(map.planetUIs[2].planetRenderer.sharedMaterial, gas.Draws.Single().Material);
        Assert.Equal(1024, gas.TargetTexture.width);
        SphereOpt.MapPlanetResolution.Value = 512;
        try { Assert.Equal(512, Focus(map, 2).TargetTexture.width); }
        finally { SphereOpt.MapPlanetResolution.Value = 2048; }

        UIStarmapStarObject star = map.starUIs[0].starObject, neutron = map.starUIs[1].starObject;
        map.focusStar = map.starUIs[0];
        // The focused star's mass object is hidden and its spot multiplier dimmed to 0.4; focusing
        // the other star brings both back.
        Run(1);
        Assert.True(star.massObj.forceRenderingOff);
        Assert.Equal(0.4f, star.spotObj.sharedMaterial.GetFloat("_Multiplier"));
        map.focusStar = map.starUIs[1];
        Run(1);
        Assert.False(star.massObj.forceRenderingOff || neutron.massObj.forceRenderingOff);
        Assert.Equal(1f, star.spotObj.sharedMaterial.GetFloat("_Multiplier"));

        // The private backdrop reuses the mesh of the game's background stars.
        var starfield = (GameObject)typeof(StarmapVisuals).GetField("backdrop", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(SphereOpt.MapVisuals);
        Assert.Equal(GameMain.universeSimulator.backgroundStars.GetComponentInChildren<MeshFilter>().sharedMesh, starfield.GetComponentInChildren<MeshFilter>().sharedMesh);
    }

    [Fact]
    public void MapLoadsOnePlanetAtATimeAndNeverWhileWarpingOrWantedByTheGame()
    {
        UIStarmap map = Open();
        map.SetViewStar(far);
        PlanetData ice = far.planets[0], desert = far.planets[1];
        // While the player warps, and while the game itself wants the planet, the map must not
        // start a load.
        GameMain.mainPlayer.warping = true;
        map.focusPlanet = map.planetUIs[0];
        Run(2);
        GameMain.mainPlayer.warping = false;
        ice.wanted = true;
        Run(2);
        Assert.False(ice.loading || ice.loaded);
        ice.wanted = false;
        // The game's own loads come first, so the map's stays in flight while the focus moves on.
        home.planets[1].Load();
        home.planets[2].Load();
        Run(1);
        // The ice planet's load starts after the game's two loads.
        Assert.True(ice.loading);
        map.focusPlanet = map.planetUIs[1];
        Run(1);
        // Moving the focus starts no second load while the ice load is still in flight; the desert
        // load starts one frame later.
        Assert.False(desert.loading || desert.loaded);
        Run(1);
        Assert.True(desert.loading);
        Assert.False(ice.loaded);
    }

    [Fact]
    public void ReleaseUnloadsOnlyPlanetsTheGameDoesNotUseAndWaitsForALocalStar()
    {
        UIStarmap map = Open();
        PlanetData rocky = home.planets[1], ice = far.planets[0], desert = far.planets[1];
        Focus(map, 1);
        map.SetViewStar(far);
        Focus(map, 0);
        // A factory on the ice planet marks it as used by the game.
        GameMain.data.GetOrCreateFactory(ice);
        Focus(map, 1);
        GameMain.localStar = null;
        map._Close();
        Run(2);
        // With no local star, nothing is released yet.
        Assert.True(desert.loaded);
        GameMain.localStar = home;
        Run(1);
        Assert.False(desert.loaded);
        // Once a local star exists, the unused desert planet is unloaded. The ice planet with its
        // factory and the rocky planet of the home system stay loaded.
        Assert.True(ice.loaded && rocky.loaded);
    }

    [Theory]
    [InlineData("close")]
    [InlineData("switch")]
    [InlineData("RealPlanets")]
    [InlineData(StarmapVisuals.OtherRenderer)]
    public void ClearingRestoresTheGameSpheresAndUnloadsTheMapsPlanets(string how)
    {
        UIStarmap map = Open();
        map.SetViewStar(far);
        UIStarmapPlanet ui = map.planetUIs[0];
        Focus(map, 0);
        GameObject picture = ui.transform.Find("Better Sphere planet image").gameObject;
        Assert.True(picture.activeSelf && ui.planetRenderer.forceRenderingOff);
        // Four ways to clear: close the map, switch the viewed star, turn off MapRealPlanets, or
        // register the other renderer's plugin. Each must remove the picture within one frame and
        // give the planet back to the game.
        if (how == "close") map._Close();
        else if (how == "switch") map.SetViewStar(home);
        else if (how == "RealPlanets") SphereOpt.MapRealPlanets.Value = false;
        else Chainloader.PluginInfos[how] = new PluginInfo();
        try
        {
            Run(1);
            Assert.True(picture == null);
            Assert.False(ui.planetRenderer.forceRenderingOff || ui.planet.loaded);
        }
        finally { SphereOpt.MapRealPlanets.Value = true; Chainloader.PluginInfos.Remove(StarmapVisuals.OtherRenderer); }
    }

    [Fact]
    public void AFailureStopsTheMapVisualsWithAWarningAndTheMapKeepsWorking()
    {
        UIStarmap map = Open();
        map.SetViewStar(far);
        UIStarmapPlanet ui = map.planetUIs[0];
        Focus(map, 0);
        // Removing the planet's meshes makes the visuals fail, and Console output is captured so
        // the warning can be checked.
        ui.planet.meshes = null;
        StringWriter log = new();
        TextWriter console = Console.Out;
        Console.SetOut(log);
        try
        {
            Run(5);
            int renders = Camera.Renders.Count;
            Focus(map, 1);
            // After the failure, focusing another planet renders nothing new.
            Assert.Equal(renders, Camera.Renders.Count);
        }
        finally
        {
            Console.SetOut(console);
            // The private failed flag is cleared so that later tests run the visuals again.
            typeof(StarmapVisuals).GetField("failed", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(SphereOpt.MapVisuals, false);
        }
        Assert.Contains("Better Sphere Starmap visuals were stopped", log.ToString());
        Assert.False(ui.planetRenderer.forceRenderingOff || ui.planet.loaded);
        // The map itself still projects planets.
        Assert.True(map.planetUIs[1].projected);
    }
}
