/*
 * Plays short scripts in Level 0-1 and checks the recorded player path and coin paths, the number
 * of GL lines they draw, clicking a path node to seek, the camera modes and freecam speed, and the
 * overlays and HUD inspector text. Autoplay writes the script and config for a Boot, and
 * VideoTests uses it too. GlLines reads the draw count from the last screen line, and GuiPoint
 * turns a world position into the GUI point that a mouse event has to hit.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace UltrakillTAS.Tests
{
    // Trajectory and coin paths, cameras, and the overlays and inspector.
    public class ViewTests
    {
        /// <summary>Boots with run.uktas (these ticks in Level 0-1) as "Autoload script" with
        /// "Autoplay on boot", plus extra config lines.</summary>
        public static Boot Autoplay(string frames, string headers = "", string config = "")
        {
            // Extra headers go right before "frames", so a test can add lines such as
            // record_video; the autoplay setting comes first in the config.
            return new Boot(prepare: Boot.Autoload("run.uktas", "version 1\nhost_frametime 0.01666666667\nseed 1\n" +
                "start_type load_level Level 0-1\n" + headers + "frames\n" + frames, "Autoplay on boot = true\n" + config));
        }

        // Walks backwards (+Z) facing -Z, so the path lies in front of the camera; a coin at tick 0.
        const string BackWalk = "----------|---b--|2---|-|180|0|1|\n----------|---b--|----|-|180|0|59|\n";
        /// <summary>
        /// Cases add 0, 1 or 2 to complete this setting line.
        /// </summary>
        const string Visibility = "[Trajectory]\nVisibility (0 always, 1 freecam only, 2 hidden) = ";

        /// <summary>
        /// Takes the last screen line's second word and removes "lines="; for "GL lines=48 quads=0"
        /// this gives 48.
        /// </summary>
        static int GlLines(Boot b) => int.Parse(b.Screen().Last().Split(' ')[1].Substring("lines=".Length));

        static Vector2 GuiPoint(Vector3 world)
        {
            // WorldToScreenPoint counts y up from the bottom while GUI events count down from the
            // top, so y is flipped against Screen.height and both values are rounded to whole
            // pixels.
            Vector3 s = Camera.main.WorldToScreenPoint(world);
            return new Vector2(Mathf.Round(s.x), Mathf.Round(Screen.height - s.y));
        }

        /// <summary>
        /// Coordinates are cut to ints and the event is placed at offset 0 of the run.
        /// </summary>
        static string MoveTo(Vector2 p) => "move:" + (int)p.x + "," + (int)p.y + "@0";

        [Fact]
        public void PathsAreSampledPerTickAndDrawnAndAClickOnThePathSeeks()
        {
            using (Boot b = Autoplay(BackWalk))
            {
                b.Run(100);
                TrajectoryManager path = b.Plugin.Trajectory;
                // One sample per tick from 0 to 60, 61 in all, with tick 0 included.
                Assert.Equal(Enumerable.Range(0, 61), Enumerable.Range(0, path.Count).Select(i => path[i].Tick));
                // Walking toward +z, the path has to gain more than 3 units over 30 ticks.
                Assert.True(path[60].Position.z > path[30].Position.z + 3f);
                CoinPath coin = Assert.Single(b.Plugin.CoinPaths.Paths);
                // Coin points must cover consecutive ticks with no gaps.
                Assert.Equal(Enumerable.Range(coin.Points[0].Tick, coin.Points.Count), coin.Points.Select(p => p.Tick));
                // Two passes per path segment, plus the live coin's cross.
                Assert.Equal(2 * 60 + 2 * (coin.Points.Count - 1) + 3, GlLines(b));

                // Stop, load the script again (tick 0), then free the cursor in freecam and click tick 31.
                b.Run(4, "key:F11@0", "key:Insert@1");
                b.Run(4, "click:Load@0", "key:Insert@1");
                // F2 enters freecam and LeftAlt frees the cursor so the mouse can point at a node.
                b.Run(6, "key:F2@1", "key:LeftAlt@3");
                // Index 31 is tick 31 because the samples start at tick 0.
                Vector2 node = GuiPoint(path[31].Position);
                b.Run(2, MoveTo(node));
                Assert.Equal(31, path.HoverIndex);
                // 31 ticks × 0.01666666667 s = 0.51667 s, shown as 0.5167s.
                Assert.True(b.Shows("Tick 31  t=0.5167s"));
                EngineInput.Click(node);
                b.Run(1);
                Assert.True(b.Shows("Scrubbing to tick 31."));
                // 150 frames give the scrub time to replay from tick 0 and pause on tick 31.
                b.Run(150);
                Assert.Equal(EngineMode.Paused, b.Plugin.Engine.Mode);
                Assert.Equal(31, b.Plugin.Engine.CurrentTick);
            }
        }

        [Fact]
        public void AClickOnATickBehindPlaybackOnlyExplains()
        {
            using (Boot b = Autoplay(BackWalk))
            {
                // Playback has already reached tick 60 and is not reloaded, so tick 31 lies behind
                // it.
                b.Run(100);
                b.Run(6, "key:F2@1", "key:LeftAlt@3");
                Vector2 node = GuiPoint(b.Plugin.Trajectory[31].Position);
                b.Run(2, MoveTo(node));
                EngineInput.Click(node);
                b.Run(3);
                Assert.True(b.Shows("Tick 31 is behind playback. Load a savestate at or before it, then click again."));
                Assert.Equal(60, b.Plugin.Engine.CurrentTick);
            }
        }

        [Theory]
        [InlineData(Visibility + "1", 61, false, true)]
        [InlineData(Visibility + "2", 61, false, false)]
        [InlineData("[Trajectory]\nRecord and draw path = false", 0, false, false)]
        public void ThePathSettingsDecideWhatIsSampledAndWhenItIsDrawn(string config, int nodes, bool drawn, bool drawnInFreecam)
        {
            // Visibility 1 samples all 61 nodes but draws them only in freecam, 2 samples but
            // never draws, and turning recording off samples nothing.
            using (Boot b = Autoplay("----------|---b--|----|-|180|0|60|\n", config: config))
            {
                b.Run(100);
                Assert.Equal(nodes, b.Plugin.Trajectory.Count);
                Assert.Equal(drawn, GlLines(b) > 0);
                b.Run(3, "key:F2@0");
                Assert.Equal(drawnInFreecam, GlLines(b) > 0);
            }
        }

        [Fact]
        public void CameraKeysChangeTheRenderedPoseButNotTheGame()
        {
            using (Boot b = Autoplay("----------|------|----|-|0|0|10|\n"))
            {
                Vector3 rendered = Vector3.zero;
                // Captures the main camera's position during culling, which is the pose actually
                // rendered; the assertions below show that the transform read outside rendering
                // stays at the game's own eye.
                Camera.CameraCallback record = c => { if (c == Camera.main) rendered = c.transform.position; };
                Camera.onPreCull += record;
                b.Run(60);
                Transform player = Object.FindObjectOfType<NewMovement>().transform, cam = Camera.main.transform;
                Vector3 eye = cam.position, feet = player.position;

                b.Run(2, "key:F1@0");
                Assert.Equal(TasCameraMode.ThirdPerson, b.Plugin.Cameras.Mode);
                // Third person renders from 0.5 above and 4 behind the eye on z, to within 1e-4.
                Assert.True(Vector3.Distance(eye + new Vector3(0f, 0.5f, -4f), rendered) < 1e-4f);
                // A second F1 switches to freecam, and W is held from offset 2 so the freecam
                // flies forward in z at a constant height.
                b.Run(32, "key:F1@0", "key:W@2:30");
                Assert.True(b.Plugin.FreecamActive);
                Assert.True(rendered.z > eye.z && Mathf.Abs(rendered.y - eye.y) < 1e-4f);
                Assert.Equal(feet, player.position);
                // Neither the player nor the real camera transform moved; only the rendered pose
                // did.
                Assert.Equal(eye, cam.position);

                // From the default of 12, which Home restores below, two raises and one lower end
                // at 15.
                b.Run(6, "key:Equals@0", "key:Equals@2", "key:Minus@4");
                Assert.Equal(15f, b.Plugin.FreecamSpeed.Value);
                b.Run(2, "key:LeftAlt@0");
                Assert.True(b.Plugin.Cameras.CursorFree);
                Assert.Equal(CursorLockMode.None, Cursor.lockState);
                // Home returns to first person, leaves freecam, resets the speed and renders from
                // the game's eye again.
                b.Run(2, "key:Home@0");
                Camera.onPreCull -= record;
                Assert.Equal(TasCameraMode.FirstPerson, b.Plugin.Cameras.Mode);
                Assert.False(b.Plugin.FreecamActive);
                Assert.Equal(12f, b.Plugin.FreecamSpeed.Value);
                Assert.Equal(eye, rendered);
            }
        }

        [Theory]
        [InlineData("Main Menu", "key:F2@0", "Freecam: no game camera is loaded.")]
        [InlineData("Level 0-1", "key:LeftAlt@0", "The cursor is only released in freecam.")]
        public void ACameraKeyThatCannotApplySaysWhy(string scene, string key, string message)
        {
            using (Boot b = new Boot(scene))
            {
                b.Run(10);
                b.Run(2, key);
                Assert.True(b.Shows(message));
                Assert.False(b.Plugin.FreecamActive);
            }
        }

        [Theory]
        [InlineData("Minus", 1f)]
        [InlineData("Equals", 100f)]
        public void FreecamSpeedStopsAtItsLimits(string key, float limit)
        {
            using (Boot b = new Boot("Level 0-1"))
            {
                b.Run(5);
                // Twenty presses two frames apart within 40 frames push the speed to its limit,
                // and it stops at 1 or 100.
                b.Run(40, Enumerable.Range(0, 20).Select(i => "key:" + key + "@" + 2 * i).ToArray());
                Assert.Equal(limit, b.Plugin.FreecamSpeed.Value);
            }
        }

        [Theory]
        [InlineData("Level 0-2", "Show triggers = true", "GL lines=12 quads=6", "CheckPoint  CheckPoint")]
        [InlineData("Level 0-1", "Show hitboxes = true", "GL lines=48 quads=0")]
        [InlineData("Level 0-1", "Show player hitbox = true", "GL lines=4 quads=0")]
        [InlineData("Level 0-1", "HUD: entity inspector = true", "entity 3  enemy  EnemyIdentifier  'Filth'", "hp 3  dead no  type Filth")]
        [InlineData("Level 0-1", "HUD: surface hit coordinate = true", "hit 0.00 1.80 5.50")]
        [InlineData("Level 0-1", "HUD: level stats = true", "kills 0 D  P: 3", "restarts 0  challenge NO")]
        public void EachOverlayDrawsOrReportsWhatIsInView(string scene, string setting, params string[] shown)
        {
            // The config file holds only the "[5. Overlays]" section and this one setting, so
            // every other overlay keeps its default.
            using (Boot b = new Boot(scene, root => File.WriteAllText(
                Path.Combine(root, "BepInEx", "config", "com.tas.ultrakill.cfg"), "[5. Overlays]\n" + setting + "\n")))
            {
                b.Run(30);
                foreach (string text in shown) Assert.True(b.Shows(text), text);
            }
        }

        [Fact]
        public void TheOverlaysTabHidesViewmodelsAndCopiesTheHitCoordinate()
        {
            using (Boot b = new Boot("Level 0-1"))
            {
                b.Run(10, "key:Insert@1", "click:Overlays@4");
                Renderer gun = Object.FindObjectOfType<GunControl>().currentWeapon.GetComponent<Renderer>();
                Assert.True(gun.isVisible);
                b.Run(4, "click:Hide first-person viewmodels@0", "click:Copy hit coordinate@2");
                Assert.False(gun.isVisible);
                // The copied coordinate uses three decimals, while the HUD case above shows two
                // ("hit 0.00 1.80 5.50").
                Assert.Equal("0.000 1.800 5.500", GUIUtility.systemCopyBuffer);
                b.Run(2, "click:Hide first-person viewmodels@0");
                Assert.True(gun.isVisible);
            }
        }
    }
}
