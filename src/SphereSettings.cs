/*
 * Adds a settings tab to the game's option window each time the window's open method finishes. It
 * clones the last tab button and the "content-5" panel, strips the cloned panel down to its revert
 * button, and fills it with rows bound to config entries: on/off toggles, step counters, a cycling
 * resolution button and decimal inputs. Each row adds a closure to the Page component's Refresh
 * delegate, and every click writes its entry and then calls Refresh so all rows re-read their
 * values. The new tab is appended to the window's four parallel tab arrays, so the window's own
 * tab-click method can select it.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace SphereOpt
{
    [HarmonyPatch]
    internal static class SphereSettings
    {
        /// <summary>
        /// Added to the option window once the tab is built, so its presence marks the window as
        /// already patched. It also holds the shared Refresh delegate and the button image that new
        /// controls copy.
        /// </summary>
        private sealed class Page : MonoBehaviour
        {
            /// <summary>
            /// A multicast delegate with one closure per displayed value; each closure re-reads its
            /// entry and rewrites its text.
            /// </summary>
            public Action Refresh;
            public Image ButtonSkin;
        }

        /// <summary>
        /// Priority.Last runs this postfix after other postfixes on the same method, so any tabs
        /// they append are already counted.
        /// </summary>
        [HarmonyPostfix, HarmonyPriority(Priority.Last), HarmonyPatch(typeof(UIOptionWindow), "_OnOpen")]
        static void Open(UIOptionWindow __instance)
        {
            // The current tab count becomes the new tab's index. The guard skips the patch if it
            // already ran or if the four arrays differ in length, because the new entries must
            // share one index in all of them.
            int tab = __instance.tabButtons.Length;
            if (__instance.GetComponent<Page>() || tab == 0 || __instance.tabTexts.Length != tab || __instance.tabTweeners.Length != tab || __instance.revertButtons.Length != tab)
                return;

            // With 5 existing tabs, tab is 5, the template is button 4, and the new button gets
            // data 5.
            RectTransform tabButton = __instance.tabButtons[tab - 1].transform as RectTransform;
            RectTransform source = __instance.transform.Find("details/content-5") as RectTransform;
            var selectTab = AccessTools.Method(typeof(UIOptionWindow), "OnTabButtonClick");
            // Stop before creating any objects if the template panel lacks a revert button or
            // Tweener, or if the tab-click method can't be found by name.
            if (source == null || source.Find("revert-button")?.GetComponent<UIButton>() == null || source.GetComponent<NGPT.Tweener>() == null || selectTab == null)
                return;

            RectTransform tabRect = UnityEngine.Object.Instantiate<RectTransform>(tabButton, tabButton.parent, false);
            tabRect.name = "tab-button-better-sphere";
            // The clone is shifted 160 px right of the last tab.
            tabRect.anchoredPosition += new Vector2(160, 0);
            // Localizer components copied from the template are removed, leaving the literal title
            // set below as the tab text.
            foreach (Localizer l in tabRect.GetComponentsInChildren<Localizer>(true))
                UnityEngine.Object.Destroy(l);

            Text tabText = tabRect.GetComponentInChildren<Text>(true);
            tabText.text = "Better Sphere";
            UIButton tabButtonClick = tabRect.GetComponent<UIButton>();
            tabButtonClick.data = tab;
            // An empty event replaces the cloned one, so the button starts with no runtime
            // handlers; its only handler is added after the arrays are extended.
            tabButtonClick.button.onClick = new Button.ButtonClickedEvent();

            RectTransform content = UnityEngine.Object.Instantiate<RectTransform>(source, source.parent, false);
            content.name = "content-better-sphere";
            content.gameObject.SetActive(false);
            UIButton revert = content.Find("revert-button").GetComponent<UIButton>();
            // Each child is deactivated immediately because Destroy only takes effect later in the
            // frame. Every child except the revert button is then destroyed.
            foreach (Transform child in content)
            {
                child.gameObject.SetActive(false);
                if (child != revert.transform)
                    UnityEngine.Object.Destroy(child.gameObject);
            }

            Page page = __instance.gameObject.AddComponent<Page>();
            // May be null if the apply button's graphic isn't an Image; Control then uses a flat
            // colour instead.
            page.ButtonSkin = __instance.applyButton.button.targetGraphic as Image;
            Font font = tabText.font;
            // A column value of 0 anchors a group to the panel's left edge and .5 to its middle.
            // Rows inside a group step down by 37 px.
            Group(content, page, font, "Launch visuals", 0, out RectTransform launch);
            Group(content, page, font, "Sphere rendering and sail memory", .5f, out RectTransform rendering, -28);
            Toggle(page, launch, font, "Hide solar sails in normal play", () => SphereOpt.HideSwarm.Value, v => SphereOpt.HideSwarm.Value = v, 0);
            Toggle(page, launch, font, "Hide construction rockets in normal play", () => SphereOpt.HideRockets.Value, v => SphereOpt.HideRockets.Value = v, -37);
            Toggle(page, launch, font, "Vanilla launcher animations", () => SphereOpt.VanillaLauncherAnimations.Value, v => SphereOpt.VanillaLauncherAnimations.Value = v, -74);
            // The step sizes are 64, 512 and 16; Limit clamps every value to 0..262144.
            Limit(page, launch, font, "Visible rockets per star", SphereOpt.RocketLimit, -111, 64);
            Limit(page, launch, font, "Visible orbital sail slots per star", SphereOpt.SailLimit, -148, 512);
            Limit(page, launch, font, "Visible sail trail slots per star", SphereOpt.SailTrailLimit, -185, 16);
            Toggle(page, rendering, font, "Cull off-screen sphere geometry", () => SphereOpt.CullOffscreenShells.Value, v => SphereOpt.CullOffscreenShells.Value = v, 0);
            Toggle(page, rendering, font, "Simplify distant shell geometry", () => SphereOpt.SimplifyDistantShells.Value, v => SphereOpt.SimplifyDistantShells.Value = v, -37);
            Toggle(page, rendering, font, "Automatically optimize sail memory", () => SphereOpt.AutoOptimizeSolarSails.Value, v => SphereOpt.AutoOptimizeSolarSails.Value = v, -74);
            Toggle(page, rendering, font, "Skip unbuilt shell cells", () => SphereOpt.SkipUnbuiltShellCells.Value, v => SphereOpt.SkipUnbuiltShellCells.Value = v, -111);
            Toggle(page, rendering, font, "Optimize node uploads", () => SphereOpt.OptimizeNodeUploads.Value, v => SphereOpt.OptimizeNodeUploads.Value = v, -148);
            Toggle(page, rendering, font, "Optimize simulation node uploads", () => SphereOpt.OptimizeNodeTickUploads.Value, v => SphereOpt.OptimizeNodeTickUploads.Value = v, -185);
            Toggle(page, rendering, font, "Optimize completed shell shader", () => SphereOpt.OptimizeCompletedShells.Value, v => SphereOpt.OptimizeCompletedShells.Value = v, -222);
            Toggle(page, rendering, font, "Discard sails from dismantled sphere parts", () => SphereOpt.DiscardDismantledSails.Value, v => SphereOpt.DiscardDismantledSails.Value = v, -259);

            Group(content, page, font, "Starmap rendering", 0, out RectTransform map, -315);
            Toggle(page, map, font, "Real planets", () => SphereOpt.MapRealPlanets.Value, v => SphereOpt.MapRealPlanets.Value = v, 0);
            // This row is built by hand with the same geometry as Toggle, because it cycles
            // through integers instead of flipping a bool.
            Text resolutionLabel = Label(map, "Planet resolution limit", font, 16, -68, -37, 344, 30); resolutionLabel.alignment = TextAnchor.MiddleLeft;
            Text resolution; Button resolutionButton = Control(map, page, "", font, out resolution); Place((RectTransform)resolutionButton.transform, 172, -37, 130, 30);
            page.Refresh += () => resolution.text = SphereOpt.MapPlanetResolution.Value.ToString();
            // Each click moves to the next entry in MapResolutions, wrapping from the last entry
            // to the first. If the stored value isn't in the list, IndexOf returns -1 and (-1+1) %
            // n selects the first step.
            resolutionButton.onClick.AddListener(() => { int[] steps = SphereOpt.MapResolutions; int i = Array.IndexOf(steps, SphereOpt.MapPlanetResolution.Value); SphereOpt.MapPlanetResolution.Value = steps[(i + 1) % steps.Length]; page.Refresh(); });
            Toggle(page, map, font, "Real stars", () => SphereOpt.MapRealStars.Value, v => SphereOpt.MapRealStars.Value = v, -74);
            Toggle(page, map, font, "Starfield", () => SphereOpt.MapStarfield.Value, v => SphereOpt.MapStarfield.Value = v, -111);
            Toggle(page, map, font, "Planet atmosphere", () => SphereOpt.MapPlanetAtmosphere.Value, v => SphereOpt.MapPlanetAtmosphere.Value = v, -148);
            Text ownerText = Label(map, "", font, 14, 0, -187, 480, 32); ownerText.alignment = TextAnchor.MiddleLeft;
            // The plugin table is checked on every Refresh, not once at build time.
            page.Refresh += () => ownerText.text = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(StarmapVisuals.OtherRenderer) ? "CelestialMapRevamp is currently drawing the Starmap." : "Better Sphere is handling Starmap rendering.";
            Group(content, page, font, "Sphere power", .5f, out RectTransform power, -380);
            // With SpherePower inactive, a single message row replaces the three inputs. The text
            // depends on whether the other multiplier plugin was detected.
            if (SpherePower.Active)
            {
                PowerMultiplier(page, power, font, "Node power", SpherePower.NodeMultiplier, 0);
                PowerMultiplier(page, power, font, "Frame power", SpherePower.FrameMultiplier, -37);
                PowerMultiplier(page, power, font, "Shell cell power", SpherePower.ShellMultiplier, -74);
            }
            else
                Label(power, SpherePower.OtherMultiplierLoaded ? "Disable Sphere Multiplier and restart to use these controls." : "Sphere power controls could not start. See the BepInEx log.", font, 16, 0, 0, 500, 30).alignment = TextAnchor.MiddleLeft;

            // AddToArray returns new arrays, so all four fields are reassigned. Each new element
            // lands at index tab, keeping the arrays aligned.
            __instance.tabButtons = __instance.tabButtons.AddToArray(tabButtonClick);
            __instance.tabTexts = __instance.tabTexts.AddToArray(tabText);
            __instance.tabTweeners = __instance.tabTweeners.AddToArray(content.GetComponent<NGPT.Tweener>());
            __instance.revertButtons = __instance.revertButtons.AddToArray(revert);
            // Labels are refreshed before the tab switch, so the panel shows current values when
            // it appears. The private tab-click method is then invoked by reflection with the new
            // index.
            tabButtonClick.button.onClick.AddListener(() => { page.Refresh(); selectTab.Invoke(__instance, new object[] { tab }); });
        }

        /// <summary>
        /// Builds a 500×42 header at the top of a column and returns it. The title button is
        /// disabled and ignores raycasts, so it serves only as a styled banner. The zero-size rows
        /// child sits 43 px below the header's centre and is the origin for each row's x and y.
        /// </summary>
        static RectTransform Group(RectTransform content, Page page, Font font, string title, float column, out RectTransform rows, float y = -28)
        {
            RectTransform g = new GameObject(title, typeof(RectTransform)).transform as RectTransform;
            g.SetParent(content, false);
            g.anchorMax = g.anchorMin = new Vector2(column, 1); g.pivot = new Vector2(0, 1);
            g.anchoredPosition = new Vector2(34, y);
            g.sizeDelta = new Vector2(500, 42);
            Text titleText; Button button = Control(g, page, title, font, out titleText);
            Place((RectTransform)button.transform, 0, 0, 500, 34);
            // offsetMin pads the title 10 px from the banner's left edge.
            titleText.alignment = TextAnchor.MiddleLeft; titleText.rectTransform.offsetMin = new Vector2(10, 0);
            button.GetComponent<Image>().color = new Color(.32f, .53f, .6f, .24f);
            button.enabled = false; button.GetComponent<Image>().raycastTarget = false;
            rows = new GameObject("Options", typeof(RectTransform)).transform as RectTransform;
            rows.SetParent(g, false);
            Place(rows, 0, -43, 0, 0);
            return g;
        }

        /// <summary>
        /// Layout: the label spans x -240..104 (centre -68, width 344), and the value button spans
        /// 107..237. A click writes the negation of the current value and then refreshes every row.
        /// </summary>
        static void Toggle(Page page, RectTransform rows, Font font, string name, Func<bool> read, Action<bool> write, int y)
        {
            Text l = Label(rows, name, font, 16, -68, y, 344, 30); l.alignment = TextAnchor.MiddleLeft;
            Text value; Button b = Control(rows, page, "", font, out value); Place((RectTransform)b.transform, 172, y, 130, 30);
            page.Refresh += () => value.text = read() ? "On" : "Off";
            b.onClick.AddListener(() => { write(!read()); page.Refresh(); });
        }

        /// <summary>
        /// The value label sits between a minus button at x 106 and a plus button at 238. A value
        /// of 0 is shown as "Unlimited". N0 adds group separators in the current culture.
        /// </summary>
        static void Limit(Page page, RectTransform rows, Font font, string name, BepInEx.Configuration.ConfigEntry<int> entry, int y, int step)
        {
            Text l = Label(rows, name, font, 16, -68, y, 344, 30); l.alignment = TextAnchor.MiddleLeft;
            Text value = Label(rows, "", font, 16, 172, y, 92, 30);
            page.Refresh += () => value.text = entry.Value == 0 ? "Unlimited" : entry.Value.ToString("N0");
            Button down = Control(rows, page, "−", font, out _), up = Control(rows, page, "+", font, out _);
            Place((RectTransform)down.transform, 106, y, 32, 30); Place((RectTransform)up.transform, 238, y, 32, 30);
            // Example: SailLimit at 256 with step 512 gives Max(0, -256) = 0, which then reads
            // "Unlimited".
            down.onClick.AddListener(() => { entry.Value = Math.Max(0, entry.Value - step); page.Refresh(); });
            up.onClick.AddListener(() => { entry.Value = Math.Min(262144, entry.Value + step); page.Refresh(); });
        }

        /// <summary>
        /// Creates an Image plus Button, skinned from page.ButtonSkin when it is set. It returns
        /// the button and, through label, the caption stretched across it.
        /// </summary>
        static Button Control(RectTransform parent, Page page, string title, Font font, out Text label)
        {
            GameObject o = new GameObject("Better Sphere " + title, typeof(RectTransform), typeof(Image), typeof(Button));
            RectTransform r = o.transform as RectTransform;
            r.SetParent(parent, false);
            Image graphic = o.GetComponent<Image>();
            if (page.ButtonSkin)
            {
                graphic.sprite = page.ButtonSkin.sprite;
                graphic.type = page.ButtonSkin.type;
                graphic.color = page.ButtonSkin.color;
            }
            else
                graphic.color = new Color(.35f, .55f, .65f, 1);
            Button button = o.GetComponent<Button>();
            button.targetGraphic = graphic;
            label = Label(r, title, font, 16, 0, 0, 0, 0);
            // Label placed the text at 0,0 with size 0. Stretching its anchors from 0 to 1 makes
            // it fill the button exactly.
            label.rectTransform.anchorMin = Vector2.zero; label.rectTransform.anchorMax = Vector2.one;
            return button;
        }

        /// <summary>
        /// Adds a labelled decimal input followed by a "×" sign. The input shows the entry in
        /// invariant culture, so the decimal point is always '.'.
        /// </summary>
        static void PowerMultiplier(Page page, RectTransform rows, Font font, string title, BepInEx.Configuration.ConfigEntry<float> entry, int y)
        {
            Text l = Label(rows, title, font, 16, -68, y, 344, 30); l.alignment = TextAnchor.MiddleLeft;
            GameObject o = new GameObject(title + " multiplier", typeof(RectTransform), typeof(Image), typeof(InputField));
            RectTransform r = o.transform as RectTransform;
            r.SetParent(rows, false);
            Place(r, 172, y, 106, 30);
            Image graphic = o.GetComponent<Image>();
            graphic.color = new Color(.14f, .26f, .31f, .95f);
            Text text = Label(r, "", font, 16, 4, 0, 98, 30);
            InputField input = o.GetComponent<InputField>();
            input.targetGraphic = graphic;
            input.textComponent = text;
            input.contentType = InputField.ContentType.DecimalNumber;
            input.characterLimit = 12;
            Label(rows, "×", font, 16, 280, y, 22, 30);
            page.Refresh += () => input.SetTextWithoutNotify(entry.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // Parsing allows only digits and a decimal point, with no sign. "1.5" stores 1.5,
            // while "-2" or "abc" fails and leaves the entry unchanged. In either case the field
            // is rewritten to the stored value without raising its change events.
            input.onEndEdit.AddListener(typed =>
            {
                if (float.TryParse(typed, System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out float value))
                    entry.Value = value;
                input.SetTextWithoutNotify(entry.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            });
        }

        /// <summary>
        /// Labels ignore raycasts, so clicks pass through to the buttons they overlap.
        /// </summary>
        static Text Label(RectTransform parent, string title, Font font, int size, int x, int y, int w, int h)
        {
            GameObject o = new GameObject("Label", typeof(RectTransform), typeof(Text));
            RectTransform r = o.transform as RectTransform; r.SetParent(parent, false); Place(r, x, y, w, h);
            Text t = o.GetComponent<Text>(); t.font = font; t.fontSize = size; t.text = title;
            t.alignment = TextAnchor.MiddleCenter; t.raycastTarget = false; return t;
        }

        /// <summary>
        /// Both anchors are set to the parent's centre. x and y are therefore offsets from that
        /// centre, and w and h are the absolute size in pixels.
        /// </summary>
        static void Place(RectTransform rect, int x, int y, int w, int h)
        {
            rect.anchorMin = rect.anchorMax = new Vector2(.5f, .5f);
            rect.anchoredPosition = new Vector2(x, y);
            rect.sizeDelta = new Vector2(w, h);
        }
    }
}
