/*
 * Drives the TAS window with timed keys, clicks and typing to check how scripts are loaded
 * (autoload, the file list, F3 reload and the Last script file rule), how branch projects are
 * created, forked, renamed, switched, saved and reopened, and how the Script Editor edits, finds,
 * jumps, checks syntax, confirms overwrites and starts new scripts. With writes the plugin's .cfg
 * and the script files before boot, and assertions read the log, the screen text or the files on
 * disk.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace UltrakillTAS.Tests
{
    // Loading scripts, branch projects and the script editor, driven through the TAS window.
    public class WindowTests
    {
        const string Short = "version 1\nhost_frametime 0.01666666667\nseed 3\nframes\n----------|f-----|----|-|0|0|5|\n";
        /// <summary>
        /// No header lines, one 40-tick framebulk; branch tests expect 40 ticks from it.
        /// </summary>
        const string Long = "frames\n----------|f-----|----|-|0|0|40|\n";

        // Files given as name, text pairs: the .cfg goes to BepInEx/config, scripts to the script folder.
        static Boot With(string scene, params string[] files) => new Boot(scene, root =>
        {
            // Names and texts come in pairs, and a lone trailing name is skipped by the i + 1
            // check; Path.Combine with "" puts a .cfg straight into BepInEx/config and everything
            // else into its ULTRAKILL-TAS folder.
            for (int i = 0; i + 1 < files.Length; i += 2)
                File.WriteAllText(Path.Combine(root, "BepInEx", "config", files[i].EndsWith(".cfg") ? "" : "ULTRAKILL-TAS", files[i]), files[i + 1]);
        });

        /// <summary>
        /// Every key this file sets lives in the "[1. General]" section.
        /// </summary>
        static string Cfg(string key, string value) => "[1. General]\n" + key + " = " + value + "\n";

        [Fact]
        public void AutoloadTheWindowAndF3LoadScriptsAndABadLineIsReportedByNumber()
        {
            using (Boot b = With("Main Menu", "com.tas.ultrakill.cfg", Cfg("Autoload script", "walk.uktas"), "walk.uktas", ScriptTests.Walk, "short.uktas", Short))
            {
                b.Run(3);
                Assert.Equal(41, b.Plugin.Engine.Script.TotalTicks);
                Assert.True(b.Shows("Loaded walk.uktas (41 ticks"));

                // Opens the window and clicks the short.uktas entry in its file list at offset 12.
                b.Run(15, "key:Insert@1", "click:short.uktas@12");
                Assert.Equal(5, b.Plugin.Engine.Script.TotalTicks);
                Assert.EndsWith("short.uktas", b.Plugin.Engine.ScriptPath);

                File.WriteAllText(Path.Combine(b.ScriptDir, "short.uktas"), "frames\n----------|f-----|----|-|0|0|x|\n");
                b.Run(3, "key:F3@0");
                Assert.True(b.Shows("Error: Failed to load script: Line 2: "));
                Assert.Equal(5, b.Plugin.Engine.Script.TotalTicks);
            }
        }

        // Autoload takes the name as written; the window's Load also finds a bare name with .uktas added.
        [Theory]
        [InlineData("Autoload script", "walk.uktas", "Loaded walk.uktas (41 ticks")]
        [InlineData("Autoload script", "walk", "Autoload script not found: ")]
        [InlineData("Autoload script", "bad.uktas", "Failed to load script: Line 2: framebulk needs 7 or 8 fields")]
        [InlineData("Last script file", "walk", "Loaded walk.uktas (41 ticks")]
        [InlineData("Last script file", "nothing", "No script file found: nothing")]
        public void AScriptIsFoundByTheRulesOfItsPath(string key, string value, string logged)
        {
            using (Boot b = With("Main Menu", "com.tas.ultrakill.cfg", Cfg(key, value), "walk.uktas", ScriptTests.Walk, "bad.uktas", "frames\n----------|f-----|----|-|-|-\n"))
            {
                // Only the Last script file cases click Load; the autoload cases send a harmless
                // pointer move instead, so both kinds run the same number of frames.
                b.Run(8, "key:Insert@1", key == "Last script file" ? "click:Load@4" : "move:1,1@4");
                Assert.Contains(logged, b.Log);
            }
        }

        [Fact]
        public void BranchesTabCreatesForksRenamesSwitchesSavesAndOpensAProject()
        {
            using (Boot b = With("Level 0-1", "run.uktas", Long))
            {
                // Both names come from the project: route.uktasproj and the bridged script that
                // the engine plays.
                string proj = Path.Combine(b.ScriptDir, "route.uktasproj"), bridged = Path.Combine(b.ScriptDir, "route-bridged.uktas");
                b.Run(80, "key:Insert@1", "click:Load@3", "click:Branches@5", "click:New project from current script@7");
                Assert.True(File.Exists(proj));
                Assert.Equal(bridged, b.Plugin.Engine.ScriptPath);
                // F5 at offsets 0 and 15 plays and then pauses, so the tick lands strictly inside
                // the 40-tick script.
                b.Run(20, "key:F5@0", "key:F5@15");
                int k = b.Plugin.Engine.CurrentTick;
                Assert.InRange(k, 1, 39);

                Ui.Scroll(b, 3);
                // Forks at the paused tick, selects the new route, types "!" and renames it to
                // "Alt route!"; the bridged file then holds the fork, cut to k ticks.
                b.Run(8, "click:Fork at current time@0", "click:Alt route@2", "type:!@4", "click:Rename route@6");
                Assert.Equal(k, TasScript.Load(bridged).TotalTicks);
                // Switching back writes the full 40-tick main route into the bridged file.
                b.Run(4, "click:Switch to@0");
                Assert.Equal(40, TasScript.Load(bridged).TotalTicks);

                // Deleting the bridged file shows that opening the project rebuilds the active
                // route from the project alone.
                File.Delete(bridged);
                b.Run(8, "click:Save project@0", "click:Overwrite@3", "click:Open project@6");
                Assert.True(b.Shows("Opened " + proj));
                Assert.Equal(40, b.Plugin.Engine.Script.TotalTicks);
                BranchProject saved = BranchProject.Open(proj);
                Assert.Equal(new[] { "Main Route", "Alt route!" }, saved.Branches.Select(r => r.Name));
                Assert.Equal(k, saved.Branches[1].ForkTick);
                // The fork time matches the forked branch's total seconds to nine decimal places.
                Assert.Equal(saved.Branches[1].TotalSeconds, saved.Branches[1].ForkTime, 9);
                Assert.Equal(saved.Branches[0].Id, saved.Branches[1].ParentId);
                Assert.Equal("Main Route", saved.Active.Name);
            }
        }

        [Theory]
        [InlineData("New project from current script", null, "Load or record a script before creating a project.")]
        [InlineData("Open project", null, "Open failed: ")]
        [InlineData("Open project", "{\"Branches\":[]}", "Open failed: Project has no branches")]
        [InlineData("Open project", "stale", "active route: First")]
        public void AProjectNeedsAScriptAndAReadableFileWithBranches(string button, string project, string shown)
        {
            if (project == "stale")
            {
                // The active branch id names no branch, so the project's only branch, "First", is
                // the one expected on screen.
                UktasProjectData data = new UktasProjectData { ActiveBranchId = "gone" };
                data.Branches.Add(new UktasBranch { Id = "a", Name = "First", Script = Short });
                project = JsonUtility.ToJson(data);
            }
            // The bridged script always exists; the project file is written only when a case
            // supplies one, so the first Open case has no file to read.
            var files = new List<string> { "route-bridged.uktas", Short };
            if (project != null) files.AddRange(new[] { "route.uktasproj", project });
            using (Boot b = With("Main Menu", files.ToArray()))
            {
                b.Run(10, "key:Insert@1", "click:Branches@3", "click:" + button + "@6");
                Assert.True(b.Shows(shown));
            }
        }

        [Fact]
        public void TheEditorTypesUndoesRedoesCommentsAndSavesOverTheFileAfterConfirming()
        {
            using (Boot b = With("Main Menu", "run.uktas", Short))
            {
                string file = Path.Combine(b.ScriptDir, "run.uktas");
                b.Run(6, "key:Insert@1", "click:Script Editor@3");
                b.Run(12, "type:// hi\n@0", "key:DownArrow@2", "key:LeftCtrl+K@4", "key:LeftCtrl+Z@6", "key:LeftCtrl+Z@8", "key:LeftCtrl+Y@10");
                // The asterisk marks unsaved changes after typing and the undo and redo sequence.
                Assert.True(b.Shows("Script Editor *"));
                Assert.True(b.Shows("Ln 2, Col 1   |   7 lines"));
                b.Run(4, "key:LeftCtrl+S@0");
                Assert.True(b.Shows("OVERWRITE THIS FILE?"));
                // Ctrl+S only asks; the file keeps its old text until Overwrite is clicked.
                Assert.Equal(Short, File.ReadAllText(file));

                b.Run(4, "click:Overwrite@0");
                // The typed comment is now the file's first line, ahead of the original header.
                Assert.Equal(new[] { "// hi", "version 1", "host_frametime 0.01666666667" }, File.ReadAllLines(file).Take(3));
                Assert.True(b.Shows("Saved run.uktas."));
                Assert.False(b.Shows("Script Editor *"));
            }
        }

        [Theory]
        [InlineData("LeftCtrl+F", "seed", "Found \"seed\" at line 3.")]
        [InlineData("LeftCtrl+F", "nothing", "Not found: \"nothing\".")]
        [InlineData("LeftCtrl+G", "99", "Jumped to line 6 of 6.")]
        [InlineData("LeftCtrl+G", "x", "Type a line number (or line:column) to jump to.")]
        public void FindAndGoToReportWhereTheCaretWent(string keys, string typed, string status)
        {
            using (Boot b = With("Main Menu", "run.uktas", Short))
            {
                b.Run(6, "key:Insert@1", "click:Script Editor@3");
                b.Run(6, "key:" + keys + "@0", "key:Backspace@2", "type:" + typed + "@3", "key:Enter@4");
                Assert.True(b.Shows(status));
            }
        }

        [Theory]
        [InlineData("x", "Line 6: unknown statement 'x'", "] 6 #FF6666FF")]
        [InlineData("// x", "Syntax OK: ", "Ln 6, Col 5")]
        public void CheckSyntaxMarksTheFirstBrokenLine(string typed, string status, string mark)
        {
            using (Boot b = With("Main Menu", "run.uktas", Short))
            {
                b.Run(6, "key:Insert@1", "click:Script Editor@3");
                b.Run(6, "key:LeftCtrl+End@0", "type:" + typed + "@1", "click:Check syntax@3");
                Assert.True(b.Shows(status));
                Assert.True(b.Shows(mark));
            }
        }

        [Fact]
        public void CancelKeepsTheFileAndDontAskAgainSavesWithoutAsking()
        {
            using (Boot b = With("Main Menu", "run.uktas", Short))
            {
                string file = Path.Combine(b.ScriptDir, "run.uktas");
                b.Run(6, "key:Insert@1", "click:Script Editor@3");
                b.Run(8, "type:// a\n@0", "key:LeftCtrl+S@1", "click:Cancel@4");
                Assert.Equal(Short, File.ReadAllText(file));
                // Cancel leaves the file as it was and the editor still reports unsaved changes.
                Assert.True(b.Shows("unsaved changes"));

                b.Run(10, "key:LeftCtrl+S@0", "click:Don't ask again@3", "click:Overwrite@5", "type:// b\n@7", "key:LeftCtrl+S@8");
                Assert.Equal(new[] { "// a", "// b", "version 1" }, File.ReadAllLines(file).Take(3));
                Assert.False(b.Shows("OVERWRITE THIS FILE?"));
            }
        }

        [Fact]
        public void NewAsksBeforeDroppingUnsavedText()
        {
            using (Boot b = With("Main Menu", "run.uktas", Short))
            {
                b.Run(6, "key:Insert@1", "click:Script Editor@3");
                b.Run(6, "type:// a@0", "click:New@2");
                Assert.True(b.Shows("START A NEW SCRIPT?"));
                b.Run(4, "click:Discard changes@0");
                // Discarding opens new_script.uktas with starting text that includes
                // restart_mission, and run.uktas on disk is untouched.
                Assert.True(b.Shows("new_script.uktas"));
                Assert.True(b.Shows("restart_mission"));
                Assert.Equal(Short, File.ReadAllText(Path.Combine(b.ScriptDir, "run.uktas")));
            }
        }
    }
}
