using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.UI;

namespace Example;

/// <summary>The options window: opens it, clicks the Better Sphere tab and a few controls, types two multipliers.</summary>
internal static class Settings
{
    internal static void Show(World world)
    {
        world.Options._Open();
        World.Run(1);
        world.Options.transform.Find("tab-button-better-sphere").GetComponent<Button>().onClick.Invoke();
        Transform page = world.Options.transform.Find("details/content-better-sphere");
        Control(page, "Hide solar sails in normal play", 1).GetComponent<Button>().onClick.Invoke();
        Control(page, "Visible rockets per star", 2).GetComponent<Button>().onClick.Invoke();
        Control(page, "Planet resolution limit", 1).GetComponent<Button>().onClick.Invoke();
        InputField node = Control(page, "Node power", 1).GetComponent<InputField>();
        node.onEndEdit.Invoke("2.5");
        node.onEndEdit.Invoke("-1");
        World.Run(1);
        Console.WriteLine($"Options: tabs {string.Join(", ", world.Options.tabTexts.Select(t => t.text))}; page shown {page.gameObject.activeInHierarchy}");
        Console.WriteLine("  Page: " + string.Join(" | ", page.GetComponentsInChildren<Text>().Select(t => t.text).Where(t => t != "")));
        string config = Path.Combine(BepInEx.Paths.ConfigPath, Chainloader.PluginInfos.Keys.First(k => k.EndsWith("BetterSphere")) + ".cfg");
        Console.WriteLine("  Config: " + string.Join(", ", File.ReadAllLines(config).Where(l => l.Contains(" = "))));
        // Clicked back, so the next start begins from the same settings: the resolution wraps after six steps.
        Control(page, "Hide solar sails in normal play", 1).GetComponent<Button>().onClick.Invoke();
        Control(page, "Visible rockets per star", 3).GetComponent<Button>().onClick.Invoke();
        for (int i = 0; i < 5; i++) Control(page, "Planet resolution limit", 1).GetComponent<Button>().onClick.Invoke();
        node.onEndEdit.Invoke("1");
    }

    // The control on a row: the object that comes `offset` places after the row's label.
    internal static Transform Control(Transform page, string label, int offset)
    {
        Transform row = page.GetComponentsInChildren<Text>(true).First(t => t.text == label).transform;
        int index = 0;
        while (row.parent.GetChild(index) != row) index++;
        return row.parent.GetChild(index + offset);
    }
}
