/*
 * Boots the game harness with a script, drives it with timed key, click and mouse events, and
 * checks engine, input and optimizer state after cases that once read values under the wrong name
 * or gave wrong results. Each Boot is disposed by its using block, so every test starts from a
 * fresh boot. Two tests skip the game entirely: they build a TasOptimizer with a fake simulation
 * callback and inspect its scores or its spliced output directly.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace UltrakillTAS.Tests
{
    // Values read under another name and slips that gave a wrong result.
    public class SlipTests
    {
        /// <summary>
        /// The eight-decimal host_frametime is what OpeningTheWindowKeepsTheScriptsClock expects to
        /// find unchanged after the window is opened and its properties are applied.
        /// </summary>
        const string Head = "version 1\nhost_frametime 0.01666667\nseed 42\nstart_type load_level Level 0-1\nframes\n";

        // Boots with the script as the "Autoload script" setting names it.
        static Boot WithScript(string frames) => new Boot(prepare: Boot.Autoload("slip.uktas", Head + frames));

        [Fact]
        public void AutoslideLetsGoOfASlideHeldThroughADash()
        {
            // Sixty idle ticks, then twenty ticks that hold both Slide and Dash.
            using (Boot b = WithScript("----------|------|----|-|0|0|60|\n-sd-------|f-----|----|-|0|0|20|\n"))
            {
                // Two frames let the boot settle, then F5 is sent at offset 0 of a one-frame run
                // to start playback.
                b.Run(2).Run(1, "key:F5@0");
                while (b.Plugin.Engine.CurrentTick <= 60) b.Run(1);
                // The first tick presses Slide and Dash; the dash keeps the slide from starting.
                List<bool> slide = new List<bool>();
                // The for-loop's increment calls b.Run(1) after each sample, so the 12 samples
                // come from 12 successive frames, and the first one is taken before any advance.
                for (int i = 0; i < 12; i++, b.Run(1)) slide.Add(InputManager.Instance.InputSource.Slide.IsPressed);
                Assert.True(slide[0]);
                // The script holds Slide for 20 ticks, so a release within these 12 samples can
                // only come from the autoslide logic.
                Assert.Contains(false, slide);
            }
        }

        [Fact]
        public void EverySceneHoldGetsItsOwnTimeout()
        {
            // Four 5-tick framebulks; the middle two each carry once:wait_scene, and no scene
            // change ever comes, so both of them wait.
            using (Boot b = WithScript("----------|------|----|-|0|0|5|\n----------|------|----|-|0|0|5|once:wait_scene\n" +
                                       "----------|------|----|-|0|0|5|once:wait_scene\n----------|------|----|-|0|0|5|\n"))
            {
                // 1850 frames is more than the 1800-frame limit quoted in the error, so the first
                // hold times out and pauses the engine.
                b.Run(2).Run(1850, "key:F5@0");
                Assert.Equal(EngineMode.Paused, b.Plugin.Engine.Mode);
                Assert.Contains("within 1800 frames", b.Plugin.Engine.LastError);
                // F5 resumes playback; the engine is still Playing 30 frames later, so the second
                // hold must have started its own count rather than inheriting the one that
                // expired.
                b.Run(30, "key:F5@0");
                Assert.Equal(EngineMode.Playing, b.Plugin.Engine.Mode);
            }
        }

        /// <summary>
        /// Thirty samples on ticks from+1 through from+30, moving along z at speed units per 60
        /// ticks; at speed 16 the sample on tick from+15 is at z = 16·15/60 = 4, inside the goal
        /// box, while at speed 1 z never gets past 30/60 = 0.5.
        /// </summary>
        static List<OptimSample> Walk(int from, float speed) =>
            Enumerable.Range(from + 1, 30).Select(t => new OptimSample { Tick = t, Position = new Vector3(0f, 1f, speed * (t - from) / 60f) }).ToList();

        [Fact]
        public void ReachingTheGoalPastTick1000StillBeatsMissingIt()
        {
            OptimBoxSet boxes = new OptimBoxSet();
            boxes.Add(OptimBoxKind.Goal, new Vector3(-1f, 0f, 4f), new Vector3(1f, 2f, 6f));
            OptimConfig config = new OptimConfig { StartTick = 1200, EndTick = 1230, Objective = OptimObjective.ReachGoalFastest };
            // The segment list is empty and the simulation callback returns null, because Evaluate
            // is given the samples directly and never simulates.
            TasOptimizer optimizer = new TasOptimizer(config, boxes, new List<TasFrameLine>(), (c, s, e) => null, 1);
            optimizer.Evaluate(Walk(1200, 16f), out double reached);
            optimizer.Evaluate(Walk(1200, 1f), out double missed);
            Assert.True(reached > missed, reached + " <= " + missed);
        }

        [Fact]
        public void AnAppliedBestKeepsTheNudgedAngle()
        {
            // The line at index 1, a 30-tick framebulk with yaw 90 after a 10-tick one, is the
            // only line the optimizer gets to change.
            TasScript script = TasScript.Parse(Head + "----------|------|----|-|0|0|10|\n----------|f-----|----|-|90|0|30|\n----------|------|----|-|-|-|1|\n", "opt");
            OptimConfig config = new OptimConfig { StartTick = 10, EndTick = 40, Objective = OptimObjective.PosX };
            OptimMutationSettings m = config.Mutations;
            // With every mutation switched off here, the fake simulation below reacts only to yaw,
            // since it puts the first line's yaw straight into x.
            m.MutatePitch = m.MutateFramecount = m.MutateMovement = m.MutateDashSlide = m.MutateJump = false;
            // The farther the yaw turns right, the farther the run ends along x.
            TasOptimizer optimizer = new TasOptimizer(config, new OptimBoxSet(), script.Lines.GetRange(1, 1),
                (c, s, e) => new List<OptimSample> { new OptimSample { Tick = e, Position = new Vector3((float)c[0].Yaw.Value, 0f, 0f) } }, 1);
            // Begin must come before Step; 20 steps give the yaw room to rise above its starting
            // 90.
            optimizer.Begin();
            for (int i = 0; i < 20; i++) optimizer.Step();
            double yaw = optimizer.BestSegment[0].Yaw.Value;
            Assert.True(yaw > 90.0);

            // As the window's "Apply Best" does: splice, save, load again.
            Assert.True(TasOptimizer.SpliceSegment(script, 10, 40, optimizer.BestSegment, out string error), error);
            // The spliced yaw has to survive serialization to five decimal places, not just stay
            // in memory.
            Assert.Equal(yaw, TasScript.Parse(script.Serialize(), "saved").Lines[1].Yaw.Value, 5);
        }

        [Fact]
        public void AppendFramebulkAfterABakeEndAddsAFramebulkThatLoads()
        {
            using (Boot b = WithScript("----------|------|----|-|0|0|10|\nbake_start a\n----------|f-----|----|-|0|0|30|\nbake_end\n"))
            {
                // Insert opens the window, Frame Editor is clicked at offset 2, and the pointer is
                // moved over the list so that the scroll below moves the list and brings Append
                // framebulk into reach.
                b.Run(2).Run(5, "key:Insert@0", "click:Frame Editor@2", "move:480,500@3");
                EngineInput.Scroll(-30);
                b.Run(3).Run(3, "click:Append framebulk@0");
                TasScript script = b.Plugin.Engine.Script;
                Assert.Equal(5, script.Lines.Count);
                Assert.True(script.Lines[4].IsFramebulk);
                // The appended line must re-parse as a real framebulk, and the whole script must
                // still load after being saved.
                Assert.Equal(41, TasScript.Parse(script.Serialize(), "saved").TotalTicks);
            }
        }

        [Fact]
        public void OpeningTheWindowKeepsTheScriptsClock()
        {
            using (Boot b = WithScript("----------|------|----|-|0|0|10|\n"))
            {
                b.Run(2).Run(20, "key:F5@0").Run(5, "key:Insert@0");
                // The clock must keep all eight decimals after opening the window, not a rounded
                // value.
                Assert.Equal(0.01666667, b.Plugin.Clock.HostFrametime, 8);
                Assert.Contains("host_frametime 0.01666667\n", b.Plugin.Engine.Script.Serialize());
                // Applying the Frame Editor's properties writes the header's clock back unrounded.
                b.Run(5, "click:Frame Editor@0", "move:480,500@2");
                EngineInput.Scroll(-30);
                b.Run(3).Run(3, "click:Apply properties@0");
                Assert.Contains("host_frametime 0.01666667\n", b.Plugin.Engine.Script.Serialize());
            }
        }
    }
}
