/*
 * Covers the Optimizer tab end to end, and then TasOptimizer on its own. From the window, a
 * segment marked by optim_start and optim_end is searched, the best attempt is saved, branched and
 * applied, an unchanged segment only repeats its baseline, and a script without markers is
 * refused. Direct calls build a TasOptimizer with a runner delegate that turns a candidate segment
 * into samples. They check how Evaluate judges and scores samples, that Begin and Step keep the
 * segment's length and markers, and how ResolveMarkerTicks and SpliceSegment map markers onto
 * ticks.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace UltrakillTAS.Tests
{
    // The Optimizer tab searches a marked segment and writes the best one.
    public class OptimizerTests
    {
        // A tick of 0.04 s holds a whole number of physics steps, so every attempt restored at the
        // start tick meets the same step phase.
        private const string Seg =
            "version 1\nhost_frametime 0.04\nseed 42\nstart_type load_level Level 0-1\nframes\n" +
            "----------|f-----|----|-|0|0|5|\n" +
            "----------|------|----|-|0|0|5|optim_start\n" +
            "----------|------|----|-|0|0|5|\n" +
            "----------|------|----|-|0|0|10|optim_end\n";

        /// <summary>
        /// Autoloads the given script as seg.uktas, so the tab reads its markers on opening.
        /// </summary>
        private static Boot BootWith(string script) => new Boot(prepare: Boot.Autoload("seg.uktas", script));

        [Fact]
        public void StartSearchesTheMarkedSegmentAndTheBestIsSavedAppliedAndBranched()
        {
            using (Boot b = BootWith(Seg))
            {
                // Target Position Z (three clicks on the target button), moves and dash/slide only.
                b.Run(4, "key:Insert@1");
                b.Run(8, "click:Optimizer@0", "click:Reach Goal Box@2", "click:Position X@4", "click:Position Y@6");
                b.Run(1, "move:400,400@0");
                EngineInput.Scroll(-5);
                b.Run(9, "click:Mutate Yaw@1", "click:Mutate Pitch@3", "click:Mutate Framecount@5", "click:Mutate Jump@7");
                EngineInput.Scroll(-30);
                b.Run(4, "click:START OPTIMIZER@2");
                // The search runs for 200 frames before it is stopped, and the page is scrolled
                // down to the save buttons.
                b.Run(200);
                b.Run(3, "click:STOP OPTIMIZER@0");
                EngineInput.Scroll(-30);
                b.Run(8, "click:Save Best to File@1", "click:Save as New Branch@3", "click:Apply Best@5");

                Assert.Contains("Optimizer stopped.", b.Log);
                Assert.True(b.Shows("Found new best value"));
                Assert.True(b.Shows("Total vs baseline: +"));
                TasScript best = TasScript.Load(Path.Combine(b.ScriptDir, "optimization-best.uktas"));
                // The segment runs from optim_start at tick 5 to the start of the optim_end line
                // at tick 15, so the best file holds 10 ticks. Its first line keeps the
                // optim_start marker.
                Assert.Equal(10, best.TotalTicks);
                Assert.Contains("optim_start", best.Lines[0].Commands);
                TasScript applied = TasScript.Load(Path.Combine(b.ScriptDir, "seg.uktas"));
                Assert.Equal(25, applied.TotalTicks);
                Assert.Equal(best.Lines.Select(l => l.ToPipeLine()), applied.Lines.Skip(1).Take(2).Select(l => l.ToPipeLine()));
                Assert.NotEqual(TasButtons.None, applied.Lines[1].Buttons | applied.Lines[2].Buttons);
                // The branch is saved before Apply Best, yet it must equal the applied seg.uktas,
                // so the branch already holds the best segment.
                Assert.Equal(File.ReadAllText(Path.Combine(b.ScriptDir, "seg.uktas")), File.ReadAllText(Path.Combine(b.ScriptDir, "seg_optimized.uktas")));
            }
        }

        [Fact]
        public void AttemptsOfAnUnchangedSegmentAllRepeatTheBaseline()
        {
            // Every attempt repeats the baseline, so the score stays 0 against it and no new best
            // is ever found. In about 150 frames the attempt count must land between 8 and 100.
            using (Boot b = BootWith(Seg))
            {
                // Every mutation off: each attempt replays the baseline from the restored start state.
                b.Run(4, "key:Insert@1");
                b.Run(1, "click:Optimizer@0");
                b.Run(1, "move:400,400@0");
                EngineInput.Scroll(-5);
                b.Run(12, "click:Mutate Yaw@0", "click:Mutate Pitch@2", "click:Mutate Framecount@4", "click:Mutate Movement@6",
                    "click:Mutate Dash@8", "click:Mutate Jump@10");
                EngineInput.Scroll(-30);
                b.Run(150, "click:START OPTIMIZER@1");
                EngineInput.Scroll(-30);
                b.Run(2);
                Assert.True(b.Plugin.Engine.OptimizerRunning);
                Assert.True(b.Shows("Total vs baseline: 0"));
                Assert.False(b.Shows("Found new best value"));
                Assert.InRange(int.Parse(Regex.Match(string.Join("\n", b.Screen()), @"Attempts: (\d+)").Groups[1].Value), 8, 100);
            }
        }

        [Fact]
        public void StartWithoutMarkersOrTicksIsRefused()
        {
            // Turning the markers into echo commands leaves no segment. Start must show the
            // refusal, leave the optimizer stopped and leave the clock at tick 0.
            using (Boot b = BootWith(Seg.Replace("optim_", "echo ")))
            {
                b.Run(4, "key:Insert@1");
                b.Run(4, "click:Optimizer@0", "move:400,400@1");
                EngineInput.Scroll(-30);
                b.Run(4, "click:START OPTIMIZER@2");
                Assert.True(b.Shows("Optimizer: set Start Tick below End Tick."));
                Assert.False(b.Plugin.Engine.OptimizerRunning);
                Assert.Equal(0, b.Plugin.Engine.CurrentTick);
            }
        }

        // ---- the rules the search rests on, on the optimizer itself ----

        private static OptimSample At(int tick, float z, bool dead = false, float y = 1f) =>
            new OptimSample { Tick = tick, Position = new Vector3(0f, y, z), Velocity = new Vector3(0f, 0f, z), Dead = dead };

        /// <summary>
        /// The objective is the Z position, and the start and end ticks are 10 and 20. An empty box
        /// set is passed, and the segment defaults to empty.
        /// </summary>
        private static TasOptimizer Optimizer(OptimRunner runner, List<TasFrameLine> segment = null)
        {
            OptimConfig config = new OptimConfig { Objective = OptimObjective.PosZ, StartTick = 10, EndTick = 20 };
            return new TasOptimizer(config, new OptimBoxSet(), segment ?? new List<TasFrameLine>(), runner, 7);
        }

        [Theory]
        [InlineData("dead", OptimOutcomeKind.InvalidDeath)]
        [InlineData("keepout", OptimOutcomeKind.InvalidKeepOut)]
        [InlineData("waypoint", OptimOutcomeKind.InvalidWaypoint)]
        [InlineData("constraint", OptimOutcomeKind.InvalidConstraint)]
        [InlineData("lastframe", OptimOutcomeKind.Valid)]
        public void AnAttemptIsJudgedByDeathBoxesThenConstraints(string rule, OptimOutcomeKind expected)
        {
            // The runner is never called here, since Evaluate is given the samples directly.
            TasOptimizer o = Optimizer((c, s, e) => null);
            // Samples jump from z 0 to z 10: a box at z 4..6 is crossed between two ticks.
            List<OptimSample> samples = new List<OptimSample> { At(11, 0f, rule == "dead", 5f), At(12, 10f) };
            // The keep-out box spans y 0 to 6 and z 4 to 6 and lies between the two samples. In
            // the dead case the first sample also reports death, and the expected result is
            // InvalidDeath, so death is judged before boxes.
            if (rule == "keepout" || rule == "dead") o.Boxes.Add(OptimBoxKind.KeepOut, new Vector3(-1, 0, 4), new Vector3(1, 6, 6));
            // The waypoint sits at x 5 to 6, but both samples stay at x 0, so it is never reached.
            if (rule == "waypoint") o.Boxes.Add(OptimBoxKind.Waypoint, new Vector3(5, 0, 4), new Vector3(6, 2, 6));
            // PosY < 2 fails on the first sample, at y 5, when every frame counts. With LastFrame
            // scope only the last sample, at y 1, is checked, so the attempt is valid.
            if (rule == "constraint" || rule == "lastframe")
                o.Config.Constraints.Add(new OptimConstraint { Variable = OptimObjective.PosY, Op = OptimOperator.Less, Value = 2, Scope = rule == "lastframe" ? OptimScope.LastFrame : OptimScope.AllFrames });
            Assert.Equal(expected, o.Evaluate(samples, out double score));
            // A valid attempt scores its final z of 10, and any invalid one scores negative
            // infinity.
            Assert.Equal(expected == OptimOutcomeKind.Valid ? 10.0 : double.NegativeInfinity, score);
        }

        [Fact]
        public void ReachingTheGoalEarlierBeatsFasterAndAnyReachBeatsTheClosestMiss()
        {
            TasOptimizer o = Optimizer((c, s, e) => null);
            o.Config.Objective = OptimObjective.ReachGoalFastest;
            // The goal box spans z 5 to 6.
            o.Boxes.Add(OptimBoxKind.Goal, new Vector3(-1, 0, 5), new Vector3(1, 2, 6));
            double Score(params OptimSample[] s) { o.Evaluate(s.ToList(), out double v); return v; }
            double early = Score(At(11, 0f), At(12, 3f), At(13, 8f));   // crosses the goal between ticks 12 and 13
            double late = Score(At(11, 0f), At(12, 1f), At(13, 4f), At(14, 40f));
            double near = Score(At(11, 0f), At(12, 4f));
            // near stops at z 4, 1 unit short of the box's front at z 5, and scores -1. far stops
            // at z 2 and scores lower. Reaching the goal between ticks 13 and 14 still beats both
            // misses, and reaching it between 12 and 13 beats that.
            double far = Score(At(11, 0f), At(12, 2f));
            Assert.True(early > late && late > near && near > far, early + " " + late + " " + near + " " + far);
            Assert.Equal(-1.0, near, 3);
        }

        // With simulated annealing the search may walk through worse attempts, but the best stays.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void TheSearchKeepsTheSegmentLengthAndMarkersAndNeverKeepsAnInvalidAttempt(bool annealing)
        {
            // Holds the highest final z among the candidates the runner saw that never held Left,
            // the best a valid attempt could have reached.
            float seenBest = 0f;
            List<TasFrameLine> segment = TasScript.Parse(
                "frames\n----------|------|----|-|-|-|4|optim_start\n----------|------|----|-|-|-|3|\n----------|------|----|-|-|-|3|\n", "seg").Lines;
            // One unit forward per tick with Forward held; holding Left kills the player.
            TasOptimizer o = Optimizer((candidate, start, end) =>
            {
                // Every candidate must still cover the segment's 4 + 3 + 3 = 10 ticks.
                Assert.Equal(10, candidate.Sum(l => l.Count));
                List<OptimSample> samples = new List<OptimSample>();
                float z = 0f;
                foreach (TasFrameLine l in candidate)
                    for (int i = 0; i < l.Count; i++)
                    {
                        z += (l.Buttons & TasButtons.Forward) != 0 ? 1f : 0f;
                        // Sample ticks count on from the start tick, and a sample is dead whenever
                        // its line holds Left.
                        samples.Add(At(start + samples.Count + 1, z, (l.Buttons & TasButtons.Left) != 0));
                    }
                if (!candidate.Any(l => (l.Buttons & TasButtons.Left) != 0)) seenBest = Mathf.Max(seenBest, z);
                return samples;
            }, segment);
            OptimMutationSettings m = o.Config.Mutations;
            // Only movement and framecount mutations remain, with framecount changed in steps of
            // 3.
            m.MutateYaw = m.MutatePitch = m.MutateDashSlide = m.MutateJump = false;
            m.FramecountStep = 3;
            o.Config.SimulatedAnnealing = annealing;
            o.Config.Temperature = 100;

            // The baseline holds no buttons, so it moves no z and scores 0.
            Assert.True(o.Begin());
            for (int i = 0; i < 80; i++) o.Step();

            Assert.Equal(80, o.Iterations);
            Assert.True(o.InvalidCount > 0);
            // After 80 steps, some attempts must have died, and the best must beat the baseline of
            // 0.
            Assert.True(o.BestScore > o.BaselineScore && o.BaselineScore == 0, o.BestScore + " vs " + o.BaselineScore);
            Assert.Equal(seenBest, o.BestScore);
            // The best score equals the number of ticks holding Forward in the best segment. The
            // best segment also keeps 10 ticks, holds no Left and keeps optim_start on its first
            // line alone.
            Assert.Equal(o.BestScore, o.BestSegment.Where(l => (l.Buttons & TasButtons.Forward) != 0).Sum(l => l.Count));
            Assert.Equal(10, o.BestSegment.Sum(l => l.Count));
            Assert.DoesNotContain(o.BestSegment, l => (l.Buttons & TasButtons.Left) != 0);
            Assert.Equal(new[] { "optim_start" }, o.BestSegment[0].Commands);
        }

        [Fact]
        public void ABaselineWithoutSamplesDoesNotStart()
        {
            // A runner that returns no samples leaves no baseline, so Begin fails and logs why.
            TasOptimizer o = Optimizer((c, s, e) => new List<OptimSample>(), TasScript.Parse("frames\n----------|------|----|-|-|-|4|\n", "s").Lines);
            Assert.False(o.Begin());
            Assert.False(o.Running);
            Assert.Contains("Baseline could not be simulated; optimizer not started.", o.Log);
        }

        [Theory]
        [InlineData("a|optim_start\nb|\nc|optim_end\nd|optim_end\n", 0, 6)]      // the last end after the start wins
        [InlineData("a|optim_end\nb| OPTIM_START \nc|\nd|optim_end\n", 2, 6)]   // an end before the start is ignored
        [InlineData("a|bxt_tas_optim_init\nb|optim_start\nc|optim_end\nd|\n", 0, 4)]
        [InlineData("a|optim_start\nb|\nc|\nd|\n", -1, -1)]
        public void MarkersResolveToTheSegmentTicks(string lines, int start, int end)
        {
            // Each short line "a|cmd" becomes a 2-tick frame line whose commands are the text
            // after its first two characters. Line boundaries therefore fall at ticks 0, 2, 4 and
            // 6, and an end marker resolves to the tick where its line starts.
            string text = "frames\n" + string.Concat(lines.Split('\n').Where(l => l.Length > 0)
                .Select(l => "----------|------|----|-|-|-|2|" + l.Substring(2) + "\n"));
            bool found = TasOptimizer.ResolveMarkerTicks(TasScript.Parse(text, "m"), out int s, out int e);
            // Found only when both a start and a later end resolve. In the case without an end,
            // the out values are not checked.
            Assert.Equal(start >= 0, found);
            if (found) Assert.Equal(new[] { start, end }, new[] { s, e });
        }

        [Theory]
        [InlineData(2, 6, 4, "Start and end must fall on framebulk boundaries.")]
        [InlineData(4, 4, 4, "Segment is empty.")]
        [InlineData(0, 4, 5, "Winning segment has 5 ticks, original has 4.")]
        public void ASpliceThatWouldMoveLaterTicksIsRefused(int start, int end, int count, string message)
        {
            // Two 4-tick lines give boundaries at 0, 4 and 8. Start 2 is off a boundary, 4 to 4 is
            // empty, and a 5-tick winner would replace 4 ticks. Each splice must fail and leave
            // the script at 8 ticks.
            TasScript script = TasScript.Parse("frames\n----------|------|----|-|-|-|4|\n----------|------|----|-|-|-|4|\n", "s");
            List<TasFrameLine> best = TasScript.Parse("frames\n----------|f-----|----|-|-|-|" + count + "|\n", "b").Lines;
            Assert.False(TasOptimizer.SpliceSegment(script, start, end, best, out string error));
            Assert.StartsWith(message, error);
            Assert.Equal(8, script.TotalTicks);
        }
    }
}
