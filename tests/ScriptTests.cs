/*
 * Checks that TasScript turns script text into the right tick count and header properties, and
 * that saving and loading gives back the same ticks and the same serialized text. It also checks
 * that a malformed line throws TasParseException with a message that begins with the line's
 * number. A header with an empty value must survive a serialize-then-parse cycle.
 */
using System.IO;
using Xunit;

namespace UltrakillTAS.Tests
{
    // Load a script, through TasScript as the engine loads it.
    public class ScriptTests
    {
        /// <summary>
        /// Header lines, then two framebulks of 30 and 10 ticks with a seed statement between them
        /// and an echo command in the last field; WindowTests loads this same text and expects the
        /// same 41 ticks.
        /// </summary>
        public const string Walk =
            "version 1\nhost_frametime 0.01666666667\nseed 42\nstart_type load_level Level 0-1\nframes\n" +
            "----------|f-----|----|-|90|0|30|\n" +
            "seed 7\n" +
            "j---------|------|j---|-|-|-|10|echo hi\n";

        [Fact]
        public void ParsesSavesAndReloadsTheSameTicks()
        {
            TasScript script = TasScript.Parse(Walk, "walk");
            Assert.Equal(41, script.TotalTicks);
            Assert.Equal(42, script.Properties.Seed);
            Assert.Equal(TasStartType.LoadLevel, script.Properties.StartType);

            // The same temp file name is used on every run, so each run overwrites the last run's
            // file.
            string path = Path.Combine(Path.GetTempPath(), "uktas-roundtrip.uktas");
            script.Save(path);
            TasScript again = TasScript.Load(path);
            Assert.Equal(script.TotalTicks, again.TotalTicks);
            // Comparing the serialized text checks everything Serialize writes, not just the tick
            // count.
            Assert.Equal(script.Serialize(), again.Serialize());
        }

        /// <summary>
        /// Each case gives script text and the start of the expected message; the bake_start case
        /// only requires the message to begin with "Line".
        /// </summary>
        [Theory]
        [InlineData("frames\n----------|f-----|----|-|-|-|0|\n", "Line 2: frames (field 7)")]
        [InlineData("host_frametime 5\nframes\n", "Line 1: host_frametime must be between")]
        [InlineData("frames\n----------|f-----|----|-|-|-\n", "Line 2: framebulk needs 7 or 8 fields")]
        [InlineData("frames\nbake_start a\n----------|------|----|-|-|-|1|\n", "Line")]
        public void AMalformedLineIsReportedByNumber(string text, string message)
        {
            TasParseException e = Assert.Throws<TasParseException>(() => TasScript.Parse(text, "bad"));
            Assert.StartsWith(message, e.Message);
        }

        [Fact]
        public void AHeaderWithAnEmptyValueStillLoadsAfterSaving()
        {
            TasScript script = TasScript.Parse("foo:\nframes\n----------|------|----|-|-|-|1|\n", "empty");
            // The test passes if this parse does not throw; the header was written back as "foo:"
            // with nothing after it.
            TasScript.Parse(script.Serialize(), "saved");
        }
    }
}
