using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace UltrakillTAS.Tests
{
    // Transport and record inputs.
    public class TransportTests
    {
        const string Long = "version 1\nhost_frametime 0.04\nstart_type none\nframes\n----------|f-----|------|-|90|0|200|\n";

        static TasEngine Engine => Plugin.Instance.Engine;

        [Fact]
        public void F5PausesF6StepsOneTickF7FastForwardsF4RewindsAndF11HandsTheClockBack()
        {
            using (Boot b = new Boot(prepare: PlayTests.Autoload(PlayTests.Walk.Replace("|30|", "|200|"))))
            {
                b.Run(50, "key:F5@2").Run(3, "key:F5@0");
                int tick = Engine.CurrentTick;
                float time = Time.time;
                b.Run(10);
                Assert.Equal(EngineMode.Paused, Engine.Mode);
                Assert.Equal(tick, Engine.CurrentTick);
                b.Run(5, "key:F6@0");
                Assert.Equal(tick + 1, Engine.CurrentTick);
                Assert.Equal(time + 0.04f, Time.time, 4);

                // F7 is still held after the first run; the second event lets it go.
                b.Run(2, "key:F5@0");
                int resumed = Engine.CurrentTick;
                b.Run(10, "key:F7@0:99");
                Assert.True(Engine.FastForward);
                Assert.Equal(-1, Application.targetFrameRate);
                b.Run(10, "key:F7@0:1");
                Assert.False(Engine.FastForward);
                Assert.Equal(25, Application.targetFrameRate);
                Assert.Equal(resumed + 20, Engine.CurrentTick);

                b.Run(3, "key:F4@0");
                Assert.Equal(0, Engine.CurrentTick);
                Assert.Equal(new Vector3(0f, 1f, 0f), PlayTests.Player.rb.position);

                b.Run(3, "key:F11@0");
                Assert.Equal(EngineMode.Idle, Engine.Mode);
                Assert.Equal(1f / 60f, Time.captureDeltaTime);
            }
        }

        // A tick shorter than the engine's 0.02 s physics step: one F6 covers a whole step.
        [Fact]
        public void F6FromIdleStepsTheScriptPausedAndCoversAWholePhysicsStep()
        {
            using (Boot b = new Boot("Level 0-1", PlayTests.Autoload(Long.Replace("0.04", "0.01"))))
            {
                b.Run(40).Run(5, "key:F6@0");
                Assert.Equal(EngineMode.Paused, Engine.Mode);
                Assert.Equal(2, Engine.CurrentTick);
            }
        }

        [Fact]
        public void PlayToTickPausesOnTheTypedTickAndTheSpeedChoiceCapsTheFrameRate()
        {
            using (Boot b = new Boot("Level 0-1", PlayTests.Autoload(Long)))
            {
                b.Run(30).Run(5, "key:Insert@0", "click:0.25x@2");
                b.Run(60, "click:0@0", "key:Backspace@1", "type:25@2", "click:Play to Tick@3", "key:Insert@5");
                Assert.Equal(EngineMode.Paused, Engine.Mode);
                Assert.Equal(25, Engine.CurrentTick);
                b.Run(3, "key:F5@0");
                Assert.Equal(EngineMode.Playing, Engine.Mode);
                // 0.25x of 25 ticks a second.
                Assert.Equal(6, Application.targetFrameRate);
            }
        }

        // Without frame-locked playback the render cap is lifted above 1x, and the wall clock
        // paces the ticks: at 2x, four ticks of 0.5 s a second.
        [Fact]
        public void WithoutFrameLockTwiceTheSpeedPacesTheTicksByTheWallClock()
        {
            using (Boot b = new Boot("Level 0-1", PlayTests.Autoload(Long.Replace("0.04", "0.5"), "[2. Timing]\nFrame-locked playback = false\n")))
            {
                b.Run(30).Run(5, "key:Insert@0", "click:2x@2", "key:Insert@4");
                b.Run(2, "key:F5@0");
                int start = Engine.CurrentTick;
                Stopwatch clock = Stopwatch.StartNew();
                b.Run(40);
                Assert.Equal(-1, Application.targetFrameRate);
                Assert.InRange(Engine.CurrentTick - start, 1, clock.Elapsed.TotalSeconds * 4 + 2);
            }
        }

        // A seek pauses after the game has read its tick's input, and an F5 pause after the tick
        // whose frame it lands in, so either reaches tick 40 where and when the straight run does.
        [Fact]
        public void PlayToTick25ThenF5ReachesTick40AsASeekStraightThere()
        {
            string[] seek = { "key:Insert@0", "click:0@2", "key:Backspace@3", "type:25@4", "click:Play to Tick@5", "key:Insert@7", "key:F5@60" };
            Assert.Equal(AtTick40(70, seek.Take(6).Select(e => e.Replace("25", "40")).ToArray()), AtTick40(70, seek));
        }

        [Fact]
        public void AnF5PauseReachesTick40AsTheStraightRun()
        {
            Assert.Equal(AtTick40(1, "key:F5@0"), AtTick40(40, "key:F5@0", "key:F5@30", "key:F5@35"));
        }

        // Plays Long in Level 0-1 with the given events from frame 30 on, and gives x and the
        // physics clock once tick 40 has run.
        static (float, float) AtTick40(int frames, params string[] events)
        {
            using (Boot b = new Boot("Level 0-1", PlayTests.Autoload(Long)))
            {
                b.Run(30).Run(frames, events);
                SaveStateTests.Until(b, () => Engine.CurrentTick >= 40);
                Assert.Equal(40, Engine.CurrentTick);
                return (PlayTests.Player.rb.position.x, Time.fixedTime);
            }
        }

        [Fact]
        public void F10RecordsTheHeldKeysAsFramebulkLines()
        {
            using (Boot b = new Boot("Level 0-1", root => File.WriteAllText(Path.Combine(root, "BepInEx", "config", "com.tas.ultrakill.cfg"), "[2. Timing]\nhost_frametime = 0.04\n")))
            {
                b.Run(40).Run(3, "key:F10@0");
                b.Run(25, "key:F5@0", "key:W@1:20", "key:Space@6:2").Run(3, "key:F10@0");
                string[] lines = File.ReadAllLines(Path.Combine(b.ScriptDir, "recording.uktas"));
                string[] frames = lines.SkipWhile(l => l != "frames").Skip(1).ToArray();
                Assert.Contains("----------|f-----|j-----|-|0.0|0.0|2|", frames);
                Assert.Equal(20, frames.Where(l => l.Contains("|f-----|")).Sum(l => int.Parse(l.Split('|')[6])));
                Assert.Equal(EngineMode.Idle, Engine.Mode);
            }
        }

        [Fact]
        public void StoppingARecordingOntoAnExistingFileAsksFirst()
        {
            using (Boot b = new Boot("Level 0-1", root => File.WriteAllText(Path.Combine(root, "BepInEx", "config", "ULTRAKILL-TAS", "recording.uktas"), "old")))
            {
                string file = Path.Combine(b.ScriptDir, "recording.uktas");
                b.Run(40).Run(3, "key:F10@0").Run(12, "key:F5@0", "key:W@1:10").Run(3, "key:F10@0");
                Assert.Equal("old", File.ReadAllText(file));
                Assert.Equal(EngineMode.Recording, Engine.Mode);
                Assert.True(b.Shows("Overwrite"));
                b.Run(3, "click:Overwrite@0");
                Assert.Contains("|f-----|", File.ReadAllText(file));
                Assert.Equal(EngineMode.Idle, Engine.Mode);
            }
        }

        // F4 while paused plays the run again as it first played, whether or not the start waited
        // for control: at 1/60 s ticks the level timer reads the same at tick 50 and the walk ends
        // at the same place.
        [Theory]
        [InlineData("")]
        [InlineData("wait_for_control false\n")]
        public void F4WhilePausedReplaysTheRunAsItFirstPlayed(string header)
        {
            using (Boot b = new Boot("Level 0-1", PlayTests.Autoload(Long.Replace("0.04", "0.01666666667").Replace("|200|", "|60|").Replace("frames", header + "frames"))))
            {
                float[] timer = new float[2];
                Vector3[] end = new Vector3[2];
                b.Run(40).Run(1, "key:F5@0");
                for (int run = 0; run < 2; run++)
                {
                    if (run > 0) b.Run(3, "key:F4@0").Run(1, "key:F5@0");
                    SaveStateTests.Until(b, () => Engine.CurrentTick == 50);
                    timer[run] = StatsManager.Instance.seconds;
                    SaveStateTests.Until(b, () => Engine.Finished);
                    end[run] = PlayTests.Player.rb.position;
                }
                Assert.Equal(timer[0], timer[1], 3);
                Assert.Equal(end[0], end[1]);
            }
        }

        // A long pause (F6, then 3000 frozen frames) gives back the time its frames added: a walk
        // at 0.001 s ticks ends where the unpaused walk does, with the same level timer.
        [Fact]
        public void ALongPauseKeepsThePhysicsStepPhase()
        {
            Vector3[] end = new Vector3[2];
            float[] timer = new float[2];
            for (int run = 0; run < 2; run++)
                using (Boot b = new Boot("Level 0-1", PlayTests.Autoload(Long.Replace("0.04", "0.001").Replace("|90|0|200|", "|0|0|400|"))))
                {
                    b.Run(40).Run(100, "key:F5@0");
                    if (run > 0) b.Run(3000, "key:F6@0").Run(1, "key:F5@0");
                    SaveStateTests.Until(b, () => Engine.Finished, 600);
                    end[run] = PlayTests.Player.rb.position;
                    timer[run] = StatsManager.Instance.seconds;
                }
            Assert.Equal(6.4f, end[0].z, 2);
            Assert.Equal(end[0], end[1]);
            Assert.Equal(timer[0], timer[1], 3);
        }

        // Step-record: each F6 while paused appends the held keys as a one-tick line to the file.
        [Fact]
        public void StepRecordAppendsTheHeldKeysAtEachF6()
        {
            string config = "Step-record staged input = true\nAuto-save to disk = true\n";
            using (Boot b = new Boot("Level 0-1", PlayTests.Autoload(Long.Replace("|f-----|------|-|90|0|200|", "|------|------|-|0|0|5|"), config)))
            {
                b.Run(40).Run(40, "key:F5@0");
                b.Run(10, "key:W@0:8", "key:F6@3").Run(5, "key:F6@0");
                string[] frames = File.ReadAllLines(Path.Combine(b.ScriptDir, "run.uktas")).SkipWhile(l => l != "frames").Skip(1).ToArray();
                Assert.Equal(3, frames.Length);
                Assert.EndsWith("|5|", frames[0]);
                Assert.StartsWith("----------|f-----|------|", frames[1]);
                Assert.StartsWith("----------|------|------|", frames[2]);
                Assert.Equal(7, Engine.CurrentTick);
            }
        }

        // Each F6 with W held writes a tick whose input acts on the next step's frame; F5 lets the
        // last one act and ends, where the saved file played from the same frame ends too.
        [Fact]
        public void StepRecordingMovesThePlayerAsPlayingTheSavedFile()
        {
            string script = Long.Replace("----------|f-----|------|-|90|0|200|\n", "");
            float[] z = new float[2];
            for (int run = 0; run < 2; run++)
                using (Boot b = new Boot("Level 0-1", PlayTests.Autoload(script, "Step-record staged input = true\nAuto-save to disk = true\n")))
                {
                    b.Run(40).Run(20, run == 0 ? new[] { "key:W@0:11", "key:F6@0", "key:F6@5", "key:F6@10", "key:F5@15" } : new[] { "key:F5@0" });
                    Assert.True(Engine.Finished);
                    z[run] = PlayTests.Player.rb.position.z;
                    script = File.ReadAllText(Path.Combine(b.ScriptDir, "run.uktas"));
                }
            Assert.True(z[0] > 1f);
            Assert.Equal(z[0], z[1]);
        }
    }
}
