/*
 * Tests the Better Sphere tab in the game's options window. Open builds a window, opens it twice,
 * runs a frame and clicks the tab. Row finds a control by the text of its label and its place
 * among the label's siblings. Each test saves the config values it changes and restores them in
 * finally, so the shared plugin config is left as it was found.
 */
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace SphereOpt.Tests;

public class SettingsTests
{
    /// <summary>
    /// The plugin is loaded once, before any test in this class runs.
    /// </summary>
    static SettingsTests() => PluginHost.Load();

    // Opens a new options window (twice) and clicks the Better Sphere tab; returns the window and its page.
    static (UIOptionWindow, Transform) Open()
    {
        var window = new GameObject("Option Window", typeof(RectTransform), typeof(UIOptionWindow)).GetComponent<UIOptionWindow>();
        window._Open();
        // The window is opened a second time so that the single-tab assertion also covers repeated
        // opens.
        window._Open();
        Host.RunFrame();
        window.transform.Find("tab-button-better-sphere").GetComponent<Button>().onClick.Invoke();
        return (window, window.transform.Find("details/content-better-sphere"));
    }

    // The object `offset` places after the row's label, which is where the page puts the row's controls.
    static T Row<T>(Transform page, string label, int offset = 1)
    {
        // Inactive children are searched too, and the first Text whose text equals the label is
        // taken. The loop then finds the label's sibling index; with offset 2, the control two
        // places after the label is used.
        Transform row = page.GetComponentsInChildren<Text>(true).First(t => t.text == label).transform;
        int index = 0;
        while (row.parent.GetChild(index) != row) index++;
        return row.parent.GetChild(index + offset).GetComponentInChildren<T>(true);
    }

    [Fact]
    public void TheTabIsAddedOnceAndItsControlsReachTheConfigAndTheFeatures()
    {
        bool hide = SphereOpt.HideSwarm.Value;
        float node = SpherePower.NodeMultiplier.Value;
        GameData saved = GameMain.data;
        try
        {
            SpherePower.NodeMultiplier.Value = 1;
            GameData data = GameMain.data = new GameData();
            DysonSphere sphere = data.CreateDysonSphere(data.NewStar(EStarType.MainSeqStar, Vector3.zero).index);
            // The rate is read with the multiplier at 1, so after entering 2.5 it should be rate *
            // 2.5 cut to a long, e.g. 1000 becomes 2500.
            long rate = sphere.energyGenPerNode;
            (UIOptionWindow window, Transform page) = Open();
            // The tab is the seventh button, at index 6, and clicking it makes it the selected
            // tab.
            Assert.Equal(7, window.tabButtons.Length);
            Assert.Equal(6, window.tabIndex);
            Assert.True(page.gameObject.activeInHierarchy);
            Assert.Single(window.transform.Cast<Transform>(), t => t.name == "tab-button-better-sphere");
            Assert.Equal("Better Sphere", window.tabTexts[6].text);

            Text toggle = Row<Text>(page, "Hide solar sails in normal play");
            Assert.Equal(hide ? "On" : "Off", toggle.text);
            Row<Button>(page, "Hide solar sails in normal play").onClick.Invoke();
            Assert.Equal(!hide, SphereOpt.HideSwarm.Value);
            Assert.Equal(hide ? "Off" : "On", toggle.text);

            Row<InputField>(page, "Node power").onEndEdit.Invoke("2.5");
            Assert.Equal(2.5f, SpherePower.NodeMultiplier.Value);
            Assert.Equal((long)(rate * 2.5), sphere.energyGenPerNode);
            // The change must also be written to the plugin's config file.
            string config = File.ReadAllText(Path.Combine(Paths.ConfigPath, "QuavaVex.BetterSphere.cfg"));
            Assert.Contains("NodeMultiplier = 2.5", config);
            Assert.Contains("HideSolarSails = " + !hide, config);

            Text owner = page.GetComponentsInChildren<Text>(true).First(t => t.text.Contains("Starmap rendering."));
            // Once a plugin is registered under OtherRenderer, clicking the tab again refreshes
            // the Starmap line so it names that renderer.
            Chainloader.PluginInfos[StarmapVisuals.OtherRenderer] = new PluginInfo();
            window.tabButtons[6].button.onClick.Invoke();
            Assert.Equal("CelestialMapRevamp is currently drawing the Starmap.", owner.text);
        }
        finally
        {
            Chainloader.PluginInfos.Remove(StarmapVisuals.OtherRenderer);
            SphereOpt.HideSwarm.Value = hide;
            SpherePower.NodeMultiplier.Value = node;
            GameMain.data = saved;
        }
    }

    [Fact]
    public void LimitsStopAtZeroAndTheCapAndTheResolutionWraps()
    {
        int rockets = SphereOpt.RocketLimit.Value, resolution = SphereOpt.MapPlanetResolution.Value;
        try
        {
            (_, Transform page) = Open();
            Text value = Row<Text>(page, "Visible rockets per star");
            SphereOpt.RocketLimit.Value = 30;
            // From 30, one press of the minus button (offset 2) lands on the floor of 0, which is
            // shown as "Unlimited".
            Row<Button>(page, "Visible rockets per star", 2).onClick.Invoke();
            Assert.Equal(0, SphereOpt.RocketLimit.Value);
            Assert.Equal("Unlimited", value.text);
            SphereOpt.RocketLimit.Value = 262100;
            // From 262100, the plus button (offset 3) stops at the cap of 262144, which is shown
            // with group separators.
            Row<Button>(page, "Visible rockets per star", 3).onClick.Invoke();
            Assert.Equal(262144, SphereOpt.RocketLimit.Value);
            Assert.Equal(262144.ToString("N0"), value.text);

            Button cycle = Row<Button>(page, "Planet resolution limit");
            SphereOpt.MapPlanetResolution.Value = 8192;
            // The resolution cycles, so from 8192 the next value wraps to 256.
            cycle.onClick.Invoke();
            Assert.Equal(256, SphereOpt.MapPlanetResolution.Value);
            Assert.Equal("256", Row<Text>(page, "Planet resolution limit").text);
        }
        finally
        {
            SphereOpt.RocketLimit.Value = rockets;
            SphereOpt.MapPlanetResolution.Value = resolution;
        }
    }

    [Fact]
    public void BadMultiplierInputIsRefusedAndTheStoredValueShown()
    {
        (_, Transform page) = Open();
        InputField input = Row<InputField>(page, "Frame power");
        float stored = SpherePower.FrameMultiplier.Value;
        // A negative number, exponent form, whitespace and empty text are all refused. The stored
        // value stays, and the field shows it again in invariant-culture form.
        foreach (string typed in new[] { "-1", "1e3", " ", "" })
        {
            // The text is placed without firing events, and then end-of-edit is invoked directly,
            // as if the user had finished typing.
            input.SetTextWithoutNotify(typed);
            input.onEndEdit.Invoke(typed);
            Assert.Equal(stored, SpherePower.FrameMultiplier.Value);
            Assert.Equal(stored.ToString(System.Globalization.CultureInfo.InvariantCulture), input.textComponent.text);
        }
    }
}
