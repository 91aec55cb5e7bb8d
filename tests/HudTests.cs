/*
 * Checks the in-level HUD: its panel position for each corner and offset, the text and speedometer
 * it draws, the paused label, and the no-refresh fast-forward banner. It also checks keybinds and
 * their rebinding from the TAS window, and that settings reach the config file. Ui parses the
 * recorded screen into items with kind, rect, text and colour. Tests then find items by colour or
 * text, and click buttons by position next to their row label.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace UltrakillTAS.Tests
{
    // The HUD, and keybinds and settings, driven by keys, the TAS window and the config file.
    public class HudTests
    {
        /// <summary>
        /// The HUD panel is found among the drawn items by this colour alone.
        /// </summary>
        const string Panel = "#0000008C"; // the HUD panel's dark background

        /// <summary>
        /// Writes the config before boot with the given lines under [5. Overlays]. A script, when
        /// given, is written as run.uktas for the Load button to pick up.
        /// </summary>
        static Boot InLevel(string config = "", string script = null) => new Boot("Level 0-1", root =>
        {
            File.WriteAllText(Path.Combine(root, "BepInEx", "config", "com.tas.ultrakill.cfg"), "[5. Overlays]\n" + config + "\n");
            if (script != null) File.WriteAllText(Path.Combine(root, "BepInEx", "config", "ULTRAKILL-TAS", "run.uktas"), script);
        });

        [Fact]
        public void TheHudShowsThePlayerTogglesWithF12AndMovesToTheChosenCorner()
        {
            using (Boot b = InLevel())
            {
                // Holding W walks the player forward, so the HUD reads a horizontal speed of
                // 16.00.
                b.Run(70, "key:W@40:30");
                Rect panel = Ui.Drawn(b).First(d => d.Color == Panel).Rect;
                // With no corner set, the panel sits at the top left, 10 px in from each edge.
                Assert.Equal(new Vector2(10, 10), panel.position);
                Assert.True(b.Shows("speed 16.00 u/s"));
                // The speedometer label is centred on x 960, the middle of a 1920-wide screen.
                Assert.Contains(Ui.Drawn(b), d => d.Kind == "label" && d.Text == "16" && d.Rect.center.x == 960f);

                b.Run(3, "key:F12@0");
                Assert.False(b.Shows("ULTRAKILL TAS  ["));
                Assert.True(b.Shows("TAS HUD off."));
                b.Run(3, "key:F12@0");
                Assert.True(b.Shows("ULTRAKILL TAS  [IDLE]"));

                b.Run(6, "key:Insert@0", "click:Overlays@3");
                Ui.Scroll(b, 8);
                b.Run(3, "click:Bottom right@0");
                panel = Ui.Drawn(b).First(d => d.Color == Panel).Rect;
                // Bottom right keeps the 10 px margins from the far edges: 1920 - 10 = 1910 and
                // 1080 - 10 = 1070.
                Assert.Equal(new Vector2(1910, 1070), panel.max);
                Assert.Contains("HUD corner = bottomright", File.ReadAllLines(b.ConfigFile));
            }
        }

        // The panel keeps the configured offsets from the edges of its corner; an unknown corner is the top left.
        [Theory]
        [InlineData("topright", true, false)]
        [InlineData("bottomleft", false, true)]
        [InlineData("BottomRight ", true, true)]
        [InlineData("middle", false, false)]
        public void TheHudPanelKeepsItsOffsetsFromTheConfiguredCorner(string corner, bool right, bool bottom)
        {
            // With offsets 30 and 20, a right-anchored panel ends at 1920 - 30 = 1890 and a
            // bottom-anchored one at 1080 - 20 = 1060. "BottomRight " still matches despite its
            // case and trailing space, and "middle" falls back to the top left.
            using (Boot b = InLevel("HUD corner = " + corner + "\nHUD offset X = 30\nHUD offset Y = 20"))
            {
                b.Run(3);
                Rect panel = Ui.Drawn(b).First(d => d.Color == Panel).Rect;
                Assert.Equal(right ? 1890f : 30f, right ? panel.xMax : panel.xMin);
                Assert.Equal(bottom ? 1060f : 20f, bottom ? panel.yMax : panel.yMin);
            }
        }

        [Theory]
        [InlineData("HUD: speed", "speed ")]
        [InlineData("HUD: position", "pos ")]
        [InlineData("HUD: input display", "now")]
        [InlineData("Speedometer enabled", "16")]
        public void ASettingTurnedOffRemovesItsPartOfTheHud(string key, string text)
        {
            // Each row turns off one setting. The status line and the velocity line must still
            // show, while no drawn text may start with that setting's text.
            using (Boot b = InLevel(key + " = false"))
            {
                b.Run(70, "key:W@40:30");
                Assert.True(b.Shows("ULTRAKILL TAS  [IDLE]"));
                Assert.True(b.Shows("vel 0.00  0.00  16.00"));
                Assert.DoesNotContain(Ui.Drawn(b), d => d.Text.StartsWith(text));
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void PausedLabelSitsAboveTheCrosshairWhileTheClockIsPaused(bool enabled)
        {
            using (Boot b = InLevel("Paused label enabled = " + (enabled ? "true" : "false"), "frames\n----------|------|----|-|0|0|60|\n"))
            {
                // The window loads run.uktas and closes, and F5 is pressed at frames 50 and 60,
                // after which the HUD status reads PAUSED. The separate label is drawn only when
                // enabled, centred at 960, 484.5, just above the screen centre at 540.
                b.Run(80, "key:Insert@1", "click:Load@4", "key:Insert@6", "key:F5@50", "key:F5@60");
                Assert.True(b.Shows("ULTRAKILL TAS  [PAUSED"));
                Assert.Equal(enabled, Ui.Drawn(b).Any(d => d.Text == "PAUSED" && d.Rect.center == new Vector2(960f, 484.5f)));
            }
        }

        [Fact]
        public void TheNoRefreshBannerReplacesTheHudUntilTheFffBreakpoint()
        {
            // The script plays 60 ticks, then FFF, then 20 more. While the first 60 ticks
            // fast-forward, the banner counts toward 60 in place of the HUD. Once the breakpoint
            // is reached, the banner is gone and the HUD is back.
            using (Boot b = InLevel("", "frames\n----------|------|----|-|0|0|60|\nFFF\n----------|------|----|-|0|0|20|\n"))
            {
                b.Run(75, "key:Insert@1", "click:Load@4", "key:Insert@6", "key:F5@60");
                Assert.True(b.Shows("NOREFRESH FAST-FORWARD  tick "));
                Assert.True(b.Shows(" / 60"));
                Assert.False(b.Shows("ULTRAKILL TAS  ["));
                b.Run(70);
                Assert.False(b.Shows("NOREFRESH"));
                Assert.True(b.Shows("ULTRAKILL TAS  ["));
            }
        }

        [Fact]
        public void ARebindWorksAtOnceAndSettingsReachTheConfigFile()
        {
            using (Boot b = InLevel())
            {
                b.Run(6, "key:Insert@1", "click:Keybinds@3");
                Ui.ClickBeside(b, "Toggle HUD", "Rebind");
                Assert.True(b.Shows("[PRESS KEYBIND]"));
                b.Run(3, "key:K@0");
                Assert.Contains("Toggle HUD = K", File.ReadAllLines(b.ConfigFile));
                // K now toggles the HUD off, and F12 no longer toggles it back, so the HUD stays
                // off.
                b.Run(6, "key:K@0", "key:F12@3");
                Assert.False(b.Plugin.ShowHud.Value);
                Assert.True(b.Shows("TAS HUD off."));

                b.Run(6, "click:Overlays@0", "click:Speed (horizontal@3");
                Assert.Contains("HUD: speed = false", File.ReadAllLines(b.ConfigFile));
                // With the file deleted, Save config must write every setting from memory. That
                // includes the rebind, the speed toggle and Show HUD, so the new file holds all
                // three.
                File.Delete(b.ConfigFile);
                Ui.Scroll(b, 30);
                b.Run(3, "click:Save config@0");
                string[] cfg = File.ReadAllLines(b.ConfigFile);
                Assert.Contains("Toggle HUD = K", cfg);
                Assert.Contains("HUD: speed = false", cfg);
                Assert.Contains("Show HUD = false", cfg);
            }
        }

        // What the pressed key becomes: the key with the modifiers held; Escape cancels and keeps the old key.
        [Theory]
        [InlineData("K", "K", "F12")]
        [InlineData("LeftCtrl+K", "LeftControl + K", "K")]
        [InlineData("Escape", "F12", "K")]
        public void TheKeyPressedAfterRebindBecomesTheBinding(string pressed, string stored, string ignored)
        {
            // For each row, the pressed key (with modifiers) becomes the stored binding. The
            // ignored key must not toggle the HUD, and pressing the stored binding must toggle it.
            // For Escape the rebind is cancelled, so F12 stays bound and K does nothing.
            using (Boot b = InLevel())
            {
                b.Run(6, "key:Insert@1", "click:Keybinds@3");
                Ui.ClickBeside(b, "Toggle HUD", "Rebind");
                b.Run(3, "key:" + pressed + "@0");
                Assert.Contains("Toggle HUD = " + stored, File.ReadAllLines(b.ConfigFile));
                b.Run(3, "key:" + ignored + "@0");
                Assert.True(b.Plugin.ShowHud.Value);
                // The stored form "LeftControl + K" is turned back into the "LeftCtrl+K" event
                // syntax so that the same chord can be pressed.
                b.Run(3, "key:" + stored.Replace("LeftControl + ", "LeftCtrl+") + "@0");
                Assert.False(b.Plugin.ShowHud.Value);
            }
        }

        [Fact]
        public void RightClickUnbindsAndResetBringsTheDefaultBack()
        {
            using (Boot b = InLevel())
            {
                b.Run(6, "key:Insert@1", "click:Keybinds@3");
                Rect rebind = Ui.Beside(b, "Toggle HUD", "Rebind");
                // The mouse is moved onto the Rebind button first, because the right button is
                // sent as a raw down and up at the current pointer.
                b.Run(1, "move:" + rebind.center.x + "," + rebind.center.y + "@0");
                EngineInput.MouseButton(1, true);
                EngineInput.MouseButton(1, false);
                b.Run(3, "key:F12@1");
                Assert.True(b.Plugin.ShowHud.Value);
                Assert.Contains("Toggle HUD = None", File.ReadAllLines(b.ConfigFile));
                // The binding's text label sits 1 px above the Reset button's y and to the right
                // of x 200, which sets it apart from the row's name label.
                Assert.Equal("Unbound", Ui.Drawn(b).First(d => d.Kind == "label" && d.Rect.y == Ui.Beside(b, "Toggle HUD", "Reset").y - 1 && d.Rect.x > 200).Text);

                Ui.ClickBeside(b, "Toggle HUD", "Reset");
                b.Run(3, "key:F12@0");
                Assert.False(b.Plugin.ShowHud.Value);
            }
        }
    }

    // The recorded screen read back: each drawn item's kind, rect, text and colour.
    static class Ui
    {
        /// <summary>
        /// One drawn element, as parsed from a screen line.
        /// </summary>
        public struct Item { public string Kind, Text, Color; public Rect Rect; }

        /// <summary>
        /// Matches lines shaped like "label [x,y,w,h] text #RRGGBBAA". x and y may be negative,
        /// while width and height may not. The text is optional, so an item without text gets an
        /// empty Text. Lines of any other shape are dropped by Drawn.
        /// </summary>
        static readonly Regex Line = new Regex(@"^(\w+) \[(-?\d+),(-?\d+),(\d+),(\d+)\] (?:(.*) )?(#[0-9A-F]{8})$");

        public static List<Item> Drawn(Boot b) => b.Screen().Select(l => Line.Match(l)).Where(m => m.Success).Select(m => new Item
        {
            Kind = m.Groups[1].Value, Text = m.Groups[6].Value, Color = m.Groups[7].Value,
            Rect = new Rect(float.Parse(m.Groups[2].Value), float.Parse(m.Groups[3].Value), float.Parse(m.Groups[4].Value), float.Parse(m.Groups[5].Value)),
        }).ToList();

        // The button on the same row as a label (a keybind row's Rebind or Reset).
        public static Rect Beside(Boot b, string label, string button)
        {
            // The row's y comes from the first label with that text. The button must sit within 4
            // px of it vertically, so a same-named button on another row is not picked.
            List<Item> all = Drawn(b);
            float y = all.First(d => d.Kind == "label" && d.Text == label).Rect.y;
            return all.First(d => d.Kind == "button" && d.Text == button && Mathf.Abs(d.Rect.y - y) < 4f).Rect;
        }

        public static void ClickBeside(Boot b, string label, string button)
        {
            // Clicks the centre of the button and runs two frames, so the click is handled before
            // the caller checks anything.
            EngineInput.Click(Beside(b, label, button).center);
            b.Run(2);
        }

        // Wheel notches down (negative: up) over the middle of the TAS window's page.
        public static void Scroll(Boot b, int notches)
        {
            // The pointer goes over the page first so that the wheel reaches it. The sign is
            // flipped because EngineInput.Scroll takes negative values for downward scrolling.
            b.Run(1, "move:480,400@0");
            EngineInput.Scroll(-notches);
            b.Run(2);
        }
    }
}
