/*
 * Plays scripts that start recording through a record_video header, record_video and
 * record_video_stop statements, or a command in a framebulk's last field, then inspects the result
 * in the Recordings folder under the script folder with ffprobe. Tests that succeed check codecs,
 * frame size and frame count. Tests that fail check the logged reason and that no file was left
 * behind. ffmpeg and ffprobe must be on PATH; one case hides them by swapping PATH and restores it
 * afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using Xunit;

namespace UltrakillTAS.Tests
{
    // Video recording through ffmpeg.
    public class VideoTests
    {
        /// <summary>
        /// The line ends in "|" before its newline, so a command appended after trimming the
        /// newline becomes the framebulk's eighth field.
        /// </summary>
        const string Walk = "----------|f-----|----|-|0|0|30|\n";

        /// <summary>ffprobe's answer for the given stream entries, one stream a line.</summary>
        static string Probe(string file, string entries)
        {
            // csv with p=0 prints each stream as one line of comma-separated values with no
            // section prefix, such as "aac,audio".
            var info = new ProcessStartInfo("ffprobe", "-v error -show_entries stream=" + entries + " -of csv=p=0 \"" + file + "\"")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            using (Process p = Process.Start(info))
            {
                // Reading all output before WaitForExit keeps a full output pipe from blocking the
                // child process.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                // Removing "\r" lets the expected "\n"-joined strings match on every platform.
                return output.Trim().Replace("\r", "");
            }
        }

        static string Recordings(Boot b) => Path.Combine(b.ScriptDir, "Recordings");

        [Fact]
        public void ARecordVideoHeaderWritesAnMp4WithTheAudioMuxedIn()
        {
            using (Boot b = ViewTests.Autoplay(Walk, "record_video run.mp4\n"))
            {
                // 80 frames are more than the 30-tick script needs, so playback has ended and the
                // recording has closed by this point.
                b.Run(80);
                Assert.False(b.Plugin.Video.IsRecording);
                string mp4 = Path.Combine(Recordings(b), "run.mp4");
                Assert.Equal("h264,video,1920,1080\naac,audio", Probe(mp4, "codec_name,codec_type,width,height"));
                // The mp4 must be the only file left in the folder once the audio has been muxed
                // in.
                Assert.Equal(new[] { mp4 }, Directory.GetFiles(Recordings(b)));
                Assert.Contains("Recording saved (" + b.Plugin.Video.FramesEncoded + " frames, TAS stopped).", b.Log);
            }
        }

        [Fact]
        public void RecordVideoStatementsFilmOnlyTheTicksBetweenThem()
        {
            // 10 ticks, then recording starts, 20 ticks, then recording stops, then 10 more ticks:
            // 40 ticks in all.
            string frames = "----------|f-----|----|-|0|0|10|\nrecord_video part.mp4\n----------|f-----|----|-|0|0|20|\n" +
                "record_video_stop\n----------|f-----|----|-|0|0|10|\n";
            using (Boot b = ViewTests.Autoplay(frames, config: "[Recording]\nRecord audio = false\n"))
            {
                b.Run(80);
                Assert.Equal(40, b.Plugin.Engine.CurrentTick);
                string[] stream = Probe(Path.Combine(Recordings(b), "part.mp4"), "codec_type,nb_frames").Split(',');
                // No audio stream, and the 20 ticks between the markers (plus the opening frame) at 60 fps.
                Assert.Equal("video", stream[0]);
                // 20 ticks between the markers, plus possibly the opening frame, gives 20 or 21
                // frames.
                Assert.InRange(int.Parse(stream[1]), 20, 21);
            }
        }

        [Theory]
        [InlineData("record_video ../../run.mp4\n", "", false, "record_video must name a file inside the Recordings folder.")]
        [InlineData("", "bxt_rec go", false, "bxt_rec takes start [filename] or stop.")]
        [InlineData("", "start_recording", false, "start_recording needs a filename.")]
        [InlineData("record_video run.mp4\n", "", true, "ffmpeg not found. Set its path in the Recording tab.")]
        public void ARecordingThatCannotStartSaysWhyAndWritesNothing(string headers, string command, bool hideFfmpeg, string message)
        {
            // PATH is saved first and restored in the finally block, so later tests can still find
            // ffmpeg even if an assertion fails.
            string path = Environment.GetEnvironmentVariable("PATH");
            if (hideFfmpeg) Environment.SetEnvironmentVariable("PATH", "/nonexistent");
            try
            {
                // When command is empty the framebulk line is unchanged; otherwise the command
                // fills its eighth field.
                using (Boot b = ViewTests.Autoplay(Walk.TrimEnd('\n') + command + "\n", headers))
                {
                    b.Run(70);
                    Assert.Contains(message, b.Log);
                    Assert.False(b.Plugin.Video.IsRecording);
                    // The check passes when the Recordings folder is missing or empty.
                    Assert.False(Directory.Exists(Recordings(b)) && Directory.GetFiles(Recordings(b)).Length > 0);
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        [Fact]
        public void TheRecordingTabNeedsALoadedScript()
        {
            // A Boot with no script, so the Recording tab has nothing to film.
            using (Boot b = new Boot())
            {
                b.Run(6, "key:Insert@1", "click:Recording@4");
                b.Run(1, "move:400,400@0");
                // Ten small scrolls, each followed by a frame, move the tab down until Start
                // Recording can be clicked.
                for (int i = 0; i < 10; i++) { EngineInput.Scroll(-5); b.Run(1); }
                b.Run(3, "click:Start Recording@0");
                Assert.True(b.Shows("Load a script before recording."));
                Assert.False(b.Plugin.Video.IsRecording);
            }
        }
    }
}
