// The start: it plays the host's part and no more. The stand-in BepInEx loads the plugin, a small game world is
// made, frames run, and what the game then holds is printed.
using System;
using BepInEx;
using BepInEx.Bootstrap;
using Example;

Console.WriteLine("Config folder: " + Paths.ConfigPath);
Chainloader.LoadPlugins(typeof(SphereOpt.SphereOpt));
World world = new World();
World.Run(120);
Console.WriteLine($"After {GameMain.gameTick} frames:");
// Each part of the game shown, one line a part:
PowerAndLaunch.Show(world);
Sphere.Show(world);
Dismantling.Show();
Starmap.Show(world);
Example.Settings.Show(world);
