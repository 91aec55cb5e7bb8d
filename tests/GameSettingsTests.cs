/*
 * Covers the script headers that set weapons, loadout, difficulty and fist, and how they rank
 * against the "Unlock all weapons" setting. It also covers how header errors are reported by line,
 * the per-tick determinism trace file, the fast-forward profiler, and the fist HUD dump and bridge
 * report written from the TAS window. Most tests autoplay a script through ViewTests.Autoplay;
 * TraceRows reads back and deletes the newest trace file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace UltrakillTAS.Tests
{
    // Weapons, loadout, difficulty and diagnostics.
    public class GameSettingsTests
    {
        /// <summary>
        /// Twenty ticks with no input, used as the body of scripts that only test headers.
        /// </summary>
        const string Idle = "----------|------|----|-|0|0|20|\n";

        /// <summary>
        /// Counts the entries in each of the GunControl's slots, giving one number per slot in slot
        /// order.
        /// </summary>
        static int[] Slots() => UnityEngine.Object.FindObjectOfType<GunControl>().slots.Select(s => s.Count).ToArray();

        [Fact]
        public void ScriptHeadersSetWeaponsLoadoutDifficultyAndFistInMemoryOnly()
        {
            // The headers own rev0, rev2 and sho0 but not rev1. The revolver loadout "xoi" forces
            // blue off, leaves green as if-equipped and forces red on. The arm loadout and the
            // fist header pick the knuckleblaster.
            string headers = "weapons rev0 rev2 sho0\nloadout revolver=xoi arm=ioi\ndifficulty brutal\nfist knuckleblaster\n";
            using (Boot b = ViewTests.Autoplay(Idle, headers))
            {
                b.Run(60);
                FistControl fists = UnityEngine.Object.FindObjectOfType<FistControl>();
                // Blue forced off, green (rev1) not owned, red forced on; the shotgun's blue owned.
                Assert.Equal(new[] { 1, 1, 0, 0, 0 }, Slots());
                Assert.True(b.Shows("weapon Revolver Red  (slot 1, variation 0)"));
                Assert.Equal(new[] { 0, 1 }, fists.spawnedArmNums);
                Assert.Equal(1, fists.currentVarNum);
                // The brutal header is expected to show up as difficulty 4 in PrefsManager.
                Assert.Equal(4, PrefsManager.Instance.GetInt("difficulty"));
                Assert.Equal(1, GameProgressSaver.CheckGear("sho0"));
                // The shotgun grant from the header is seen by CheckGear while the script's
                // settings are active. After F11 it reads 0 again, so the grant is not left in the
                // saved gear.
                b.Run(2, "key:F11@0");
                Assert.Equal(0, GameProgressSaver.CheckGear("sho0"));
            }
        }

        /// <summary>
        /// With unlock-all alone, every slot holds 3 entries. A weapons header takes over the slot
        /// counts even with unlock-all on, and "none" empties all five slots. In no case is arm1
        /// granted.
        /// </summary>
        [Theory]
        [InlineData("Unlock all weapons = true\n", "", new[] { 3, 3, 3, 3, 3 })]
        [InlineData("Unlock all weapons = true\n", "weapons rev0 sho1\n", new[] { 1, 1, 0, 0, 0 })]
        [InlineData("", "weapons none\n", new[] { 0, 0, 0, 0, 0 })]
        public void AWeaponsHeaderWinsOverUnlockAll(string config, string headers, int[] slots)
        {
            using (Boot b = ViewTests.Autoplay(Idle, headers, config))
            {
                b.Run(60);
                Assert.Equal(slots, Slots());
                Assert.Equal(0, GameProgressSaver.CheckGear("arm1"));
            }
        }

        /// <summary>
        /// Some problems throw while others only add a warning; the weapons case is a warning, and
        /// the player's weapons are kept.
        /// </summary>
        [Theory]
        [InlineData("loadout revolver=abc", "Line 1: loadout token 'revolver=abc': each variant must be i (IfEquipped), o (ForceOn) or x (ForceOff)")]
        [InlineData("loadout pistol=ioi", "Line 1: loadout token 'pistol=ioi' must look like <field>=<b><r><g>")]
        [InlineData("fist green", "Line 1: fist must be knuckleblaster or parry")]
        [InlineData("weapons foo", "Line 1: weapons header has no valid key; the player's current weapons are kept.")]
        [InlineData("difficulty insane", "Line 1: unknown difficulty 'insane'")]
        public void ABadSettingsHeaderIsReportedByLine(string header, string message)
        {
            string reported;
            // A fatal problem surfaces as a TasParseException and a non-fatal one in Warnings.
            // Both are gathered into one string, so each row can match its message either way.
            try { reported = string.Join("\n", TasScript.Parse(header + "\nframes\n", "bad").Warnings); }
            catch (TasParseException e) { reported = e.Message; }
            Assert.Contains(message, reported);
        }

        /// <summary>
        /// Picks the newest determinism_trace_*.csv beside the test assembly whose name sorts after
        /// since, then reads it and deletes it. The name carries a yyyyMMdd_HHmmss stamp, so
        /// ordinal order is time order and older leftover files are passed over.
        /// </summary>
        static string[] TraceRows(string since)
        {
            string dir = Path.GetDirectoryName(typeof(DeterminismTrace).Assembly.Location);
            string file = Directory.GetFiles(dir, "determinism_trace_*.csv").Where(f => string.CompareOrdinal(Path.GetFileName(f), since) > 0).Max();
            string[] rows = File.ReadAllLines(file);
            File.Delete(file);
            // The time and fixedTime columns are left out.
            return rows.Select(r => string.Join(";", r.Split(';').Where((_, i) => i != 1 && i != 2))).ToArray();
        }

        [Fact]
        public void TraceDeterminismWritesARowPerTick()
        {
            // The cutoff is one second before now, so a trace file started within the current
            // second still sorts after it.
            string since = "determinism_trace_" + DateTime.Now.AddSeconds(-1).ToString("yyyyMMdd_HHmmss");
            using (Boot b = ViewTests.Autoplay("----------|f-----|----|-|0|0|30|\n", config: "[6. Advanced]\nTrace determinism = true\n"))
            {
                b.Run(70);
                string[] rows = TraceRows(since);
                Assert.Equal("tick;playerPos;playerVel;rigidbodies;checksum;enemies;enemyChecksum;movingBodies", rows[0]);
                // The 30-tick script gives one header row and then rows 1 to 30 for ticks 0 to 29.
                Assert.Equal(Enumerable.Range(0, 30).Select(t => t.ToString()), rows.Skip(1).Select(r => r.Split(';')[0]));
                // With time and fixedTime dropped, tick 0 reads: player at 0,1,0, zero velocity
                // and one rigidbody.
                Assert.StartsWith("0;0,1,0;0,0,0;1;", rows[1]);
                // By the last tick the movingBodies column lists the Player, still at x 0 and y 1.
                Assert.Contains(";Player@0,1,", rows[30]);
            }
        }

        [Fact]
        public void TheFastForwardProfilerLogsWhileAScriptFastForwards()
        {
            // The script asks for 100000 idle ticks followed by ff. The loop runs 100 frames at a
            // time until the profiler line appears, giving up after 10 s. A tick still below
            // 100000 shows the profile was logged mid-run.
            using (Boot b = ViewTests.Autoplay("----------|------|----|-|0|0|100000|\nff\n" + Idle))
            {
                Stopwatch clock = Stopwatch.StartNew();
                while (!b.Log.Contains("FF profile: ") && clock.ElapsedMilliseconds < 10000) b.Run(100);
                Assert.Contains("frames ticked | frame ", b.Log);
                Assert.True(b.Plugin.Engine.CurrentTick < 100000);
            }
        }

        [Theory]
        [InlineData("Level 0-1", "== FistControl (found)\ncurrentVarNum: 0\ncurrentOrderNum: 0\nspawnedArmNums: 0\n", "  player: ok")]
        [InlineData("Main Menu", "== FistControl (NULL)\n== PrefsManager", "  player: not present (menu?)")]
        public void TheWindowWritesTheFistHudDumpAndTheBridgeReport(string scene, string dump, string report)
        {
            // In Level 0-1 the FistControl exists and the player is reported as ok. On the main
            // menu there is no FistControl, and the player is reported as not present.
            using (Boot b = new Boot(scene))
            {
                b.Run(6, "key:Insert@1", "click:Startup@4");
                b.Run(1, "move:400,400@0");
                // Ten scrolls of five notches, each followed by a frame, walk the Startup page
                // down to the DUMP button.
                for (int i = 0; i < 10; i++) { EngineInput.Scroll(-5); b.Run(1); }
                b.Run(3, "click:DUMP fist HUD@0");
                string file = Path.Combine(b.Root, "BepInEx", "uktas_fist_hud_dump.txt");
                Assert.True(b.Shows("Fist HUD dump written: " + file));
                // Carriage returns are stripped so that the expected "\n"-joined text matches
                // whatever line endings the dump was written with.
                Assert.Contains(dump, File.ReadAllText(file).Replace("\r", ""));

                b.Run(15, "click:Diagnostics@0", "click:Write report to log@3");
                Assert.Contains("ULTRAKILL TAS Tool - game bridge report", b.Log);
                Assert.Contains(report + "\n", b.Log);
            }
        }
    }
}
