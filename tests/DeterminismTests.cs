using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;
using static UltrakillTAS.Tests.SaveStateTests;

namespace UltrakillTAS.Tests
{
    // The same script gives the same result, played or stepped.
    public class DeterminismTests
    {
        // Played at boot (its phase align queued before the first frame) and again with F5, a
        // walking script in Level 0-1 puts the player at the same place on every tick.
        [Fact]
        public void AScriptPlayedTwiceInOneBootRepeatsEveryTick()
        {
            using (Boot b = ViewTests.Autoplay("----------|f-----|------|-|90|0|40|\n"))
            {
                TasEngine engine = b.Plugin.Engine;
                var ticks = new List<Tuple<int, Vector3>>[2];
                for (int run = 0; run < 2; run++)
                {
                    if (run > 0) b.Run(1, "key:F5@0");
                    Until(b, () => engine.Mode == EngineMode.Playing && engine.CurrentTick > 0);
                    ticks[run] = new List<Tuple<int, Vector3>>();
                    for (int i = 0; i < 100 && !engine.Finished; i++, b.Run(1))
                        ticks[run].Add(Tuple.Create(engine.CurrentTick, Player.transform.position));
                }
                Assert.Equal(40, ticks[0].Count);
                Assert.True(ticks[0][38].Item2.x > 10f);
                Assert.Equal(ticks[0], ticks[1]);
            }
        }

        // F6 steps (two 1/60 s ticks each, to cover a 0.02 s physics step) walk as far as F5 play
        // from the same paused start: the walk input reaches every physics step of a step.
        [Fact]
        public void SteppingWalksAsFarAsPlaying()
        {
            float[] x = new float[2];
            for (int run = 0; run < 2; run++)
                using (Boot b = Level(script: "version 1\nhost_frametime 0.01666666667\nstart_type none\nframes\n----------|f-----|------|-|90|0|300|\n"))
                {
                    TasEngine engine = b.Plugin.Engine;
                    b.Run(40).Run(4, "key:F6@0");
                    if (run == 0) b.Run(1, "key:F5@0");
                    while (engine.CurrentTick < 16) b.Run(run == 0 ? 1 : 4, run == 0 ? new string[0] : new[] { "key:F6@0" });
                    Assert.Equal(16, engine.CurrentTick);
                    x[run] = Player.transform.position.x;
                }
            Assert.True(x[0] > 3f);
            Assert.Equal(x[0], x[1]);
        }
    }
}
