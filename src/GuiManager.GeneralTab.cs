/*
 * Draws the General tab of the tool's in-game IMGUI window and the window frame that hosts every
 * tab. DrawWindowContents runs once per GUI event: it resets the tooltip state, draws the tab
 * toolbar, then either a pending confirmation or the selected tab's page, then the status bar, the
 * shortcuts popup and the tooltip. The General page is a stack of cards that read and write the
 * engine, the clock, the savestate store, the bake manager and the plugin's config entries
 * directly during drawing, so a value changed in one pass shows up in the next. Script paths typed
 * by the user are resolved against the script folder before loading or saving.
 */
using System;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace UltrakillTAS
{
    // IMGUI user interface, built in code. Nothing to import, nothing to style.
    public sealed partial class GuiManager
    {
        #region Window

        // Window content. Called between GUI.Window begin and end.
        private void DrawWindowContents()
        {
            // The mouse position is stored on every event, but the tooltip text is cleared only at
            // the start of a Repaint pass, so only a tip set later in that same pass reaches
            // DrawTooltip at the end of this method.
            Event evt = Event.current;
            _tipWindowMouse = evt.mousePosition;
            if (evt.type == EventType.Repaint)
            {
                _tipText = null;
            }

            // The shortcuts popup locks the rest of the window while it is open.
            bool previousEnabled = GUI.enabled;
            // Setting GUI.enabled to false greys out every control drawn until the saved value is
            // put back after the status bar; the shortcuts popup is drawn after that restore, so
            // it stays usable.
            if (_shortcutsOpen) GUI.enabled = false;

            DrawToolbar();
            // The tooltip clip area can only be measured during Repaint, when GetLastRect holds
            // the toolbar's real rectangle.
            if (evt.type == EventType.Repaint)
            {
                Rect contentArea = GUILayoutUtility.GetLastRect();
                // The clip runs from the bottom of the toolbar down the full window width, with 30
                // pixels taken off the bottom and the height kept at zero or more. Example: a
                // 500-high window whose toolbar ends at 60 gives a clip 410 high.
                _tipClip = new Rect(0f, contentArea.yMax, _windowRect.width, Mathf.Max(0f, _windowRect.height - contentArea.yMax - 30f));
            }

            // While a confirmation is pending it takes the place of the whole tab page; the
            // toolbar and status bar still draw.
            if (_confirmAction != null)
            {
                DrawConfirm();
            }
            else
            {
                if (_tab != TabScriptEditor)
                {
                    // Leaving the Script Editor tab clears this flag on every pass spent on
                    // another tab.
                    _editorTabWasActive = false;
                }
                // Every tab except the Script Editor is wrapped in a scroll view, and each tab
                // keeps its own scroll position in _tabScroll, indexed by the tab number.
                bool scrollPage = _tab != TabScriptEditor;
                if (scrollPage)
                {
                    _tabScroll[_tab] = GUILayout.BeginScrollView(_tabScroll[_tab], false, false, GUIStyle.none,
                        GUI.skin.verticalScrollbar,
                        GUILayout.ExpandHeight(true));
                    // Marks that tooltips are now drawn from inside a scroll view; it is cleared
                    // again as soon as the view ends.
                    _tipClipActive = true;
                }
                switch (_tab)
                {
                    case TabGeneral: DrawGeneral(); break;
                    case TabScriptEditor: DrawTextEditorTab(); break;
                    case TabFrameEditor: DrawFrameEditorTab(); break;
                    case TabStartup: DrawStartup(); break;
                    case TabKeybinds: DrawKeybinds(); break;
                    // The Overlays tab stacks three separate option blocks on one scrolling page.
                    case TabOverlays: DrawOverlays(); DrawTrajectoryOptions(); DrawCoinPathOptions(); break;
                    case TabBranches: DrawBranches(); break;
                    case TabRecording: DrawRecording(); break;
                    case TabOptimizer: DrawOptimizerTab(); break;
                    // Any tab index not matched above falls through to the diagnostics page.
                    default: DrawDiagnostics(); break;
                }
                if (scrollPage)
                {
                    GUILayout.EndScrollView();
                    _tipClipActive = false;
                }
            }

            // The status bar is drawn on every pass, under either the confirmation or the tab
            // page.
            GUILayout.Label(_cachedWindowStatus, _statusBarStyle);
            GUI.enabled = previousEnabled;

            if (_shortcutsOpen)
            {
                // Any tooltip set by controls under the open popup is dropped, so only the popup's
                // own tips can show.
                _tipText = null;
                DrawShortcutsPopup();
            }

            DrawTooltip();

            // Only the title bar strip drags the window, never the whole surface,
            // so scroll views keep working even while a drag could otherwise start.
            GUI.DragWindow(new Rect(0f, 0f, 10000f, 34f));
        }

        private void DrawToolbar()
        {
            GUILayout.BeginHorizontal();

            for (int i = 0; i < TabLabels.Length; i++)
            {
                // The Script Editor tab label gains a trailing asterisk while the editor buffer
                // has unsaved changes.
                string label = (i == TabScriptEditor && _editor.Buffer.Modified) ? TabLabels[i] + " *" : TabLabels[i];
                if (GUILayout.Button(label, i == _tab ? _tabActiveStyle : _tabStyle))
                {
                    // Clicking a tab only changes _tab; the new page is drawn from the next GUI
                    // pass on.
                    _tab = i;
                }
                Tip(TabTips[i]);
            }
            GUILayout.FlexibleSpace();

            if (Btn("Save config", "Write every plugin setting (keybinds, overlays, startup) to the BepInEx config file now.", GUILayout.Width(96f)))
            {
                // Writes the BepInEx config file on demand; the values themselves are already set
                // on their config entries as each control changes them.
                _plugin.ConfigFile.Save();
            }

            GUILayout.EndHorizontal();
            GUILayout.Space(6f);
        }

        // One single-choice row: the selected entry lights up, every label
        // carries the tooltip of its own entry.
        private int ChoiceRow(int selected, string[] labels, string[] tips, float width = 0f)
        {
            // When no button is pressed the incoming selection is returned unchanged, so callers
            // can compare the result with what they passed to detect a change.
            int result = selected;
            GUILayout.BeginHorizontal();
            for (int i = 0; i < labels.Length; i++)
            {
                // A missing tips array, or one shorter than the labels, gives those entries no
                // tooltip. A width of zero makes the buttons share the row's width.
                bool pressed = BtnChoice(i == selected, labels[i], tips != null && i < tips.Length ? tips[i] : null,
                    width > 0f ? GUILayout.Width(width) : GUILayout.ExpandWidth(true));
                if (pressed) result = i;
            }
            GUILayout.EndHorizontal();
            return result;
        }

        #endregion

        #region Tabs

        /// <summary>
        /// The cards are drawn top to bottom in this order; DrawTransportCard also draws the Step
        /// studio card right after itself.
        /// </summary>
        private void DrawGeneral()
        {
            DrawTransportCard();
            DrawScriptFileCard();
            DrawClockCard();
            DrawStartupOnPlayCard();
            DrawNoRefreshCard();
            DrawBakingCard();
            DrawSavestateCard();
        }

        // Play with no script loaded only shows a message; the game is not paused.
        private void PressPlayPause()
        {
            // The message path is taken only when the engine is idle and holds no script; in every
            // other mode the press goes to TogglePause.
            if (_engine.Mode == EngineMode.Idle && _engine.Script == null)
            {
                ShowNoScriptMessage();
                return;
            }
            _engine.TogglePause();
        }

        private void ShowNoScriptMessage()
        {
            _statusText = "No script is loaded, so there is nothing to play. Load one (Script file box below), write one in the Script Editor tab, or press Record. The game was not paused.";
            _statusIsError = true;
            _plugin.Toast("No script loaded: nothing to play. The game was not paused.", true);
        }

        private void DrawTransportCard()
        {
            BeginCard("Transport");

            GUILayout.BeginHorizontal();

            // Playing shows Pause; Standalone shows Resume or Pause from the clock's paused flag;
            // every other mode shows Play.
            string playLabel = _engine.Mode == EngineMode.Playing ? "Pause"
                             : _engine.Mode == EngineMode.Standalone ? (_time.Paused ? "Resume" : "Pause") : "Play";
            if (BtnPrimary(playLabel, "Play starts the script from the start, or resumes if paused (F5). While it plays this button is Pause and stops at the current tick; after the script has finished, Play starts it again from the start. While recording, F5 runs / pauses the recording. With no script loaded this only shows a message.",
                GUILayout.Width(100f)))
            {
                PressPlayPause();
            }

            bool transportEnabled = GUI.enabled;
            // Step, Rewind and Stop work only while the engine is active, and the previous enabled
            // state is restored afterwards so an outer lock, such as the open shortcuts popup,
            // still holds.
            GUI.enabled = transportEnabled && _engine.IsActive;
            if (Btn("Step frame", "Advance exactly one tick while paused (F6).", GUILayout.Width(100f)))
            {
                _engine.Step();
            }
            if (Btn("Rewind", "Go back to tick 0 and restore the state captured when Play started (F4).", GUILayout.Width(80f)))
            {
                _engine.Rewind();
            }
            if (Btn("Stop", "Stop the run and give the game its own clock back (F11).", GUILayout.Width(70f)))
            {
                _engine.Stop();
            }
            GUI.enabled = transportEnabled;

            // Only one of the two buttons is drawn, chosen by whether a recording is running;
            // pressing either one calls the same toggle.
            if (_engine.Mode == EngineMode.Recording
                ? BtnDanger("Stop recording", "Stop recording and save the script (F10). Asks first if that would overwrite an existing file.", GUILayout.Width(120f))
                : Btn("Record", "Start recording what you do (F10; starts paused, F5 runs). With a script loaded it records into that script, otherwise into a new one.", GUILayout.Width(120f)))
            {
                _engine.ToggleRecording();
            }
            bool fastForward = _engine.FastForward;
            if (BtnChoice(fastForward, fastForward ? "FF: on" : "FF: off", "Fast-forward: run the script as fast as the PC allows (hold F7 for a quick burst).", GUILayout.Width(80f)))
            {
                _engine.ToggleFastForward();
            }

            GUILayout.EndHorizontal();

            GUILayout.Space(4f);
            GUILayout.BeginHorizontal();
            Lbl("Playback speed", "Wall-clock speed only. The tick length and the physics stay identical, so the run result never changes.", GUILayout.Width(100f));
            for (int i = 0; i < PlaybackSpeeds.Length; i++)
            {
                // The speeds are compared with a 0.001 tolerance because floating-point values set
                // from the list may not match it exactly.
                bool selected = System.Math.Abs(_engine.PlaybackSpeed - PlaybackSpeeds[i]) < 0.001;
                if (BtnChoice(selected, PlaybackSpeeds[i].ToString("0.##") + "x", "Play at " + PlaybackSpeeds[i].ToString("0.##") + "x real time.", GUILayout.Width(56f)))
                {
                    _engine.SetPlaybackSpeed(PlaybackSpeeds[i]);
                }
            }
            GUILayout.EndHorizontal();

            EndCard();

            // The studio card is drawn after this card has been closed, so it appears as its own
            // card directly below.
            DrawStudioCard();
        }

        private void DrawScriptFileCard()
        {
            BeginCard("Script file");

            GUILayout.BeginHorizontal();
            _pathText = Field(_pathText, "Path of the .uktas / .hltas file. Relative names are looked up in the script folder.");
            if (Btn("Load", "Read this file into the tool. If the file does not exist, nothing happens and the game is not paused.", GUILayout.Width(65f)))
            {
                LoadScriptFromPath(_pathText);
            }
            if (Btn("Save", "Write the script in memory to this file (relative names go to the script folder). Asks before overwriting an existing file.", GUILayout.Width(65f)))
            {
                SaveScriptToPathText();
            }
            if (Btn("New", "Create a fresh empty script in memory (nothing is written until you save). Relative names go to the script folder.", GUILayout.Width(60f)))
            {
                _engine.NewScript(_pathText);
                // The text field takes the engine's path only when NewScript produced one;
                // otherwise the typed text stays.
                if (!string.IsNullOrEmpty(_engine.ScriptPath)) _pathText = _engine.ScriptPath;
                RememberScriptPath();
            }
            GUILayout.EndHorizontal();

            Lbl("Scripts in " + _plugin.ScriptDirectory, "Every .uktas and .hltas file in the script folder and its examples subfolder. Click a name to load it.");
            _fileScroll = GUILayout.BeginScrollView(_fileScroll, GUILayout.Height(92f));
            DrawFileButtons(_files);
            // The empty-folder hint refers only to the main list; examples get their own heading
            // only when there are any.
            if (_files.Length == 0)
            {
                Hint("(no .uktas or .hltas files yet)");
            }
            if (_exampleFiles.Length > 0)
            {
                Hint("examples");
                DrawFileButtons(_exampleFiles);
            }
            GUILayout.EndScrollView();

            StatusLine();
            EndCard();
        }

        private void DrawFileButtons(string[] files)
        {
            for (int i = 0; i < files.Length; i++)
            {
                GUILayout.BeginHorizontal();
                if (Btn(Path.GetFileName(files[i]), "Load " + files[i], GUILayout.Width(250f)))
                {
                    _pathText = files[i];
                    LoadScriptFromPath(files[i]);
                }
                if (Btn("Edit", "Open this file in the Script Editor tab.", GUILayout.Width(50f)))
                {
                    OpenInTextEditor(files[i]);
                }
                GUILayout.Label(files[i], _hintStyle);
                GUILayout.EndHorizontal();
            }
        }

        private void SaveScriptToPathText()
        {
            // The target is resolved before the overwrite check, so the question and the write
            // both use the same full path.
            string target = _plugin.ResolveScriptSavePath(_pathText);
            RequestOverwriteSave(target, delegate
            {
                // The path field and the remembered path change only when SaveScript reports
                // success; a failed or declined save leaves them as typed.
                if (_engine.SaveScript(target))
                {
                    _pathText = target;
                    RememberScriptPath();
                }
            });
        }

        // Resolves a typed path like Load does (full path, path relative to the script
        // folder, or a script named without its .uktas extension), without loading
        // anything. Returns null when no existing script file fits.
        private string ResolveScriptPath(string path)
        {
            try
            {
                // Surrounding spaces and double quotes are stripped, so a path pasted with quotes
                // still resolves; an empty or null input gives null at once.
                string candidate = (path ?? string.Empty).Trim().Trim('"');
                if (candidate.Length == 0) return null;
                if (Path.IsPathRooted(candidate))
                {
                    return File.Exists(candidate) ? candidate : null;
                }
                // A relative name is tried first inside the script folder, then with .uktas added
                // when it has no extension, and last relative to the process's working directory.
                // Example: typing 1-1 finds ScriptDirectory/1-1, or else
                // ScriptDirectory/1-1.uktas.
                string inScriptFolder = Path.Combine(_plugin.ScriptDirectory, candidate);
                if (File.Exists(inScriptFolder)) return inScriptFolder;
                if (!Path.HasExtension(candidate) && File.Exists(inScriptFolder + ".uktas"))
                {
                    return inScriptFolder + ".uktas";
                }
                if (File.Exists(candidate)) return Path.GetFullPath(candidate);
            }
            catch (Exception)
            {
            }
            return null;
        }

        // Loads a typed path when it names an existing script file. Otherwise it only
        // reports that, and the game is not paused.
        private bool LoadScriptFromPath(string path)
        {
            string resolved = ResolveScriptPath(path);
            if (resolved == null)
            {
                // An empty or null input is shown as a placeholder so the message never ends in a
                // blank.
                string shown = string.IsNullOrEmpty(path) ? "(no path typed)" : path;
                _statusText = "No script file found at: " + shown + "  Nothing was loaded and the game was not paused.";
                _statusIsError = true;
                _plugin.Toast("No script file found: " + shown + ". Nothing was loaded; the game was not paused.", true);
                return false;
            }
            // The field is set to the resolved full path before loading, so it shows that path
            // even if LoadScript then fails.
            _pathText = resolved;
            if (!_engine.LoadScript(resolved, true))
            {
                return false;
            }
            // Reset to -1 only after a successful load, together with remembering the path.
            _lastSyncedTick = -1;
            RememberScriptPath();
            return true;
        }

        private void DrawClockCard()
        {
            BeginCard("Clock");

            GUILayout.BeginHorizontal();
            Lbl("host_frametime", "Virtual seconds per tick. 0.008 is 125 ticks per second, ULTRAKILL's native physics step.", GUILayout.Width(100f));
            _frametimeText = Field(_frametimeText, "Seconds per tick, for example 0.008.", GUILayout.Width(100f));
            // Each button hands a string to ApplyFrametime, the same route as the typed text, so
            // presets and typed values are handled alike.
            if (Btn("Apply", "Use the typed value as the tick length.", GUILayout.Width(60f))) ApplyFrametime(_frametimeText);
            if (Btn("125 fps (native)", "0.008 s per tick: one native physics step. The default.", GUILayout.Width(115f))) ApplyFrametime("0.008");
            if (Btn("250 fps", "0.004 s per tick.", GUILayout.Width(70f))) ApplyFrametime("0.004");
            if (Btn("500 fps", "0.002 s per tick.", GUILayout.Width(70f))) ApplyFrametime("0.002");
            if (Btn("1000 fps", "0.001 s per tick.", GUILayout.Width(75f))) ApplyFrametime("0.001");
            GUILayout.EndHorizontal();

            // GUI.changed is saved and cleared so the next flag read reflects the slider alone;
            // then the saved flag is combined back in so outer code still sees earlier changes.
            bool changedBeforeSlide = GUI.changed;
            GUI.changed = false;
            float frametime = Slide((float)_time.HostFrametime, 0.001f, 0.05f, "Drag to change the tick length (0.001 to 0.05 seconds).");
            bool sliderDragged = GUI.changed;
            GUI.changed = changedBeforeSlide || sliderDragged;
            // A dragged value is rounded to five decimals: 0.0083337 becomes 0.00833. An untouched
            // slider keeps the clock as it is, so 0.01666667 stays.
            if (frametime != (float)_time.HostFrametime) frametime = Mathf.Round(frametime * 100000f) / 100000f;
            // Only a drag that moves the value by more than 0.000001 updates the clock, the
            // saved default and the text field together.
            if (sliderDragged && System.Math.Abs(frametime - (float)_time.HostFrametime) > 0.000001f)
            {
                // A real drag updates the live clock, the saved default and the text field
                // together, so all three show the same rounded value.
                _time.SetHostFrametime(frametime);
                _plugin.DefaultHostFrametime.Value = (float)frametime;
                _frametimeText = frametime.ToString("0.######", CultureInfo.InvariantCulture);
                // Keep the loaded script's own clock header in step.
                if (_engine.Script != null)
                {
                    // The script header takes the clock's value after SetHostFrametime, and the
                    // timeline is invalidated so derived timing is rebuilt with the new tick
                    // length.
                    _engine.Script.Properties.HostFrametime = _time.HostFrametime;
                    _engine.Script.InvalidateTimeline();
                }
            }

            Hint(_cachedClock);

            GUILayout.Space(2f);
            GUILayout.Label(_cachedProgress);
            Hint(_cachedMode);
            Hint(_cachedStatusDetail);

            EndCard();
        }

        private void DrawStartupOnPlayCard()
        {
            BeginCard("Startup on Play");

            int selected = 0;
            // A null config value counts as script, and case and spaces are ignored; a value
            // matching no entry leaves the first button selected without rewriting the config.
            string currentMode = (_plugin.PlayStartMode.Value ?? "script").Trim().ToLowerInvariant();
            for (int i = 0; i < StartValues.Length; i++)
            {
                if (StartValues[i] == currentMode) selected = i;
            }
            int chosen = ChoiceRow(selected, StartLabels, StartTips, 0f);
            // The config is written only when the user picks a different entry, not on every pass.
            if (chosen != selected)
            {
                _plugin.PlayStartMode.Value = StartValues[chosen];
            }

            // The toggle is drawn on every pass and its return value written straight back to the
            // config entry.
            _plugin.RestartLevelOnPlay.Value = Tog(_plugin.RestartLevelOnPlay.Value, "Restart Level on Play (overrides the choice above)", "Every Play reloads the current mission first, whatever the buttons above say.");

            GUILayout.BeginHorizontal();
            Lbl("level", "Scene name used by 'Load level', for example 1-1. Empty uses the script header.", GUILayout.Width(40f));
            _plugin.PlayStartLevel.Value = Field(_plugin.PlayStartLevel.Value, "Scene to load before frame 1 when 'Load level' is chosen.", GUILayout.Width(220f));
            Lbl("state slot", "Savestate slot restored before frame 1 when 'Load savestate' is chosen.", GUILayout.Width(65f));
            // The slot is clamped to 0 to 9, so typing 12 stores 9 and typing -3 stores 0.
            _plugin.PlayStartStateSlot.Value = Mathf.Clamp(IntField(_plugin.PlayStartStateSlot.Value, 40, "Savestate slot restored before frame 1 when Load savestate is chosen."), 0, 9);
            GUILayout.EndHorizontal();

            EndCard();
        }

        private void DrawNoRefreshCard()
        {
            BeginCard("Fast-forward (NoRefresh)");

            _plugin.UseNorefresh.Value = Tog(_plugin.UseNorefresh.Value, "Use norefresh checkpoints (Play resumes from the last valid norefresh line)", "When a cached checkpoint exists for this level, Play skips straight to it instead of replaying everything before.");

            GUILayout.BeginHorizontal();
            if (Btn("Clear norefresh cache", "Forget every cached checkpoint.", GUILayout.Width(170f)))
            {
                _engine.ClearNorefreshCache();
            }
            GUILayout.Label("cached checkpoints: " + _states.NorefreshCount, _hintStyle);
            GUILayout.EndHorizontal();

            Separator();

            _plugin.NoRefreshFastForward.Value = Tog(_plugin.NoRefreshFastForward.Value, "Enable FFF NoRefresh Fast-Forward (run FFF segments with no 3D rendering)", "Segments before an FFF marker run with all cameras off at uncapped speed. Rendering returns right after the marker.");
            _plugin.PauseAtNoRefreshBreak.Value = Tog(_plugin.PauseAtNoRefreshBreak.Value, "Pause at the FFF breakpoint instead of continuing with rendering", "Stop on the exact tick where the fast-forward ends.");

            GUILayout.BeginHorizontal();
            Lbl("NoRefresh to tick", "Fast-forward headless to this tick, then show the game again.", GUILayout.Width(110f));
            _noRefreshTickText = Field(_noRefreshTickText, "Target tick number.", GUILayout.Width(80f));
            if (Btn("Run", "Fast-forward to the typed tick.", GUILayout.Width(60f)))
            {
                // The tick is parsed with the invariant culture; text that is not a whole number
                // only sets an error status and starts nothing.
                if (int.TryParse(_noRefreshTickText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int targetTick))
                {
                    _engine.RunNoRefreshToTick(targetTick);
                }
                else
                {
                    _statusText = "NoRefresh tick must be an integer.";
                    _statusIsError = true;
                }
            }
            bool abortEnabled = GUI.enabled;
            // Abort can be pressed only while a NoRefresh run is active.
            GUI.enabled = abortEnabled && _engine.NoRefreshActive;
            if (Btn("Abort", "Stop the fast-forward at the current tick (F5 or F11 also work).", GUILayout.Width(70f)))
            {
                _engine.AbortNoRefresh();
            }
            GUI.enabled = abortEnabled;
            GUILayout.EndHorizontal();

            int breakCount = _engine.Script != null ? _engine.Script.NoRefreshBreakTicks.Count : 0;
            // The next breakpoint is looked up only when the script has FFF markers; otherwise -1
            // is used.
            int nextBreak = breakCount > 0 ? _engine.Script.NextNoRefreshBreakTick(_engine.CurrentTick) : -1;
            // While running, the hint shows progress, speed and how many cameras are off.
            // Otherwise it says there are no markers, names the next one ahead, or, when the
            // lookup gives zero or less, says none is ahead.
            Hint(_engine.NoRefreshActive
                ? "NOREFRESH " + _engine.CurrentTick + " -> " + _engine.NoRefreshTargetTick + "   " + _engine.NoRefreshTicksPerSecond.ToString("0", CultureInfo.InvariantCulture) + " ticks/s  (" + _engine.SuspendedCameraCount + " cameras off)"
                : (breakCount == 0 ? "no FFF markers in this script"
                   : nextBreak > 0 ? breakCount + " FFF breakpoint(s); next at tick " + nextBreak
                   : breakCount + " FFF breakpoint(s); none ahead of this tick"));

            EndCard();
        }

        private void DrawBakingCard()
        {
            BakeManager bake = _time.Bake;
            // With no bake manager the whole Baking card is skipped.
            if (bake == null) return;

            BeginCard("Baking");

            // A prominent warning box, so nobody mistakes a baked run for a legitimate one.
            GUILayout.Label("WARNING: BAKED PLAYBACK IS NOT LEGITIMATE. It replays stored state instead of pure inputs. Runs using it are not valid TAS runs.", _errorStyle);
            GUILayout.BeginHorizontal();
            bake.EnableBakedPlayback.Value = Tog(bake.EnableBakedPlayback.Value, "Enable Baked Playback (.ukbake)", "NOT LEGITIMATE. Inside a bake_start/bake_end block with a valid .ukbake, the inputs still run and the baked world state is written over the game after every tick. Can be switched at any time. A run that uses it cannot be submitted.", GUILayout.Width(250f));
            GUILayout.Label("WARNING: BAKED PLAYBACK IS NOT LEGITIMATE. It replays stored state instead of pure inputs. Runs using it are not valid TAS runs.", _errorStyle, GUILayout.ExpandWidth(true));
            GUILayout.EndHorizontal();
            bake.VerifyRawPlayback.Value = Tog(bake.VerifyRawPlayback.Value, "Verify Raw Playback Against Bake (Drift Detector)", "With baked playback off, compare the live player and coin positions to the bake every tick and report the first divergence in each block.");
            bake.SkipBakedBlocks.Value = Tog(bake.SkipBakedBlocks.Value, "Skip Baked Blocks to End", "When a block has a valid bake, jump straight to its last baked frame and continue live on the first tick after bake_end.");

            GUILayout.BeginHorizontal();
            TasScript script = _engine.Script;
            bool rebakeEnabled = GUI.enabled;
            // Force Re-Bake is enabled only for a loaded script that has bake blocks and a file
            // path on disk.
            GUI.enabled = rebakeEnabled && script != null && script.HasBakeBlocks && !string.IsNullOrEmpty(_engine.ScriptPath);
            if (Btn("Force Re-Bake All Blocks", "Delete this script's .ukbake files; the next run records every block fresh.", GUILayout.Width(190f)))
            {
                // The returned count of deleted files is reported in a toast, not in the status
                // line.
                int removed = bake.ForceRebake(script, _engine.ScriptPath);
                _plugin.Toast("Force re-bake: " + removed + " .ukbake file(s) deleted; the next run records every block.", false);
            }
            GUI.enabled = rebakeEnabled;
            bool statusIsAlert = bake.EnableBakedPlayback.Value
                || bake.Mode == BakeBlockMode.Enforced
                || ReferenceEquals(bake.StatusText, "[BAKED - SKIPPED TO END - NOT LEGIT]");
            GUILayout.Label(bake.StatusText, statusIsAlert ? _errorStyle : _hintStyle);
            GUILayout.EndHorizontal();

            if (bake.EnableBakedPlayback.Value)
            {
                GUILayout.Label("STATUS: NON-LEGIT - baked playback is ON. This run replays stored state and is not a valid TAS run.", _errorStyle);
            }
            // Submittability is read from a static flag on BakeManager, so it describes the whole
            // run rather than this script or card.
            if (BakeManager.RunIsSubmittable)
            {
                Hint("Run status: real inputs only, no baked state applied in this run (submittable).");
            }
            else
            {
                GUILayout.Label("Run submission: BLOCKED - NOT SUBMITTABLE (" + BakeManager.NotSubmittableReason + "). Start a fresh run from tick 0 with baked playback off.", _errorStyle);
            }
            int blockCount = script != null ? script.BakeBlocks.Count : 0;
            // With no bake blocks only that fact is shown; otherwise the count of blocks with a
            // valid bake in memory follows, plus the detail text when it is not empty.
            Hint(blockCount == 0
                ? "no bake_start / bake_end blocks in this script"
                : blockCount + " bake block(s), " + bake.CachedBlockCount(script) + " with a valid bake in memory" + (bake.DetailText.Length > 0 ? "   " + bake.DetailText : string.Empty));
            string correction = bake.CorrectionText;
            if (correction.Length > 0)
            {
                Hint(correction);
            }

            EndCard();
        }

        private void DrawSavestateCard()
        {
            BeginCard("Savestates");

            GUILayout.BeginHorizontal();
            Lbl("Active slot", "Slot used by the quick save / load hotkeys (F8 / F9). 0 to " + 9 + ".", GUILayout.Width(80f));
            int slot = _plugin.ActiveStateSlot.Value;
            int typed;
            // The field shows the current slot each pass; text that fails to parse leaves the slot
            // unchanged, and a parsed number is clamped to 0 to 9.
            if (int.TryParse(Field(slot.ToString(), "Slot number.", GUILayout.Width(40f)), out typed))
            {
                _plugin.ActiveStateSlot.Value = Mathf.Clamp(typed, 0, 9);
            }
            if (Btn("Save slot", "Store the whole game state in this slot (F8).", GUILayout.Width(80f)))
            {
                // Saving goes straight to the savestate store, while loading goes through the
                // engine.
                _states.Save(_plugin.ActiveStateSlot.Value);
            }
            if (Btn("Load slot", "Restore the game state saved in this slot (F9).", GUILayout.Width(80f)))
            {
                _engine.LoadStateSlot(_plugin.ActiveStateSlot.Value);
            }
            GUILayout.Label(_states.SlotSummary(_plugin.ActiveStateSlot.Value), _hintStyle);
            GUILayout.EndHorizontal();

            EndCard();
        }

        #endregion

        #region Studio

        private void DrawStudioCard()
        {
            BeginCard("Step studio");
            DrawStudioControls();
            EndCard();
        }

        // Inline form only, no window title and no second status line. Used inside the
        // transport card.
        private void DrawStudioControls()
        {
            GUILayout.BeginHorizontal();
            Lbl("Pause at tick", "Play until this tick, then pause there.", GUILayout.Width(88f));
            _pauseAtTickText = Field(_pauseAtTickText, "Tick number to stop at.", GUILayout.Width(80f));
            if (Btn("Play to Tick", "Play from here and pause on the typed tick.", GUILayout.Width(100f)))
            {
                // A non-integer tick only sets an error status; PlayToTick is not called.
                if (int.TryParse(_pauseAtTickText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int targetTick))
                {
                    _engine.PlayToTick(targetTick);
                }
                else
                {
                    _statusText = "Pause-at-tick must be an integer.";
                    _statusIsError = true;
                }
            }
            if (Btn("Overwrite from Here", "Throw away every frame after the current tick so you can record new input from here.", GUILayout.Width(140f)))
            {
                // The removed frames can be brought back with Restore Branch below.
                _engine.BranchFromCurrentTick();
            }
            if (Btn("Undo Step", "Go back one tick and remove the last step-recorded frame (Ctrl+Z).", GUILayout.Width(85f)))
            {
                _engine.UndoStep();
            }
            if (Btn("Restore Branch", "Bring back the frames removed by the last 'Overwrite from Here'.", GUILayout.Width(110f)))
            {
                _engine.RestoreBranch();
            }
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            _plugin.StepRecord.Value = Tog(_plugin.StepRecord.Value, "Step-record staged input (F6 writes one tick)", "While paused, each F6 writes the keys you are holding as one new frame.");
            _plugin.AutoSaveToDisk.Value = Tog(_plugin.AutoSaveToDisk.Value, "Auto-save to disk", "Write the script file after every edit and when recording stops.");
            GUILayout.EndHorizontal();

            // Rolling rewind history.
            GUILayout.BeginHorizontal();
            Lbl("Undo history (ticks)", "How many ticks Undo Step (Ctrl+Z) can go back: one snapshot per F6 step is kept in memory (1 - 1000, default " + 120 + "). Changing it clears the stored history.", GUILayout.Width(130f));
            // The history length is clamped to 1 to 1000 on every pass, so an out-of-range entry
            // is corrected in the config itself.
            _plugin.RollingHistoryTicks.Value = Mathf.Clamp(IntField(_plugin.RollingHistoryTicks.Value, 60, "Rolling history length in ticks (1 - 1000)."), 1, 1000);
            _plugin.HistoryDuringPlayback.Value = Tog(_plugin.HistoryDuringPlayback.Value, "Also keep history while playing", "Snapshot every tick of continuous playback too, not only F6 steps. Costs one capture per tick.");
            GUILayout.EndHorizontal();

            // The staged buttons, pitch and yaw are what the next step-recorded frame would hold.
            string stagedKeys = TasInputColumns.FormatCompact(_engine.StagedButtons);
            Hint("free-look " + (_engine.FreeLookActive ? "ON" : "off") + "   staged " + stagedKeys
                + "   pitch/yaw " + _engine.StagedPitch.ToString("0.00") + "/" + NumYaw(_engine.StagedYaw));
            // A negative PauseAtTick or BranchTick hides its hint; zero or more is shown as a tick
            // number.
            if (_engine.PauseAtTick >= 0) Hint("seeking to tick " + _engine.PauseAtTick);
            if (_engine.BranchTick >= 0) Hint("branch point: tick " + _engine.BranchTick);
        }

        #endregion
    }
}
