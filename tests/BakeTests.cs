/*
 * Plays a script whose walk block is marked with bake_start and bake_end, through a booted game,
 * and checks the outcome in the log, on screen, in the player's position and in the walk.ukbake
 * file left in the script folder. Each test boots its own game through BootWith, which writes the
 * script, its config and, if given, a bake file before start-up. The tests press keys and click
 * window buttons by their labels. The last two theories call TasScript.Parse directly and need no
 * game.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace UltrakillTAS.Tests
{
    // The bake_start/bake_end blocks, the Baking card and the .ukbake cache.
    public class BakeTests
    {
        // A tick of 0.04 s holds a whole number of physics steps, so an input shows in the tick it is given.
        private const string Script =
            "version 1\nhost_frametime 0.04\nseed 42\nstart_type load_level Level 0-1\nframes\n" +
            "----------|f-----|----|-|0|0|5|\n" +
            "bake_start walk\n" +
            "----------|f-----|----|-|0|0|10|\n" +
            "----------|------|j---|-|-|-|5|\n" +
            "bake_end\n" +
            "----------|f-----|----|-|-|-|5|\n";

        /// <summary>
        /// Config text is appended under the [7. Baking] header, so keys such as "Skip baked blocks
        /// = true" land in that section. A non-null bake string is written as walk.ukbake next to
        /// the autoloaded script, so the first play finds a cache already in place.
        /// </summary>
        private static Boot BootWith(string config = "", string bake = null) => new Boot(prepare: root =>
        {
            Boot.Autoload("bk.uktas", Script, "[7. Baking]\n" + config)(root);
            if (bake != null) File.WriteAllText(Path.Combine(root, "BepInEx", "config", "ULTRAKILL-TAS", "walk.ukbake"), bake);
        });

        /// <summary>Opens the window scrolled down to the Baking card of the General tab.</summary>
        private static void ShowBakingCard(Boot b)
        {
            // Insert opens the window on frame 1, and the mouse moves to 400,400 on frame 2, so
            // the wheel event that follows scrolls the window's page. A scroll of -40 moves the
            // page down to the Baking card, so its buttons can be clicked by label.
            b.Run(3, "key:Insert@1", "move:400,400@2");
            EngineInput.Scroll(-40);
            b.Run(2);
        }

        /// <summary>
        /// Reads the position of the first NewMovement found in the scene, once per use, so each
        /// read reflects the current tick.
        /// </summary>
        private static Vector3 Player => Object.FindObjectOfType<NewMovement>().transform.position;

        [Fact]
        public void FirstPlayBakesTheBlockVerifyFindsNoDivergenceAndSkippingIsNotSubmittable()
        {
            using (Boot b = BootWith())
            {
                ShowBakingCard(b);
                // The script runs 5 + 10 + 5 + 5 = 25 ticks, and the walk block covers the 10- and
                // 5-tick lines from tick 5 to tick 20. That gives the 15 baked ticks the log
                // reports.
                b.Run(60, "key:F5@0");
                Assert.True(File.Exists(Path.Combine(b.ScriptDir, "walk.ukbake")));
                Assert.Contains("Bake: baked 'walk' (15 ticks)", b.Log);

                // The click turns verification on before F5 replays the run, so the block is
                // compared with the bake made on the first play.
                b.Run(60, "click:Verify Raw Playback@0", "key:F5@2");
                Assert.Contains("Bake verify: block 'walk' matched its bake over 15 tick(s), no divergence.", b.Log);
                Assert.True(b.Shows("[VERIFY OK] walk"));
                Vector3 end = Player;

                // The first click turns verification back off and the second turns skipping on.
                // The run jumps from tick 5 straight to tick 20, then plays the last 5 ticks to
                // end at 25. The player must end within 0.001 of where the full play left them.
                b.Run(60, "click:Verify Raw Playback@0", "click:Skip Baked Blocks@2", "key:F5@4");
                Assert.Contains("Bake: skipped block 'walk' to tick 20 (run not submittable).", b.Log);
                Assert.Contains("Run finished but is NOT SUBMITTABLE (baked block 'walk' was skipped).", b.Log);
                Assert.True(b.Shows("Run submission: BLOCKED - NOT SUBMITTABLE"));
                Assert.Equal(25, b.Plugin.Engine.CurrentTick);
                Assert.True(Vector3.Distance(end, Player) < 0.001f, end + " vs " + Player);
            }
        }

        [Fact]
        public void AChangedInputInsideTheBlockIsReportedAtItsTickAndBakedAgain()
        {
            // Verification is on from the config, so the first F5 run bakes the block and the
            // later run compares against that bake.
            using (Boot b = BootWith("Verify raw playback = true\n"))
            {
                b.Run(60, "key:F5@1");
                // The 10-tick line becomes 6 ticks of the same input plus 4 ticks of a different
                // one. The block still holds 15 ticks, but its input first differs at tick 5 + 6 =
                // 11, and that is the tick the divergence is reported at.
                File.WriteAllText(Path.Combine(b.ScriptDir, "bk.uktas"), Script.Replace(
                    "----------|f-----|----|-|0|0|10|\n", "----------|f-----|----|-|0|0|6|\n----------|-l----|----|-|0|0|4|\n"));
                b.Run(60, "key:F3@0");
                Assert.Contains("Bake verify: block 'walk' diverged from its bake at tick 11: player position off by", b.Log);
                Assert.Contains("(stale bake: the block's script changed)", b.Log);
                // Two bake lines are expected: one from the first play and one from baking again
                // after the stale bake diverged.
                Assert.Equal(2, b.Log.Split('\n').Count(l => l.Contains("Bake: baked 'walk' (15 ticks)")));
            }
        }

        [Fact]
        public void AnUnreadableBakeIsBakedAgainAndNeverSkipped()
        {
            // The cache file holds plain text rather than a bake. With skipping on, the run still
            // has to bake again and play the block normally, so it stays submittable.
            using (Boot b = BootWith("Skip baked blocks = true\n", "not a bake"))
            {
                b.Run(60, "key:F5@1");
                Assert.Contains("walk.ukbake is not usable (", b.Log);
                Assert.Contains("Bake: baked 'walk' (15 ticks)", b.Log);
                Assert.DoesNotContain("skipped block", b.Log);
                Assert.DoesNotContain("NOT SUBMITTABLE", b.Log);
            }
        }

        [Fact]
        public void EnforcedPlaybackBlocksSubmissionUntilAFreshRunWithoutIt()
        {
            // On the first F5 run there is no bake yet, so nothing is applied and the run stays
            // submittable. The second run applies the bake and is blocked. Turning the setting off
            // through the card and playing again restores a status of real inputs only.
            using (Boot b = BootWith("Enable baked playback = true\n"))
            {
                ShowBakingCard(b);
                b.Run(60, "key:F5@0");
                Assert.DoesNotContain("NOT SUBMITTABLE", b.Log);
                b.Run(60, "key:F5@0");
                Assert.Contains("Run finished but is NOT SUBMITTABLE (baked playback was applied in block 'walk').", b.Log);
                b.Run(60, "click:Enable Baked Playback@0", "key:F5@2");
                Assert.True(b.Shows("Run status: real inputs only"));
                Assert.False(b.Plugin.Clock.Bake.EnableBakedPlayback.Value);
            }
        }

        [Theory]
        [InlineData("bake_start a\nbake_start b\n", "Line 3: bake_start inside the bake block opened at line 2")]
        [InlineData("bake_end\n", "Line 2: bake_end without a matching bake_start")]
        [InlineData("bake_start a\n----------|------|----|-|-|-|1|\n", "Line 2: bake_start is never closed")]
        [InlineData("bake_start block2\nbake_end\nbake_start\nbake_end\n", "Line 4: bake block name 'block2' is already used at line 2")]
        [InlineData("bake_start a/b\n", "Line 2: bake block name 'a/b' may only use")]
        public void BakeMarkersMustPairWithoutNestingUnderOwnNames(string lines, string message)
        {
            // The messages are matched as prefixes, so the name-rule case only has to fix the
            // start of its message.
            TasParseException e = Assert.Throws<TasParseException>(() => TasScript.Parse("frames\n" + lines, "bad"));
            Assert.StartsWith(message, e.Message);
        }

        /// <summary>
        /// Each row replaces text in Script and compares the first block's hash. Splitting 10 ticks
        /// into 9 + 1 of the same input keeps the hash, and so does a change after bake_end.
        /// Changing the input on the line before bake_start, or dropping the jump inside the block,
        /// changes the hash.
        /// </summary>
        [Theory]
        [InlineData("----------|f-----|----|-|0|0|10|\n", "----------|f-----|----|-|0|0|9|\n----------|f-----|----|-|0|0|1|\n", true)]
        [InlineData("|-|-|-|5|\nbake_end\n----------|f-----|----|-|-|-|5|", "|-|-|-|5|\nbake_end\n----------|-l----|----|-|-|-|5|", true)]
        [InlineData("----------|f-----|----|-|0|0|5|\nbake_start", "----------|-l----|----|-|0|0|5|\nbake_start", false)]
        [InlineData("----------|------|j---|", "----------|------|----|", false)]
        public void TheBlockHashFollowsTheInputsUpToBakeEnd(string from, string to, bool same)
        {
            string hash = TasScript.Parse(Script, "a").BakeBlocks[0].Hash;
            Assert.Equal(same, hash == TasScript.Parse(Script.Replace(from, to), "b").BakeBlocks[0].Hash);
        }
    }
}
