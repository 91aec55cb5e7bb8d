/*
 * Draws the IMGUI cards for the trajectory overlay, coin paths, route projects, the offline video
 * renderer and the loadout helpers. On each pass a control reads a plugin setting and writes its
 * value straight back, so settings change as the user drags. Project actions go through
 * BranchProject and then give a script to _engine with SetScript or SetScriptKeepPosition. Their
 * outcome lands in _branchStatus, which the Branches card prints on later passes. Loadout helpers
 * capture through _bridge or _engine and report through _statusText and _statusIsError. Every
 * BeginCard is matched by an EndCard, including on the early return.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using UnityEngine;

namespace UltrakillTAS
{
    public sealed partial class GuiManager
    {
        /// <summary>
        /// The settings controls work even when _plugin.Trajectory is null; only the node count
        /// line needs a manager.
        /// </summary>
        private void DrawTrajectoryOptions()
        {
            TrajectoryManager trajectory = _plugin.Trajectory;
            BeginCard("Player trajectory (SAR style)");
            Hint("Sampled once per simulation tick. Hold freecam (F2), release the cursor with Left Alt, hover a node for its tick, click to scrub.");
            _plugin.TrajectoryEnabled.Value = Tog(_plugin.TrajectoryEnabled.Value, "Record and draw the path", "Draw the line V1 has travelled in the world.");
            _plugin.TrajectoryHoverHitbox.Value = Tog(_plugin.TrajectoryHoverHitbox.Value, "Show player hitbox on hover", "Draw the same box as Show player hitbox, at the tick under the path cursor.");
            _plugin.TrajectoryGradient.Value = Tog(_plugin.TrajectoryGradient.Value, "Colour by speed (green slow, yellow medium, magenta fast)", "Colour the line by how fast you were going. Off uses the single colour below.");

            GUILayout.Label("Visibility");
            // Clamping keeps a stored value outside 0-2 from selecting a choice that doesn't
            // exist: a stored 7 is shown, and saved back, as 2 (Hidden). The order of the three
            // labels fixes what 0, 1 and 2 mean.
            int visibility = Mathf.Clamp(_plugin.TrajectoryVisibilityMode.Value, 0, 2);
            visibility = ChoiceRow(visibility, new[] { "Always", "Freecam only", "Hidden" }, new[] { "Always draw the path.", "Draw it only while the freecam is on.", "Never draw it." });
            _plugin.TrajectoryVisibilityMode.Value = visibility;

            GUILayout.BeginHorizontal();
            Lbl("Line thickness", "How many parallel lines make the path (1 to 6).", GUILayout.Width(150f));
            // Rounding keeps the thickness a whole number of lines: a drag to 3.6 is stored as 4,
            // and the "0" format shows it without decimals.
            _plugin.TrajectoryThickness.Value = Mathf.Round(Slide(_plugin.TrajectoryThickness.Value, 1f, 6f, "Line thickness.", GUILayout.Width(180f)));
            GUILayout.Label(_plugin.TrajectoryThickness.Value.ToString("0"), GUILayout.Width(30f));
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            Lbl("Opacity", "How see-through the path is.", GUILayout.Width(150f));
            _plugin.TrajectoryOpacity.Value = Slide(_plugin.TrajectoryOpacity.Value, 0.10f, 1f, "Path opacity.", GUILayout.Width(180f));
            GUILayout.Label(Mathf.RoundToInt(_plugin.TrajectoryOpacity.Value * 100f) + "%", GUILayout.Width(50f));
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            Lbl("Marker every N ticks", "Draw a small cross on the path every N ticks. 0 turns markers off.", GUILayout.Width(150f));
            // The marker spacing is an integer from 0 to 60, so a drag to 12.7 stores 13. The
            // label shows 0 as "off".
            _plugin.TrajectoryMarkerEvery.Value = Mathf.RoundToInt(Slide(_plugin.TrajectoryMarkerEvery.Value, 0f, 60f, "Marker spacing in ticks.", GUILayout.Width(180f)));
            GUILayout.Label(_plugin.TrajectoryMarkerEvery.Value == 0 ? "off" : _plugin.TrajectoryMarkerEvery.Value.ToString(), GUILayout.Width(50f));
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            Lbl("Single colour (hex)", "Path colour when the speed gradient is off, as #RRGGBB.", GUILayout.Width(150f));
            _plugin.TrajectoryColor.Value = Field(_plugin.TrajectoryColor.Value, "Hex colour such as #40FF60.", GUILayout.Width(90f));
            GUILayout.EndHorizontal();

            if (trajectory != null)
            {
                Hint("Nodes recorded: " + trajectory.Count);
            }

            EndCard();
        }

        /// <summary>
        /// As with the trajectory card, the settings stay editable when _plugin.CoinPaths is null.
        /// Only the Clear action and the trail count need the manager.
        /// </summary>
        private void DrawCoinPathOptions()
        {
            CoinPathManager coinPaths = _plugin.CoinPaths;
            BeginCard("Coin paths");
            Hint("Every coin is recorded once per simulation tick. Yellow: in flight. Green: punched. Cyan: shot. Red: shot back by an enemy. Magenta: tracking an enemy. Write 'clearcoinpaths' in field 8 to wipe the paths.");
            _plugin.CoinPathEnabled.Value = Tog(_plugin.CoinPathEnabled.Value, "Record and draw coin paths", "Draw where every coin has flown. Off stops recording and drawing.");

            GUILayout.BeginHorizontal();
            Lbl("Opacity", "How see-through the coin paths are.", GUILayout.Width(150f));
            _plugin.CoinPathOpacity.Value = Slide(_plugin.CoinPathOpacity.Value, 0.10f, 1f, "Coin path opacity.", GUILayout.Width(180f));
            GUILayout.Label(Mathf.RoundToInt(_plugin.CoinPathOpacity.Value * 100f) + "%", GUILayout.Width(50f));
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            Lbl("Line thickness", "How many parallel lines make a coin path (1 to 6).", GUILayout.Width(150f));
            _plugin.CoinPathThickness.Value = Mathf.Round(Slide(_plugin.CoinPathThickness.Value, 1f, 6f, "Coin path line thickness.", GUILayout.Width(180f)));
            GUILayout.Label(_plugin.CoinPathThickness.Value.ToString("0"), GUILayout.Width(30f));
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            // Btn is evaluated before the null check, so the button is always drawn; a click with
            // no coin path manager does nothing.
            if (Btn("Clear coin paths", "Forget every recorded coin trail now.", GUILayout.Width(160f)) && coinPaths != null)
            {
                coinPaths.Clear();
            }
            GUILayout.EndHorizontal();

            if (coinPaths != null)
            {
                Hint("Trails recorded: " + coinPaths.Count);
            }

            EndCard();
        }

        /// <summary>
        /// Draws the project card, and then the route table and fork card only when a project is
        /// open. The project is read once at the top, so an action that replaces _plugin.Project
        /// during this pass shows up on the next pass.
        /// </summary>
        private void DrawBranches()
        {
            BranchProject project = _plugin.Project;
            // The default is filled in only while the field is empty, so a path the user typed is
            // never overwritten. Without a script folder, the bare file name is used.
            if (_projectPathText == string.Empty)
            {
                _projectPathText = _plugin.ScriptDirectory != null
                    ? Path.Combine(_plugin.ScriptDirectory, "route.uktasproj")
                    : "route.uktasproj";
            }

            BeginCard("Route projects (.uktasproj)");
            Hint("One project file holds many routes. The active route is compiled to <name>-bridged.uktas, which the TAS player loads.");
            GUILayout.BeginHorizontal();
            Lbl("Path", "Where the .uktasproj project file lives.", GUILayout.Width(60f));
            _projectPathText = Field(_projectPathText, "Project file path.", GUILayout.ExpandWidth(true));
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            Lbl("Author", "Who made the project.", GUILayout.Width(60f));
            _projectAuthorText = Field(_projectAuthorText, "Your name.", GUILayout.Width(160f));
            Lbl("Target level", "The level this project is for.", GUILayout.Width(90f));
            _projectLevelText = Field(_projectLevelText, "Level name.", GUILayout.Width(160f));
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            if (Btn("New project from current script", "Create a project file whose first route is the script in memory.", GUILayout.Width(220f)))
            {
                CreateProject();
            }
            if (Btn("Open project", "Open the project at the path above.", GUILayout.Width(110f)))
            {
                OpenProject();
            }
            // Btn comes first, so the Save button is always drawn, but it acts only when a project
            // is open.
            if (Btn("Save project", "Write the project file and refresh the bridged script. Asks before overwriting an existing file.", GUILayout.Width(110f)) && project != null)
            {
                // Copying the project into a local makes the delegate save the project that was
                // open at click time, even if _plugin.Project changes before RequestOverwriteSave
                // runs it.
                BranchProject toSave = project;
                RequestOverwriteSave(toSave.ProjectPath, delegate
                {
                    // The engine's current script is synced into the active route before Save and
                    // WriteBridged run, so both write the script being edited now.
                    toSave.SyncActive(_engine.Script);
                    toSave.Save();
                    toSave.WriteBridged();
                    _branchStatus = "Saved " + toSave.ProjectPath + ".";
                });
            }
            GUILayout.EndHorizontal();

            // With no project, the card is closed before returning so BeginCard and EndCard stay
            // paired, and the route and fork cards are skipped.
            if (project == null)
            {
                Hint("No project open.");
                if (_branchStatus.Length > 0)
                {
                    Hint(_branchStatus);
                }
                EndCard();
                return;
            }

            UktasBranch active = project.Active;
            Hint("Project " + project.Data.Name + "  |  active route: " + (active != null ? active.Name : "none")
                + "  |  bridged: " + Path.GetFileName(project.BridgedPath));
            EndCard();

            BeginCard("Routes");
            GUILayout.BeginHorizontal();
            GUILayout.Label("Route", _sectionStyle, GUILayout.Width(200f));
            GUILayout.Label("Ticks", _sectionStyle, GUILayout.Width(80f));
            GUILayout.Label("Time (s)", _sectionStyle, GUILayout.Width(110f));
            GUILayout.Label("vs active", _sectionStyle, GUILayout.Width(170f));
            GUILayout.EndHorizontal();

            // The route list scrolls within a fixed height of 170, which keeps the fork card in
            // place however many routes exist.
            _branchScroll = GUILayout.BeginScrollView(_branchScroll, GUILayout.Height(170));
            IList<UktasBranch> branches = project.Branches;
            for (int i = 0; i < branches.Count; i++)
            {
                UktasBranch b = branches[i];
                // Routes are matched by Id rather than by name, so the "> " marker and the missing
                // Switch button stay right even when two routes share a name. The isActive test at
                // the Switch button comes before Btn, so the active row gets no button at all.
                bool isActive = active != null && b.Id == active.Id;
                GUILayout.BeginHorizontal();
                GUILayout.Label((isActive ? "> " : "  ") + b.Name, GUILayout.Width(200f));
                GUILayout.Label(b.TotalTicks.ToString(), GUILayout.Width(80f));
                // The invariant culture keeps '.' as the decimal separator on every locale, with
                // six decimals: 12.4 s prints as "12.400000".
                GUILayout.Label(b.TotalSeconds.ToString("0.000000", CultureInfo.InvariantCulture), GUILayout.Width(110f));
                GUILayout.Label(isActive ? "active" : BranchProject.FormatDelta(project.DeltaAgainstActive(b)), GUILayout.Width(170f));
                if (!isActive && Btn("Switch to", "Make this the active route and reload the bridged script.", GUILayout.Width(90f)))
                {
                    SwitchBranch(b.Id);
                }
                GUILayout.EndHorizontal();
            }
            GUILayout.EndScrollView();
            EndCard();

            BeginCard("Fork");
            GUILayout.BeginHorizontal();
            Lbl("Fork name", "Name of the new route.", GUILayout.Width(80f));
            _forkNameText = Field(_forkNameText, "Route name.", GUILayout.Width(180f));
            if (Btn("Fork at current time", "Start a new route that keeps every frame before this tick and continues from the live game state.", GUILayout.Width(170f)))
            {
                ForkAtCurrentTime();
            }
            // The rename button appears only when a route is active. It uses the fork name field,
            // which it shares with forking.
            if (active != null && Btn("Rename route", "Give the active route the name typed here.", GUILayout.Width(110f)))
            {
                project.Rename(active.Id, _forkNameText);
            }
            GUILayout.EndHorizontal();
            Hint("Current tick " + _engine.CurrentTick + " (t = " + _engine.CurrentTime.ToString("0.000000", CultureInfo.InvariantCulture)
                + " s). Forking keeps frames before this tick and continues from the live state.");
            if (_branchStatus.Length > 0)
            {
                Hint(_branchStatus);
            }
            EndCard();
        }

        /// <summary>
        /// Starts a project from the script in the engine. The project is named after the file name
        /// without its extension ("C:\runs\level1.uktasproj" gives "level1") and takes the script's
        /// seed. The engine then reloads the active route's text, parsed under the name "bridged",
        /// with BridgedPath as its file. Exceptions from creating or parsing become a status
        /// message instead of escaping the GUI pass.
        /// </summary>
        private void CreateProject()
        {
            TasScript source = _engine.Script;
            // Without a script there is nothing to fill the first route with, so the method
            // returns before any path is resolved or any file is written.
            if (source == null)
            {
                _branchStatus = "Load or record a script before creating a project.";
                return;
            }
            string file = ResolveProjectPath(_projectPathText);
            try
            {
                int seed = source.Properties.Seed;
                _plugin.Project = BranchProject.Create(file, Path.GetFileNameWithoutExtension(file), _projectAuthorText, seed, _projectLevelText, source);
                _engine.SetScript(TasScript.Parse(_plugin.Project.Active.Script, "bridged"), _plugin.Project.BridgedPath);
                _branchStatus = "Created " + _plugin.Project.ProjectPath + ".";
            }
            catch (Exception exception)
            {
                _branchStatus = "Create failed: " + exception.Message;
            }
        }

        /// <summary>
        /// Loads the engine from the bridged file on disk through TasScript.Load, rather than from
        /// the route text held in the project. Failures become a status message.
        /// </summary>
        private void OpenProject()
        {
            string file = ResolveProjectPath(_projectPathText);
            try
            {
                _plugin.Project = BranchProject.Open(file);
                _engine.SetScript(TasScript.Load(_plugin.Project.BridgedPath), _plugin.Project.BridgedPath);
                _branchStatus = "Opened " + file + ".";
            }
            catch (Exception exception)
            {
                _branchStatus = "Open failed: " + exception.Message;
            }
        }

        /// <summary>
        /// Gives the engine's current script and the target id to BranchProject.SwitchTo, then
        /// installs the script it returns under BridgedPath. With no project open, a click does
        /// nothing and the status stays as it was.
        /// </summary>
        private void SwitchBranch(string branchId)
        {
            BranchProject project = _plugin.Project;
            if (project == null)
            {
                return;
            }
            try
            {
                TasScript script = project.SwitchTo(branchId, _engine.Script);
                _engine.SetScript(script, project.BridgedPath);
                _branchStatus = "Active route: " + project.Active.Name + ". Bridged script reloaded.";
            }
            catch (Exception exception)
            {
                _branchStatus = "Switch failed: " + exception.Message;
            }
        }

        /// <summary>
        /// The fork point is the engine's CurrentTick. Fork receives the fork name field, the
        /// engine script and that tick, and returns the new route plus, through forkedFrom, the
        /// script the engine continues with. SetScriptKeepPosition is used instead of SetScript
        /// because the fork continues from the live state at that tick.
        /// </summary>
        private void ForkAtCurrentTime()
        {
            BranchProject project = _plugin.Project;
            if (project == null)
            {
                _branchStatus = "Create or open a project first.";
                return;
            }
            try
            {
                TasScript forkedFrom;
                int keepTicks = _engine.CurrentTick;
                UktasBranch fork = project.Fork(_forkNameText, _engine.Script, keepTicks, out forkedFrom);
                _engine.SetScriptKeepPosition(forkedFrom, project.BridgedPath);
                _branchStatus = "Forked '" + fork.Name + "' at tick " + keepTicks + ". Continue recording or stepping from here.";
            }
            catch (Exception exception)
            {
                _branchStatus = "Fork failed: " + exception.Message;
            }
        }

        /// <summary>
        /// Builds a full project path from the typed text. It trims the text, falls back to
        /// "route.uktasproj" when empty, and appends ProjectExtension unless the text already ends
        /// with it (ignoring case). A relative path is placed under the script folder. For example,
        /// " level1 " becomes ScriptDirectory combined with "level1" plus ProjectExtension, while a
        /// rooted path keeps its folder.
        /// </summary>
        private string ResolveProjectPath(string text)
        {
            string file = (text ?? string.Empty).Trim();
            if (file.Length == 0)
            {
                file = "route.uktasproj";
            }
            if (!file.EndsWith(BranchProject.ProjectExtension, StringComparison.OrdinalIgnoreCase))
            {
                file += BranchProject.ProjectExtension;
            }
            if (!Path.IsPathRooted(file))
            {
                file = Path.Combine(_plugin.ScriptDirectory, file);
            }
            return file;
        }

        /// <summary>
        /// The folder and ffmpeg fields are seeded from the plugin settings the first time they are
        /// null. They are written back only when the text differs, so the settings follow each edit
        /// without being reassigned on every pass. The file name, FPS, sample and shutter choices
        /// live only in GUI fields and go to VideoRecorder.Start.
        /// </summary>
        private void DrawRecording()
        {
            VideoRecorder video = _plugin.Video;
            if (_recordDirText == null)
            {
                _recordDirText = _plugin.RecordingDirectory.Value;
            }
            if (_ffmpegText == null)
            {
                _ffmpegText = _plugin.FfmpegPath.Value;
            }

            BeginCard("Offline video renderer");
            Hint("Each frame averages sub-frame renders across the shutter. Physics is not advanced, so jumps and timings match the live run. The HUD is not in the video.");
            GUILayout.BeginHorizontal();
            Lbl("Output folder", "Folder the video is written to. Empty uses the script folder's Recordings directory.", GUILayout.Width(110f));
            _recordDirText = Field(_recordDirText, "Folder path.", GUILayout.ExpandWidth(true));
            if (_recordDirText != _plugin.RecordingDirectory.Value)
            {
                _plugin.RecordingDirectory.Value = _recordDirText;
            }
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            Lbl("File name", "Name of the video file, for example run.mp4.", GUILayout.Width(110f));
            _recordFileText = Field(_recordFileText, "File name with extension.", GUILayout.Width(260f));
            GUILayout.EndHorizontal();

            GUILayout.Label("Target video FPS");
            _recordFpsIndex = ChoiceRow(_recordFpsIndex, new[] { "30", "60", "120" }, new[] { "30 frames per second.", "60 frames per second.", "120 frames per second." });
            GUILayout.Label("Motion blur samples");
            _recordSampleIndex = ChoiceRow(
                _recordSampleIndex,
                new[] { "1x (no blur)", "4x", "8x", "16x", "32x" },
                new[] { "No motion blur: one render per video frame.", "4 sub-frames per tick. Light blur, fast.", "8 sub-frames per tick (1000 fps virtual). A good default.", "16 sub-frames per tick. Smooth blur, slower.", "32 sub-frames per tick. Smoothest, slowest." });

            GUILayout.BeginHorizontal();
            Lbl("Shutter angle", "How much of each frame the virtual shutter stays open. 180 degrees is the film look.", GUILayout.Width(110f));
            // The shutter is stored as a fraction of a full turn from 0.10 to 1, and the label
            // multiplies it by 360: 0.5 reads "180 deg", so the range is 36 to 360 degrees.
            _recordShutter = Slide(_recordShutter, 0.10f, 1f, "Shutter angle in degrees (36 to 360).", GUILayout.Width(200f));
            GUILayout.Label(Mathf.RoundToInt(_recordShutter * 360f) + " deg", GUILayout.Width(70f));
            GUILayout.EndHorizontal();

            Hint("Motion blur samples = rendered sub-frames per 0.008 s tick, with the camera interpolated between ticks (8x = 1000 fps virtual). Frames inside the shutter are averaged. 1x = no blur.");

            GUILayout.BeginHorizontal();
            Lbl("ffmpeg path", "Where ffmpeg.exe is. Empty searches the game folder, then PATH.", GUILayout.Width(110f));
            _ffmpegText = Field(_ffmpegText, "Full path to ffmpeg.exe.", GUILayout.ExpandWidth(true));
            if (_ffmpegText != _plugin.FfmpegPath.Value)
            {
                _plugin.FfmpegPath.Value = _ffmpegText;
            }
            GUILayout.EndHorizontal();

            // The setting was updated just above, so the Found/Missing line reflects the path
            // field on the same pass.
            string located = VideoRecorder.LocateFfmpeg(_plugin.FfmpegPath.Value, Paths.GameRootPath);
            Hint("ffmpeg: " + (located != null ? "Found (" + located + ")" : "Missing. Install ffmpeg or set the path above."));
            _plugin.RecordAudio.Value = Tog(_plugin.RecordAudio.Value,
                "Record audio (game sound follows game time; speakers are silent while recording)",
                "Capture the game's sound into the video. The speakers stay silent while rendering.");
            _plugin.RecordCleanRender.Value = Tog(_plugin.RecordCleanRender.Value,
                "Clean render while recording (hide TAS HUD, hitboxes, triggers, trajectory; show viewmodels)",
                "Hide every TAS overlay while the video renders, so only the game is filmed.");
            EndCard();

            BeginCard("Render");
            // While a recording runs, the card shows progress and a Stop button in place of Start.
            if (video != null && video.IsRecording)
            {
                GUILayout.Label("Frames encoded: " + video.FramesEncoded + "  (" + video.Fps + " fps, " + video.Samples + " samples)", _bodyStyle);
                if (BtnDanger("Stop Recording", "Stop rendering and finish the video file.", GUILayout.Width(160f)))
                {
                    video.Stop("stopped from the GUI");
                }
            }
            else if (BtnPrimary("Start Recording", "Start rendering the run to a video with the settings above.", GUILayout.Width(160f)) && video != null)
            {
                // An empty output folder falls back to a Recordings folder under the script
                // folder, and an empty file name falls back to "run.mp4". The choice indices
                // select the fps and sample counts from RecordFpsOptions and RecordSampleOptions.
                string folder = _plugin.RecordingDirectory.Value;
                if (string.IsNullOrEmpty(folder))
                {
                    folder = Path.Combine(_plugin.ScriptDirectory, "Recordings");
                }
                string fileName = string.IsNullOrEmpty(_recordFileText) ? "run.mp4" : _recordFileText;
                // Start reports failure by returning false, and its LastError is shown as an error
                // toast.
                if (!video.Start(Path.Combine(folder, fileName), RecordFpsOptions[_recordFpsIndex], RecordSampleOptions[_recordSampleIndex], _recordShutter))
                {
                    _plugin.Toast(video.LastError, true);
                }
            }
            // The recorder's status is shown whenever it is non-empty, recording or not, so
            // messages from a finished or failed run stay visible.
            if (video != null && video.Status != null && video.Status.Length > 0)
            {
                Hint(video.Status);
            }
            Hint("From a script: header lines record_video <file>, record_fps, blend_samples, shutter_angle (recording ends with the script). Commands: bxt_rec start [file], bxt_rec stop.");
            EndCard();
        }

        /// <summary>
        /// Formats the live weapons and loadout as two header lines, "weapons …" and "loadout …",
        /// joined by a newline. On failure, text holds the bridge's error, or a generic message
        /// when the bridge gave none, so callers can show text either way.
        /// </summary>
        private bool TryBuildLoadoutText(out string text)
        {
            List<string> weapons;
            Dictionary<string, string> loadout;
            if (!_bridge.TryCaptureLoadout(out weapons, out loadout))
            {
                text = string.IsNullOrEmpty(_bridge.LastError) ? "Loadout capture failed." : _bridge.LastError;
                return false;
            }

            text = "weapons " + TasScript.FormatWeapons(weapons) + "\nloadout " + TasScript.FormatLoadout(loadout);
            return true;
        }

        private void DumpFistHud()
        {
            string path = FistHudDump.Write(_bridge);
            _statusText = "Fist HUD dump written: " + path;
            _statusIsError = false;
        }

        /// <summary>
        /// On failure, the error goes to the status line and the clipboard and _loadoutText are
        /// left unchanged.
        /// </summary>
        private void CopyLoadout()
        {
            string text;
            if (!TryBuildLoadoutText(out text))
            {
                _statusText = text;
                _statusIsError = true;
                return;
            }

            _loadoutText = text;
            GUIUtility.systemCopyBuffer = text;
            _statusText = "Loadout copied: paste into the script header.";
            _statusIsError = false;
        }

        /// <summary>
        /// After the engine writes the captured loadout into the header, the preview is rebuilt
        /// from the script's properties, so it shows what was stored rather than a fresh capture.
        /// The autosave comes last, after the header has changed.
        /// </summary>
        private void WriteLoadoutToScript()
        {
            string message;
            if (!_engine.CaptureLoadoutIntoScript(out message))
            {
                _statusText = message;
                _statusIsError = true;
                return;
            }

            TasProperties properties = _engine.Script.Properties;
            _loadoutText = "weapons " + TasScript.FormatWeapons(properties.Weapons) + "\nloadout " + TasScript.FormatLoadout(properties.Loadout);
            _statusText = "Loadout written to the script header.";
            _statusIsError = false;
            _engine.AutoSaveIfEnabled();
        }
    }
}
