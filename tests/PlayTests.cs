/*
 * Plays scripts through a fresh boot and checks where the player ends up, which scene is active,
 * which toasts appear and how game time advances. Each test writes its script with Autoload before
 * the boot and then drives the frame loop with key and click events. Distances are compared with a
 * tick count times 0.04 s times walkSpeed. PlayTicks samples Time.time and Time.timeScale only on
 * frames in which the engine's tick advanced.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace UltrakillTAS.Tests
{
    // Playing a script and time control. Ticks of 0.04 s are a whole number of
    // physics steps, so positions are exact; a tick's input reaches the game's physics from the
    // next frame on.
    public class PlayTests
    {
        /// <summary>
        /// The f in the second field walks forward, yaw 90 with pitch 0, for 30 ticks; seed 42 is
        /// what the RNG log line echoes.
        /// </summary>
        public const string Walk = "version 1\nhost_frametime 0.04\nseed 42\nstart_type load_level Level 0-1\nframes\n" +
            "----------|f-----|------|-|90|0|30|\n";

        /// <summary>Writes run.uktas into the script folder and a config that autoloads it (plus extra config text).</summary>
        internal static Action<string> Autoload(string script, string config = "") => root =>
        {
            File.WriteAllText(Path.Combine(root, "BepInEx", "config", "ULTRAKILL-TAS", "run.uktas"), script);
            File.WriteAllText(Path.Combine(root, "BepInEx", "config", "com.tas.ultrakill.cfg"),
                "[1. General]\nAutoload script = run.uktas\n" + config);
        };

        /// <summary>
        /// Looked up on each access, so it finds the player of whichever scene is loaded now.
        /// </summary>
        internal static NewMovement Player => UnityEngine.Object.FindObjectOfType<NewMovement>();

        [Fact]
        public void F5PlaysTheScriptFromItsStartLevelAndTheInputsMoveThePlayer()
        {
            using (Boot b = new Boot(prepare: Autoload(Walk)))
            {
                b.Run(90, "key:F5@2");
                Assert.Equal("Level 0-1", SceneManager.GetActiveScene().name);
                // Yaw 90 walks along +x: all 30 ticks move the player, the last on the frame that ends the run.
                Assert.Equal(30 * 0.04f * Player.walkSpeed, Player.rb.position.x, 2);
                Assert.Equal(0f, Player.rb.position.z, 2);
                Assert.Contains("RNG seeded with 42", b.Log);
                Assert.True(b.Shows("Playback finished at tick 30 (1.2s)."));
            }
        }

        // The Play button honours each start_type: where tick 0 starts and where 20 ticks end.
        [Theory]
        [InlineData("restart_mission", "spawn")]
        [InlineData("load_state 0", "saved")]
        [InlineData("none", "current")]
        [InlineData("main_menu", null)]
        public void EachStartTypeBeginsWhereItSays(string startType, string from)
        {
            // Swaps in the start type and cuts the walk to 20 ticks, so the expected distance is
            // 20 × 0.04 = 0.8 s at walkSpeed.
            string script = Walk.Replace("load_level Level 0-1", startType).Replace("|30|", "|20|");
            using (Boot b = new Boot("Level 0-1", Autoload(script)))
            {
                // W held for 20 frames from frame 40 moves the player away from spawn before saved
                // is read.
                b.Run(61, "key:W@40:20");
                Vector3 saved = Player.rb.position;
                // F8 at this point, then D held for 20 frames, make current differ from saved, so
                // each start type lands somewhere distinct.
                b.Run(23, "key:F8@0", "key:D@2:20");
                Vector3 current = Player.rb.position;
                // Insert opens the menu, Play is clicked on frame 2, and Insert closes the menu
                // again.
                b.Run(170, "key:Insert@0", "click:Play@2", "key:Insert@4");
                Assert.True(b.Plugin.Engine.Finished);
                if (from == null)
                {
                    Assert.Equal("Main Menu", SceneManager.GetActiveScene().name);
                    return;
                }
                // restart_mission starts at spawn (0,1,0), load_state 0 at the position read as F8
                // was pressed, and none where the player stood.
                Vector3 start = from == "spawn" ? new Vector3(0f, 1f, 0f) : from == "saved" ? saved : current;
                Vector3 walked = Player.rb.position - start;
                Assert.Equal(20 * 0.04f * Player.walkSpeed, walked.x, 2);
                Assert.Equal(0f, walked.z, 2);
            }
        }

        [Theory]
        [InlineData(null, "No script loaded: nothing to play. The game was not paused.", false)]
        [InlineData("version 1\nframes\n", "No playable script: load a .uktas/.hltas file or record one first.", false)]
        [InlineData("start_type load_level Nowhere\nframes\n----------|f-----|------|-|0|0|20|\n", "Startup scene change failed; starting from current state.", true)]
        public void PlayWithoutAPlayableScriptOrStartLevelSaysSo(string script, string toast, bool plays)
        {
            using (Boot b = new Boot("Level 0-1", script == null ? null : Autoload(script)))
            {
                // F5 arrives on frame 30. Nowhere can't be loaded, so that case still plays from
                // the current state, walking at yaw 0 along +z past z = 1.
                b.Run(60, "key:F5@30");
                Assert.Contains(b.Plugin.Messages, m => m.Text.StartsWith(toast));
                Assert.Equal(plays, b.Plugin.Engine.IsActive);
                Assert.Equal(plays, Player.rb.position.z > 1f);
                Assert.Equal("Level 0-1", SceneManager.GetActiveScene().name);
            }
        }

        [Fact]
        public void GameTimeFollowsEachTicksFrametimeAndAHitstopCountsInTasTime()
        {
            string script = "version 1\nhost_frametime 0.02\nstart_type load_level Level 0-1\nframes\n" +
                "----------|f-----|------|-|0|0|10|\n" +
                "----------|------|---p--|-|-|-|1|\n" +
                "----------|------|------|-|-|-|8|\n" +
                "----------|------|------|0.005|-|-|4|\n";
            using (Boot b = new Boot(prepare: Autoload(script)))
            {
                List<(float time, float scale)> ticks = PlayTicks(b);
                // Lines of 10 + 1 + 8 + 4 ticks give 23; game time is 19 × 0.02 + 4 × 0.005 = 0.38
                // + 0.02 = 0.4 s.
                Assert.Equal(23, ticks.Count);
                Assert.Equal(0.4, b.Plugin.Engine.CurrentTime, 6);
                Assert.Equal(0.02f, ticks[1].time - ticks[0].time, 4);
                Assert.Equal(0.005f, ticks[22].time - ticks[21].time, 4);
                // The punch hits the Filth; its 0.1 s hitstop stops game time for 5 ticks of 0.02 s.
                Assert.Equal(2f, UnityEngine.Object.FindObjectsOfType<EnemyIdentifier>().Single(e => e.enemyType == EnemyType.Filth).health);
                // A 0.1 s hitstop at 0.02 s per tick is 5 ticks at timeScale 0, and Distinct shows
                // that game time stood still through them.
                Assert.Equal(5, ticks.Count(t => t.scale == 0f));
                Assert.Single(ticks.Where(t => t.scale == 0f).Select(t => t.time).Distinct());
            }
        }

        // Presses F5 and samples game time and time scale after each tick until the run ends.
        static List<(float time, float scale)> PlayTicks(Boot b)
        {
            var ticks = new List<(float, float)>();
            b.Run(2, "key:F5@0");
            for (int i = 0; i < 200 && !b.Plugin.Engine.Finished; i++)
            {
                int before = b.Plugin.Engine.CurrentTick;
                b.Run(1);
                // Only frames that advanced the tick are sampled, so each entry stands for one
                // tick.
                if (b.Plugin.Engine.CurrentTick > before) ticks.Add((Time.time, Time.timeScale));
            }
            return ticks;
        }
    }
}
