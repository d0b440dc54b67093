using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SphereOpt.Tests;

/// <summary>
/// Loads the plugin once per test run through the stand-in loader, as the host does, with its config in a new
/// folder and the console's log kept for the tests to read.
/// </summary>
internal static class PluginHost
{
    internal static readonly StringWriter Log = new();
    internal static readonly SphereOpt Plugin;

    static PluginHost()
    {
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "better-sphere-tests-" + Guid.NewGuid().ToString("N"));
        TextWriter console = Console.Out;
        Console.SetOut(Log);
        try { Plugin = (SphereOpt)Chainloader.LoadPlugins(typeof(FastNFurious), typeof(LossyCompressionPlugin), typeof(SphereOpt)).Find(p => p.Instance is SphereOpt).Instance; }
        finally { Console.SetOut(console); }
    }

    internal static void Load() { }
}

/// <summary>Test double of the FastNFurious plugin: only the config entries that the launcher animations read.</summary>
[BepInPlugin(LauncherAnimations.FastNFuriousGuid, "FastNFurious", "1.0.0")]
public class FastNFurious : BaseUnityPlugin
{
    private void Awake()
    {
        Config.Bind("3. Advanced", "multiplierEnabled", false, "");
        Config.Bind("1. Factory", "ejectorMultiplier", 1, "");
        Config.Bind("1. Factory", "siloMultiplier", 1, "");
    }
}
