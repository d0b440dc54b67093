/*
 * Adds a desert planet to the home star and opens the starmap, focusing each planet in turn. For
 * each one, it finds the newest render whose target texture is named for that planet and reports
 * its size and the meshes drawn. It then focuses the star and closes the map, printing whether the
 * planet spheres and star surface are shown again and whether the new planet stayed loaded.
 */
using System;
using System.Linq;
using UnityEngine;

namespace Example;

/// <summary>The Starmap opened on the home system: each planet focused and pictured, the star, then the map closed.</summary>
internal static class Starmap
{
    internal static void Show(World world)
    {
        PlanetData rocky = world.Star.NewPlanet(EPlanetType.Desert, 150, 14000);
        UIStarmap map = UIRoot.instance.uiGame.starmap;
        map._Open();
        foreach (UIStarmapPlanet ui in map.planetUIs)
        {
            map.focusPlanet = ui;
            // The renders are searched only after ten frames have run with this planet focused.
            World.Run(10);
            // LastOrDefault takes the newest matching render and gives null when there is none,
            // which prints as not at all.
            RenderRecord picture = Camera.Renders.LastOrDefault(r => r.TargetTexture?.name == "Better Sphere planet " + ui.planet.id);
            Console.WriteLine($"Starmap: {ui.planet.displayName} ({ui.planet.type}{(ui.planet == GameMain.localPlanet ? ", local" : "")}) pictured "
                + (picture == null ? "not at all" : $"at {picture.TargetTexture.width}x{picture.TargetTexture.height}, {picture.Draws.Sum(d => d.Count)} meshes drawn, sphere hidden: {ui.planetRenderer.forceRenderingOff}"));
        }
        map.focusStar = map.starUIs[0];
        World.Run(2);
        UIStarmapStarObject star = map.starUIs[0].starObject;
        Console.WriteLine($"Starmap: star surface shown: {star.massObj.forceRenderingOff}, glow x{star.spotObj.sharedMaterial.GetFloat("_Multiplier")}");
        // Two frames run after closing before the spheres and star surface are checked.
        map._Close();
        World.Run(2);
        Console.WriteLine($"Starmap closed: planet spheres shown again: {map.planetUIs.All(ui => !ui.planetRenderer.forceRenderingOff)}, star shown again: {!star.massObj.forceRenderingOff}, "
            + $"{rocky.displayName} kept loaded for the game's local system: {rocky.loaded}");
    }
}
