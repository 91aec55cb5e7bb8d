/*
 * Plays small autoloaded scripts in a fresh boot and checks what each script command, autofunction
 * and menu token does to the game. Each test builds a script in the text format, hands it to Boot
 * through PlayTests.Autoload and presses F5, either directly or through PlayReading. It then
 * asserts on game singletons, plugin messages, the log or the text screen. PlayReading keys its
 * samples by the engine's current tick, so assertions read the state after a given number of ticks
 * rather than after a number of frames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace UltrakillTAS.Tests
{
    // Script commands, autofuncs and menu keys.
    public class CommandTests
    {
        /// <summary>Presses F5 and reads the game after each tick: result[n] is read after n ticks ran.</summary>
        static Dictionary<int, T> PlayReading<T>(Boot b, Func<T> read)
        {
            // If CurrentTick does not advance during a frame, the entry for that tick is
            // overwritten, so each key holds the last reading taken at that tick.
            var after = new Dictionary<int, T>();
            // Two frames, with F5 pressed on the first, start playback before sampling begins; the
            // 200-frame cap ends the loop even if the run never finishes.
            b.Run(2, "key:F5@0");
            for (int i = 0; i < 200 && !Plugin.Instance.Engine.Finished; i++)
            {
                b.Run(1);
                // The frame that ends the run runs no tick.
                if (!Plugin.Instance.Engine.Finished) after[Plugin.Instance.Engine.CurrentTick] = read();
            }
            return after;
        }

        [Fact]
        public void EachCommandAndStatementActsOnTheGame()
        {
            // In a frame line the seventh field is the tick count and the text after it holds the
            // commands; once: runs them on the line's first tick only, which is why hello echoes
            // once and tick echoes on ticks 0 and 1.
            string script = "version 1\nhost_frametime 0.04\nstart_type load_level Level 0-1\nweapons rev0 rev1 sho0 sho1\nframes\n" +
                "----------|------|------|-|0|0|2|once:echo hello;echo tick\n" +
                "target_yaw 45\n" +
                "----------|------|------|-|-|-|1|once:slot 2;variation 2\n" +
                "change yaw to 135 over 0.2 s\n" +
                "----------|------|------|-|-|-|6|\n" +
                "look_at stray\n" +
                "----------|------|------|-|-|-|2|\n" +
                "look_at off\n" +
                "j---------|------|------|-|0|-|3|\n";
            using (Boot b = new Boot(prepare: PlayTests.Autoload(script)))
            {
                var after = PlayReading(b, () => (yaw: CameraController.Instance.rotationY, slot: GunControl.Instance.currentSlotIndex,
                    variation: GunControl.Instance.currentVariationIndex));
                string[] echoes = b.Plugin.Messages.Select(m => m.Text).Where(t => t.StartsWith("[")).ToArray();
                Assert.Equal(new[] { "[0] hello", "[0] tick", "[1] tick" }, echoes);
                Assert.Equal(45f, after[3].yaw, 3);
                // The command's variation 2 is read back as currentVariationIndex 1.
                Assert.Equal((2, 1), (after[4].slot, after[4].variation));
                // change yaw spreads 90 degrees over 0.2 s, which is five ticks of 0.04 s, so 18
                // degrees a tick: one tick in, the yaw is 45 + 18 = 63.
                Assert.Equal(63f, after[5].yaw, 3);
                Assert.Equal(135f, after[9].yaw, 3);
                Vector3 stray = UnityEngine.Object.FindObjectsOfType<EnemyIdentifier>().Single(e => e.enemyType == EnemyType.Stray).transform.position;
                // Yaw 0 faces +z, so aiming at the Stray gives atan2(x, z) in degrees; two decimal
                // places allow for float rounding.
                Assert.Equal(Mathf.Atan2(stray.x, stray.z) * Mathf.Rad2Deg, after[12].yaw, 2);
                // After look_at off, the last line's yaw field of 0 sets the angle again.
                Assert.Equal(0f, after[15].yaw);
                // Autojump pressed Jump on the ground.
                Assert.True(PlayTests.Player.jumping);
            }
        }

        [Theory]
        [InlineData("Main Menu", "1|bogus 1;echo after", "Script command error at tick 0 (line 4): unknown command 'bogus'")]
        [InlineData("Main Menu", "1|slot 9;echo after", "Script command error at tick 0 (line 4): weapon needs a slot 1-6")]
        [InlineData("Main Menu", "1|slot 2;echo after", "Script command error at tick 0 (line 4): GunControl is not available")]
        [InlineData("Main Menu", "1|variation x;echo after", "Script command error at tick 0 (line 4): variation needs a number")]
        [InlineData("Level 0-1", "3|echo after\nlook_at v2", "look_at: no live entity named 'v2' (tick 0); the angle is held.")]
        public void AFailingCommandIsReportedOnceAndTheRestStillRuns(string scene, string line, string error)
        {
            // Each theory line reads "count|commands", optionally followed by a statement that
            // goes before the frame line.
            string[] parts = line.Split('\n');
            // Without a statement the frame line is the script's fourth line, after version,
            // host_frametime and frames, which is the line the errors name.
            string frames = (parts.Length > 1 ? parts[1] + "\n" : "") + "----------|------|------|-|-|-|" + parts[0] + "\n";
            using (Boot b = new Boot(scene, PlayTests.Autoload("version 1\nhost_frametime 0.04\nframes\n" + frames)))
            {
                b.Run(60, "key:F5@2");
                // Single checks that the error is reported once, not once per tick; the echo at
                // tick 0 shows that the later commands on the line still ran.
                Assert.Single(b.Plugin.Messages, m => m.Text == error);
                Assert.Contains(b.Plugin.Messages, m => m.Text == "[0] after");
            }
        }

        // Autodash presses Dash whenever 100 stamina is there and no dash runs: three dashes
        // from a full bar, then none while it recharges.
        [Fact]
        public void AutodashDashesWhileStaminaLasts()
        {
            // The d in the first field turns on autodash and the f in the second walks forward,
            // for 30 ticks.
            string script = "version 1\nhost_frametime 0.04\nstart_type load_level Level 0-1\nframes\n--d-------|f-----|------|-|0|0|30|\n";
            using (Boot b = new Boot(prepare: PlayTests.Autoload(script)))
            {
                var after = PlayReading(b, () => PlayTests.Player.boost);
                // Counts the ticks on which boost turns on after being off, that is, each dash
                // start.
                Assert.Equal(3, Enumerable.Range(1, 30).Count(n => after[n] && !after[n - 1]));
                Assert.True(PlayTests.Player.boostCharge < 100f);
            }
        }

        // variation 2 equips the slot's second weapon, as the game's own variation switch does.
        [Fact]
        public void VariationEquipsThatWeaponOfTheSlot()
        {
            string script = "version 1\nhost_frametime 0.04\nstart_type load_level Level 0-1\nweapons rev0 rev1\nframes\n" +
                "----------|------|------|-|-|-|1|once:variation 2\n----------|------|------|-|-|-|20|\n";
            using (Boot b = new Boot(prepare: PlayTests.Autoload(script)))
            {
                b.Run(40, "key:F5@2");
                Assert.True(b.Shows("weapon Revolver Green  (slot 1, variation 1)"));
            }
        }

        // look_at aims at a point during playback: the crosshair's surface hit is that floor point.
        [Fact]
        public void LookAtAFloorPointHitsThatPointDuringPlayback()
        {
            string script = "version 1\nhost_frametime 0.04\nstart_type load_level Level 0-1\nframes\nlook_at 0 0 5\n----------|------|------|-|-|-|20|\n";
            // The overlay section turns on the HUD line for the crosshair's surface hit, which the
            // screen is then searched for.
            using (Boot b = new Boot(prepare: PlayTests.Autoload(script, "[5. Overlays]\nHUD: surface hit coordinate = true\n")))
            {
                b.Run(40, "key:F5@2");
                Assert.True(b.Shows("hit 0.00 0.00 5.00"));
            }
        }

        // In Main Menu D moves the menu's selection to its second button and C presses it, which loads Level 0-2.
        [Fact]
        public void MenuTokensReachTheKeyboardTheMenuAndTheGame()
        {
            // Menu tokens: UL for 2 ticks, DR for 1, C for 2, B for 2, then one empty tick.
            string script = "version 1\nhost_frametime 0.04\nframes\n----------|------|UL----|-|-|-|2|\n----------|------|DR----|-|-|-|1|\n" +
                "----------|------|C-----|-|-|-|2|\n----------|------|B-----|-|-|-|2|\n----------|------|------|-|-|-|1|\n";
            using (Boot b = new Boot(prepare: PlayTests.Autoload(script)))
            {
                Keyboard k = Keyboard.current;
                // Arrows U L D R, Enter E, Escape X, the game's Pause action P (which the game reads a frame later).
                var after = PlayReading(b, () => string.Concat(
                    k.upArrowKey.isPressed ? "U" : "", k.leftArrowKey.isPressed ? "L" : "", k.downArrowKey.isPressed ? "D" : "",
                    k.rightArrowKey.isPressed ? "R" : "", k.enterKey.isPressed ? "E" : "", k.escapeKey.isPressed ? "X" : "",
                    InputManager.Instance.InputSource.Pause.IsPressed ? "P" : ""));
                // Reading the tokens tick by tick, UL and DR press the arrows, C presses Enter,
                // and B presses Escape, with the game's Pause following one tick later.
                Assert.Equal(new[] { "UL", "UL", "DR", "E", "E", "X", "XP", "P" }, Enumerable.Range(1, 8).Select(n => after[n]));
                // D moved the selection to the second button and C pressed it, so that button's
                // load took effect.
                Assert.Contains("Scene loaded: Level 0-2", b.Log);
            }
        }

        // Menu keys follow the config: C as Space jumps in a level, B (Escape) pauses the game.
        [Fact]
        public void MenuKeysAreTheConfiguredKeysAndTheGameActsOnThem()
        {
            // C is held for one tick, then three empty ticks let the jump start, then B is held
            // for one tick.
            string script = "version 1\nhost_frametime 0.04\nframes\n----------|------|C-----|-|-|-|1|\n----------|------|------|-|-|-|3|\n----------|------|B-----|-|-|-|1|\n----------|------|------|-|-|-|1|\n";
            using (Boot b = new Boot("Level 0-1", PlayTests.Autoload(script, "[4. Menu keys]\nMenu confirm = Space\n")))
            {
                var enter = PlayReading(b, () => Keyboard.current.enterKey.isPressed);
                Assert.True(PlayTests.Player.jumping);
                // With Menu confirm set to Space, C never reaches Enter.
                Assert.DoesNotContain(true, enter.Values);
                Assert.True(OptionsManager.Instance.paused);
            }
        }
    }
}
