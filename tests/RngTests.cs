using System;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;
using static UltrakillTAS.Tests.SaveStateTests;
using Random = UnityEngine.Random;

namespace UltrakillTAS.Tests
{
    // RNG control, NoRefresh and fast-forward, and the rules they rest on.
    public class RngTests
    {
        const string Head = "version 1\nhost_frametime 0.01666666667\n";

        // The same seeded script, played twice, makes the enemy draw the same shot (its
        // delay from UnityEngine.Random and its own System.Random, its aim from UnityEngine.Random).
        [Fact]
        public void TheSameSeededScriptDrawsTheSameShotTwice()
        {
            using (Boot b = Level(script: Head + "seed 5\nstart_type load_level Level 0-1\nframes\n----------|------|------|-|-|-|300|\n"))
            {
                TasEngine engine = b.Plugin.Engine;
                b.Run(40);
                Tuple<int, Vector3>[] shots = new Tuple<int, Vector3>[2];
                for (int run = 0; run < 2; run++)
                {
                    b.Run(2, "key:F11@0").Run(1, "key:F5@0");
                    Until(b, () => engine.Mode == EngineMode.Playing && engine.CurrentTick > 0);
                    Until(b, () => Projectiles.Length > 0);
                    shots[run] = Tuple.Create(engine.CurrentTick, Projectiles[0].rb.velocity);
                }
                Assert.Equal(shots[0], shots[1]);
            }
        }

        // A seed line reseeds at its tick: with other header seeds (F3 reloads the edited file and
        // plays) the draws differ before it and repeat after it, for UnityEngine.Random and for
        // new System.Random generators.
        [Fact]
        public void ASeedLineReseedsAtItsTick()
        {
            using (Boot b = Level(script: ""))
            {
                TasEngine engine = b.Plugin.Engine;
                b.Run(40);
                var draws = new Tuple<float, int>[2, 2];
                for (int run = 0; run < 2; run++)
                {
                    File.WriteAllText(Path.Combine(b.ScriptDir, "s.uktas"), Head + "seed " + (5 + run) +
                        "\nframes\n----------|------|------|-|-|-|10|\nseed 9\n----------|------|------|-|-|-|20|\n");
                    b.Run(1, "key:F3@0");
                    for (int half = 0; half < 2; half++)
                    {
                        Until(b, () => engine.CurrentTick == 5 + 10 * half);
                        draws[run, half] = Tuple.Create(Random.value, new System.Random(0).Next());
                    }
                }
                Assert.NotEqual(draws[0, 0], draws[1, 0]);
                Assert.Equal(draws[0, 1], draws[1, 1]);
                Assert.Contains("seed 9 at tick 10", b.Log);
            }
        }

        // "Force System.Random seeds": a new generator takes the next seed of the stream instead
        // of its own, and a load rewinds the stream; off, the caller's seed is kept.
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ForcedSystemSeedsFollowTheStreamThatALoadRewinds(bool force)
        {
            using (Boot b = Level("[6. Advanced]\nForce deterministic System.Random seeds = " + force.ToString().ToLowerInvariant() + "\n"))
            {
                b.Run(40).Run(1, "key:F8@0");
                int first = new System.Random(0).Next(), second = new System.Random(0).Next();
                b.Run(1, "key:F9@0");
                Assert.Equal(first, new System.Random(0).Next());
                Assert.Equal(force, first != second);
            }
        }

        const string NoRefresh = Head + "start_type load_level Level 0-1\nframes\n----------|f-----|------|-|-|-|30|\nnorefresh cp\n" +
            "----------|f-----|------|-|-|-|30|\nFFF\n----------|------|------|-|-|-|10|\n";

        // Every tick before FFF runs headless with the banner; the norefresh checkpoint is
        // cached on the first run and the second Play resumes from it without reloading the level.
        [Fact]
        public void NoRefreshRunsHeadlessToFFFAndResumesFromItsCheckpoint()
        {
            using (Boot b = Level(script: NoRefresh))
            {
                TasEngine engine = b.Plugin.Engine;
                b.Run(40).Run(1, "key:F5@0");
                Until(b, () => engine.CurrentTick == 20);
                Assert.True(b.Shows("NOREFRESH FAST-FORWARD  tick 20 / 60"));
                Assert.Equal(0, Camera.main.cullingMask);
                Until(b, () => engine.Finished);
                Assert.False(b.Shows("NOREFRESH FAST-FORWARD"));
                Assert.NotEqual(0, Camera.main.cullingMask);
                Assert.Contains("norefresh checkpoint 'cp' cached at tick 30.", b.Log);
                Vector3 end = Player.transform.position;

                b.Run(1, "key:F5@0");
                Until(b, () => engine.Mode == EngineMode.Playing);
                Assert.Equal(30, engine.CurrentTick);
                Assert.Contains("Resumed from norefresh checkpoint at tick 30.", b.Log);
                Until(b, () => engine.Finished);
                Assert.Equal(end, Player.transform.position);
                Assert.Single(Regex.Matches(b.Log, "Startup scene loaded"));
            }
        }

        // The NoRefresh settings and an edit before the checkpoint: headless only with "Enable FFF",
        // the checkpoint reused only with "Use norefresh checkpoints" and an unchanged script head.
        [Theory]
        [InlineData("Enable FFF NoRefresh Fast-Forward = false\n", "", false, true)]
        [InlineData("Use norefresh checkpoints = false\n", "", true, false)]
        [InlineData("", "----------|------|------|-|-|-|1|\n", true, false)]
        public void NoRefreshSettingsAndEditsDecideHeadlessAndReuse(string config, string edit, bool headless, bool reused)
        {
            using (Boot b = Level(config, NoRefresh))
            {
                TasEngine engine = b.Plugin.Engine;
                b.Run(40).Run(1, "key:F5@0");
                Until(b, () => engine.CurrentTick == 20);
                Assert.Equal(headless, b.Shows("NOREFRESH FAST-FORWARD"));
                Until(b, () => engine.Finished);
                if (edit.Length > 0) File.WriteAllText(Path.Combine(b.ScriptDir, "s.uktas"), NoRefresh.Replace("frames\n", "frames\n" + edit));
                b.Run(1, "key:F3@0");
                Until(b, () => engine.Finished);
                Assert.Equal(reused, b.Log.Contains("Resumed from norefresh checkpoint"));
                Assert.Equal(reused ? 1 : 2, Regex.Matches(b.Log, "Startup scene loaded").Count);
            }
        }

        // ff: the ticks before the marker play uncapped (fast-forward), the ticks after it at the tick rate.
        [Fact]
        public void TicksBeforeFfPlayUncapped()
        {
            using (Boot b = Level(script: Head + "frames\n----------|------|------|-|-|-|20|\nff\n----------|------|------|-|-|-|20|\n"))
            {
                TasEngine engine = b.Plugin.Engine;
                b.Run(40).Run(1, "key:F5@0");
                Until(b, () => engine.CurrentTick == 10);
                Assert.Equal(-1, Application.targetFrameRate);
                Until(b, () => engine.CurrentTick == 30);
                Assert.Equal(60, Application.targetFrameRate);
            }
        }
    }
}
