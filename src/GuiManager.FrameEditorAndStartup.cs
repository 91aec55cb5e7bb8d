/*
 * Draws the Frame Editor, Startup and loadout sections of the TAS window, and turns their text
 * fields into edits on the loaded TasScript, the plugin's config entries and the time controller.
 * The per-field strings such as _autofuncsText and _framesText are the shared state. SyncEditor
 * fills them from the current framebulk and the script header, and ApplyLineEdits and
 * ApplyProperties parse them back, checking every value before writing anything. Any handler that
 * changes the script's structure sets _lastSyncedTick to -1 so the auto-sync check reloads the
 * fields. Each handler reports through _statusText and _statusIsError, and calls AutoSaveIfEnabled
 * after a successful change.
 */
namespace UltrakillTAS
{
    using System;
    using System.Globalization;
    using System.IO;
    using BepInEx.Configuration;
    using UnityEngine;

    public sealed partial class GuiManager
    {
        /// <summary>
        /// Parses with the invariant culture, so "0.01" is read the same in every locale. An
        /// unparsable or out-of-range value changes nothing and only sets an error status. A valid
        /// value is written to the time controller, the plugin default, the text field and the
        /// loaded script header.
        /// </summary>
        private void ApplyFrametime(string text)
        {
            double value;
            // Both bounds are inclusive, so MinFrametime and MaxFrametime themselves are accepted.
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                || value < TasScript.MinFrametime || value > TasScript.MaxFrametime)
            {
                _statusText = "Frametime must be " + TasScript.MinFrametime.ToString() + " - " + TasScript.MaxFrametime.ToString() + " seconds.";
                _statusIsError = true;
                return;
            }
            // The time controller is updated first so that StepsPerTick, shown in the status
            // below, already reflects the new tick length.
            _time.SetHostFrametime(value);
            // The config entry is a float, so the stored default keeps less precision than the
            // double used by the time controller and the script.
            _plugin.DefaultHostFrametime.Value = (float)value;
            // Normalises the field to at most eight decimals with no trailing zeros, so typing
            // "0.0100" displays as "0.01".
            _frametimeText = value.ToString("0.########", CultureInfo.InvariantCulture);
            if (_engine.Script != null)
            {
                _engine.Script.Properties.HostFrametime = value;
                // Lines without their own frametime use the host value, so the script's timeline
                // is invalidated after the header changes.
                _engine.Script.InvalidateTimeline();
            }
            // Worked example: a value of 0.01 gives 1.0 / 0.01 = 100, shown as "100 ticks/s".
            _statusText = "host_frametime = " + _frametimeText + " (" + (1.0 / value).ToString("0.##")
                + " ticks/s, " + _time.StepsPerTick.ToString("0.###") + " native steps per tick)";
            _statusIsError = false;
            _engine.AutoSaveIfEnabled();
        }

        /// <summary>
        /// Throttles directory scans. The method returns early when fewer than 120 frames have
        /// passed since the last scan and either list has entries. Example: a scan at frame 1000 is
        /// reused up to frame 1119 and redone at 1120. If both lists are empty, the folder is
        /// rescanned on every call.
        /// </summary>
        private void RefreshFileList()
        {
            int now = SimulationFreeze.FrameCount;
            if (now - _filesFrame < 120 && (_files.Length > 0 || _exampleFiles.Length > 0))
            {
                return;
            }

            // The frame is recorded before scanning, so the 120-frame wait starts even when a scan
            // returns nothing.
            _filesFrame = now;
            _files = ScriptFilesIn(_plugin.ScriptDirectory);
            // Example scripts sit in an "examples" subfolder and are listed separately from the
            // user's own scripts.
            _exampleFiles = ScriptFilesIn(Path.Combine(_plugin.ScriptDirectory, "examples"));
        }

        /// <summary>
        /// Returns every .uktas and .hltas file in one folder, merged and sorted by path ignoring
        /// case, so both formats interleave by name. A missing folder, or any exception raised
        /// while listing, gives an empty array. An I/O error therefore shows up as an empty list
        /// and does not escape into the GUI drawing code.
        /// </summary>
        private static string[] ScriptFilesIn(string folder)
        {
            try
            {
                if (!Directory.Exists(folder))
                {
                    return new string[0];
                }

                string[] uktas = Directory.GetFiles(folder, "*.uktas");
                string[] hltas = Directory.GetFiles(folder, "*.hltas");
                // The two result arrays are concatenated into one before sorting, so one ordering
                // covers both extensions.
                string[] combined = new string[uktas.Length + hltas.Length];
                Array.Copy(uktas, 0, combined, 0, uktas.Length);
                Array.Copy(hltas, 0, combined, uktas.Length, hltas.Length);
                Array.Sort(combined, StringComparer.OrdinalIgnoreCase);
                return combined;
            }
            catch
            {
                return new string[0];
            }
        }

        /// <summary>
        /// With no script loaded, only a "Create new script" card is drawn and the method returns,
        /// so every later step can rely on script not being null. Otherwise it draws, in order, a
        /// summary, the studio card, a line window around the current tick, structural edit
        /// buttons, the field editor for the current framebulk and the header properties.
        /// </summary>
        private void DrawFrameEditorTab()
        {
            TasScript script = _engine.Script;
            if (script == null)
            {
                BeginCard("No script loaded");
                GUILayout.Label("There is no script in memory yet.", _bodyStyle);
                Hint("Load one from the General tab, write one in the Script Editor tab, or record a run.");
                GUILayout.BeginHorizontal();
                if (BtnPrimary("Create new script", "Start an empty script in memory.", GUILayout.Width(180f)))
                {
                    _engine.NewScript(_pathText);
                }
                GUILayout.EndHorizontal();
                EndCard();
                return;
            }

            BeginCard("Script");
            GUILayout.Label(string.IsNullOrEmpty(_engine.ScriptPath) ? "(unsaved)" : _engine.ScriptPath);
            Hint("lines " + script.Lines.Count.ToString()
                + "   ticks " + script.TotalTicks.ToString()
                + "   duration " + script.TotalTime.ToString("0.###") + "s"
                + "   seed " + script.Properties.Seed.ToString());
            EndCard();

            DrawStudioCard();
            BeginCard("Around the current tick");
            Hint(ColumnHeader);
            // A negative line index is treated as 0, so the window is still drawn from the top
            // before playback starts.
            int current = _engine.CurrentLineIndex;
            if (current < 0)
            {
                current = 0;
            }
            // Shows up to five lines either side of the current one. Example: current 20 in a
            // 23-line script gives rows 15 to 22. With an empty script, to is -1 and the loop
            // draws nothing.
            int from = Math.Max(0, current - 5);
            int to = Math.Min(script.Lines.Count - 1, current + 5);
            _lineScroll = GUILayout.BeginScrollView(_lineScroll, GUILayout.Height(160f));
            for (int i = from; i <= to; i++)
            {
                TasFrameLine line = script.Lines[i];
                bool current2 = i == current;
                if (current2)
                {
                    // Tints only the current row. The colour is reset to white after every label
                    // so the tint does not carry over to later controls.
                    GUI.color = new Color(1.0f, 0.74f, 0.45f);
                }
                GUILayout.Label((current2 ? "> " : "  ") + i.ToString().PadLeft(5) + "  "
                    + line.ToDisplayLine(), _hudStyle);
                GUI.color = Color.white;
            }
            GUILayout.EndScrollView();

            GUILayout.BeginHorizontal();
            _autoSync = Tog(_autoSync, "Follow playback",
                "Keep the fields below on the frame that is playing.", GUILayout.Width(130f));
            if (Btn("Sync to current frame",
                "Reload the fields below from the frame at the current tick.", GUILayout.Width(150f)))
            {
                SyncEditor(true);
            }
            if (Btn("Split Bulk",
                "Cut the current framebulk into two halves (commands stay on the first).", GUILayout.Width(90f)))
            {
                // SplitBulkInHalf reports false when the line cannot be split, and the status then
                // explains that at least 2 frames are needed.
                if (script.SplitBulkInHalf(_engine.CurrentLineIndex))
                {
                    // -1 marks the fields as out of date. With Follow playback on, the check
                    // further down reloads them unless the current tick is itself -1.
                    _lastSyncedTick = -1;
                    _statusText = "Split the framebulk in half; commands stayed on the first half.";
                    _statusIsError = false;
                    _engine.AutoSaveIfEnabled();
                }
                else
                {
                    _statusText = "That line has no bulk range to split (frames must be 2 or more).";
                    _statusIsError = true;
                }
            }
            if (Btn("Duplicate",
                "Copy the current framebulk right below itself.", GUILayout.Width(85f)))
            {
                script.Duplicate(_engine.CurrentLineIndex);
                _lastSyncedTick = -1;
                _engine.AutoSaveIfEnabled();
            }
            if (Btn("Merge identical",
                "Join neighbouring lines that hold the same input into one bulk.", GUILayout.Width(110f)))
            {
                // Joins neighbouring lines that hold the same input, so line indices can shift.
                // The stale mark below makes the fields reload.
                script.MergeAdjacent();
                _lastSyncedTick = -1;
                _engine.AutoSaveIfEnabled();
            }
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            if (Btn("Insert Framebulk",
                "Add an empty framebulk after the current one.", GUILayout.Width(120f)))
            {
                script.InsertAfter(_engine.CurrentLineIndex);
                _lastSyncedTick = -1;
                _engine.AutoSaveIfEnabled();
            }
            if (BtnDanger("Delete Framebulk",
                "Remove the current framebulk from the script.", GUILayout.Width(125f)))
            {
                script.RemoveAt(_engine.CurrentLineIndex);
                _lastSyncedTick = -1;
                _engine.AutoSaveIfEnabled();
            }
            GUILayout.FlexibleSpace();
            if (Btn("Save to Disk",
                "Write the script to the path in the General tab. Asks before overwriting an existing file.",
                GUILayout.Width(110f)))
            {
                SaveScriptToPathText();
            }
            GUILayout.EndHorizontal();
            EndCard();

            // Runs after the structural buttons and before the fields are drawn, so the fields
            // shown this pass reflect any edit made above. It reloads only when the tick has
            // moved, so text typed while the tick stays still is not overwritten.
            if (_autoSync && _engine.CurrentTick != _lastSyncedTick)
            {
                SyncEditor(false);
            }

            BeginCard("Current framebulk");
            Hint("Edits are live during playback. " + ColumnHeader);
            GUILayout.BeginHorizontal();
            Lbl("autofuncs",
                "Automatic helpers on this line: j autojump, s autoslide, d autodash, c coin assist, "
                + "g ground slam, w whiplash assist, t coin throw (once per bulk), e deadcoin (when a coin is "
                + "airborne: aim one frame, fire the next, then the aim is yours again).", GUILayout.Width(70f));
            // Each Field call returns the current text, which is stored straight back. Typed input
            // persists across passes only through these assignments.
            _autofuncsText = Field(_autofuncsText, "Ten characters, '-' for off.", GUILayout.Width(104f));
            Lbl("movement",
                "Movement keys held: f forward, l left, r right, b back, d dash, s slide.", GUILayout.Width(66f));
            _movementText = Field(_movementText, "Six characters, '-' for off.", GUILayout.Width(64f));
            Lbl("actions",
                "Actions: j jump, 1 fire, 2 alt fire, p punch, v whiplash, wN weapon slot, x change fist, and "
                + "more (see the guide).", GUILayout.Width(52f));
            _actionsText = Field(_actionsText, "Action tokens, '-' for none.", GUILayout.Width(80f));
            Lbl("frames", "How many ticks this line lasts.", GUILayout.Width(48f));
            _framesText = Field(_framesText, "A whole number, 1 or more.", GUILayout.Width(56f));
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            Lbl("frametime", "Tick length for just this line. Leave empty to use the script's host_frametime.",
                GUILayout.Width(70f));
            _ftOverrideText = Field(_ftOverrideText, "Seconds, or empty.", GUILayout.Width(104f));
            Lbl("yaw",
                "Horizontal look angle. Absolute (90.0), relative (d+2.0) or '-' to keep.", GUILayout.Width(66f));
            _yawText = Field(_yawText, "Yaw value.", GUILayout.Width(64f));
            Lbl("pitch",
                "Vertical look angle. Absolute (0.0), relative (d-1.0) or '-' to keep.", GUILayout.Width(52f));
            _pitchText = Field(_pitchText, "Pitch value.", GUILayout.Width(80f));
            Hint("(- keeps / inherits)");
            GUILayout.EndHorizontal();
            // Summary of the single-letter codes each column accepts. The tooltips above give the
            // meaning of the common ones.
            Hint("autofuncs: a j s d c g w t e   movement: f l r b d s   actions: j 1 2 p v wN x F K N P T < > yN S (see spec)");
            GUILayout.BeginHorizontal();
            Lbl("commands",
                "Console-style commands for this line, separated by ';'. Prefix one with once: to run it on the "
                + "first tick only.", GUILayout.Width(70f));
            _commandsText = Field(_commandsText, "Example: once:echo hello; click");
            GUILayout.EndHorizontal();
            Hint("Commands run on every tick of the bulk; prefix one with once: to run it on the first tick only.");

            _liveEdit = Tog(_liveEdit, "Live apply during playback", "Apply every change to the running script immediately.",
                GUILayout.Width(220f));

            // GUI.changed is set by any control changed earlier in this GUI pass, not only the
            // fields above. Toggling a checkbox can therefore also apply the fields. Invalid input
            // while typing only sets an error status and leaves the line as it was.
            if (_liveEdit && GUI.changed)
            {
                ApplyLineEdits();
            }

            GUILayout.BeginHorizontal();
            if (BtnPrimary("Apply to this line",
                "Write the fields above into the current framebulk.", GUILayout.Width(140f)))
            {
                ApplyLineEdits();
            }
            if (Btn("Append framebulk",
                "Add an empty framebulk at the very end of the script.", GUILayout.Width(130f)))
            {
                // Inserting after the last index appends at the very end of the script.
                script.InsertAfter(script.Lines.Count - 1);
                _lastSyncedTick = -1;
                _statusText = "Appended a new framebulk at the end of the script.";
                _statusIsError = false;
                _engine.AutoSaveIfEnabled();
            }
            if (Btn("Rewind to start", "Go back to tick 0.", GUILayout.Width(120f)))
            {
                _engine.Rewind();
            }
            GUILayout.EndHorizontal();
            StatusLine();
            EndCard();

            BeginCard("Properties");
            GUILayout.BeginHorizontal();
            Lbl("seed", "Random seed applied when the script starts. Same seed, same run.",
                GUILayout.Width(38f));
            _seedText = Field(_seedText, "A 32-bit whole number.", GUILayout.Width(90f));
            Lbl("host_frametime", "Default tick length for the whole script.", GUILayout.Width(100f));
            _frametimeText = Field(_frametimeText, "Seconds per tick.", GUILayout.Width(90f));
            Lbl("author", "Who made the script (saved in the header).", GUILayout.Width(48f));
            _authorText = Field(_authorText, "Your name.", GUILayout.Width(150f));
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            Lbl("description", "A note about the run (saved in the header).", GUILayout.Width(75f));
            _descriptionText = Field(_descriptionText, "Free text.");
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            if (BtnPrimary("Apply properties",
                "Write seed, frametime, author and description into the script header.", GUILayout.Width(140f)))
            {
                ApplyProperties();
            }
            string currentLevel = _bridge.CurrentLevelId ?? string.Empty;
            // The enabled state is saved, combined with the level check and restored afterwards,
            // so an outer disabled state is respected and this button's state does not leak into
            // later controls.
            bool loadLevelEnabled = GUI.enabled;
            GUI.enabled = loadLevelEnabled && !string.IsNullOrEmpty(currentLevel);
            if (Btn(string.IsNullOrEmpty(currentLevel) ? "Load current level" : "Load current level (" + currentLevel + ")",
                "Make Play load the level you are standing in before frame 1 (writes start_type load_level).",
                GUILayout.Width(230f)))
            {
                // The level to load is written into the header, and the start type becomes
                // LoadLevel so Play loads that level before frame 1.
                script.Properties.StartType = TasStartType.LoadLevel;
                script.Properties.LoadLevelName = currentLevel;
                _statusText = "Play now loads level " + currentLevel + " first (header: start_type load_level " + currentLevel + ").";
                _statusIsError = false;
                _engine.AutoSaveIfEnabled();
            }
            GUI.enabled = loadLevelEnabled;
            GUILayout.EndHorizontal();
            if (string.IsNullOrEmpty(currentLevel))
            {
                Hint("Load current level needs a loaded campaign scene.");
            }

            // Only the newest warning is shown, together with the total count.
            if (script.Warnings.Count > 0)
            {
                GUILayout.Space(4f);
                Hint("Parser warnings (" + script.Warnings.Count.ToString() + "):");
                GUILayout.Label(script.Warnings[script.Warnings.Count - 1], _errorStyle); // most recent
            }
            EndCard();
        }

        /// <summary>
        /// When the engine has no current line, falls back to the line at the clamped current
        /// index. With no script or no lines it returns without touching the fields. The force flag
        /// only decides whether a status message is written.
        /// </summary>
        private void SyncEditor(bool force)
        {
            TasFrameLine line = _engine.CurrentLine;
            if (line == null && _engine.Script != null && _engine.Script.Lines.Count > 0)
            {
                int index = Mathf.Clamp(_engine.CurrentLineIndex, 0, _engine.Script.Lines.Count - 1);
                line = _engine.Script.Lines[index];
            }

            if (line == null)
            {
                return;
            }

            // Movement and actions are both formatted from the same Buttons value and split into
            // two fields. ApplyLineEdits ORs them back together.
            _autofuncsText = TasInputColumns.FormatAutofuncs(line.Autofuncs);
            _movementText = TasInputColumns.FormatMovement(line.Buttons);
            _actionsText = TasInputColumns.FormatActions(line.Buttons);
            _framesText = line.Count.ToString(CultureInfo.InvariantCulture);
            // The raw angle text is kept, so relative forms such as d+2.0 and the '-' keep marker
            // come back unchanged.
            _yawText = line.Yaw.Raw;
            _pitchText = line.Pitch.Raw;
            // An empty field means the line has no override and inherits host_frametime, the same
            // meaning ApplyLineEdits gives it.
            _ftOverrideText = line.HasFrametimeOverride ? TasScript.FormatFrametime(line.FrametimeOverride) : string.Empty;
            // Commands are joined with "; " because ApplyLineEdits splits on ';' and trims each
            // piece, so the list comes back the same.
            _commandsText = string.Join("; ", line.Commands.ToArray());
            if (_engine.Script != null)
            {
                // Header fields are reloaded too, so unapplied edits in the Properties card are
                // lost on every sync.
                _seedText = _engine.Script.Properties.Seed.ToString(CultureInfo.InvariantCulture);
                // The "R" round-trip format ensures that parsing this text back yields exactly the
                // same double.
                _frametimeText = _engine.Script.Properties.HostFrametime.ToString("R", CultureInfo.InvariantCulture);
                _authorText = _engine.Script.Properties.Author;
                _descriptionText = _engine.Script.Properties.Description;
            }

            // Recording the tick stops Follow playback from reloading again until the tick
            // changes.
            _lastSyncedTick = _engine.CurrentTick;
            if (force)
            {
                _statusText = "Editor synced to frame " + _engine.CurrentTick.ToString() + ".";
            }
        }

        /// <summary>
        /// Writes the edit fields into the framebulk at the current index. Every value is parsed
        /// and checked first, in this order: frames, input columns, angles, frametime override,
        /// then the rules for each line kind. Any failure returns with an error status before the
        /// line is touched.
        /// </summary>
        private void ApplyLineEdits()
        {
            if (_engine.Script == null)
            {
                return;
            }

            int index = _engine.CurrentLineIndex;
            if (index < 0 || index >= _engine.Script.Lines.Count)
            {
                _statusText = "No current line to edit.";
                _statusIsError = true;
                return;
            }

            TasFrameLine line = _engine.Script.Lines[index];
            int count;
            // Zero, negative or non-numeric frame counts are rejected here. The upper end is
            // capped further down.
            if (!int.TryParse(_framesText, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) || count < 1)
            {
                _statusText = "The frames column (field 7) must be a positive integer.";
                _statusIsError = true;
                return;
            }

            try
            {
                TasAutofuncs autofuncs = TasInputColumns.ParseAutofuncs(_autofuncsText, 0, _autofuncsText);
                // Movement keys and action tokens both decode into TasButtons flags and are ORed
                // into one value.
                TasButtons buttons = TasInputColumns.ParseMovement(_movementText, 0, _movementText)
                    | TasInputColumns.ParseActions(_actionsText, 0, _actionsText);
                AngleToken pitch = AngleToken.Parse(_pitchText, "pitch", 0, _pitchText);
                AngleToken yaw = AngleToken.Parse(_yawText, "yaw", 0, _yawText);

                // A field holding only whitespace counts as empty, so the line inherits
                // host_frametime.
                bool hasOverride = !string.IsNullOrEmpty(_ftOverrideText.Trim());
                double overrideValue = 0.0;
                if (hasOverride)
                {
                    // Uses the same inclusive range as the host frametime, so a single line cannot
                    // go outside it either.
                    if (!double.TryParse(_ftOverrideText, NumberStyles.Float, CultureInfo.InvariantCulture, out overrideValue)
                        || overrideValue < TasScript.MinFrametime || overrideValue > TasScript.MaxFrametime)
                    {
                        _statusText = "Frame frametime must be " + TasScript.MinFrametime.ToString() + " - " + TasScript.MaxFrametime.ToString() + ".";
                        _statusIsError = true;
                        return;
                    }
                }

                // Lines that rewrite the view must not keep a relative angle.
                if (line.Kind == TasFrameKind.ChangeYaw && (yaw.Unchanged || yaw.IsDelta))
                {
                    _statusText = "change yaw needs an absolute yaw value.";
                    _statusIsError = true;
                    return;
                }
                if (line.Kind == TasFrameKind.ChangePitch && (pitch.Unchanged || pitch.IsDelta))
                {
                    _statusText = "change pitch needs an absolute pitch value.";
                    _statusIsError = true;
                    return;
                }
                // A target_yaw line follows the same rule, and its yaw is also copied into
                // TargetYaw below.
                if (line.Kind == TasFrameKind.TargetYaw && (yaw.Unchanged || yaw.IsDelta))
                {
                    _statusText = "target_yaw needs an absolute yaw value.";
                    _statusIsError = true;
                    return;
                }

                // Counts above one million are clamped without an error. Example: "5000000"
                // becomes 1000000 frames.
                line.Count = Math.Min(count, 1000000);
                line.Autofuncs = autofuncs;
                line.Buttons = buttons;
                line.Pitch = pitch;
                line.Yaw = yaw;
                if (line.Kind == TasFrameKind.TargetYaw)
                {
                    line.TargetYaw = yaw;
                }
                line.HasFrametimeOverride = hasOverride;
                // Resets the stored value to 0 when there is no override, so an old value does not
                // stay on the line.
                line.FrametimeOverride = hasOverride ? overrideValue : 0.0;
                // The command list is rebuilt from scratch: split on ';', trimmed, with empty
                // pieces dropped. Example: "once:echo hi; ;click" gives two commands, "once:echo
                // hi" and "click".
                line.Commands.Clear();
                string[] rawCommands = _commandsText.Split(';');
                foreach (string raw in rawCommands)
                {
                    string trimmed = raw.Trim();
                    if (trimmed.Length > 0)
                    {
                        line.Commands.Add(trimmed);
                    }
                }

                // The frame count and frametime override decide how many ticks the line spans and
                // how long each one lasts, so the timeline is invalidated.
                _engine.Script.InvalidateTimeline();
                _statusText = "Applied line " + index.ToString() + " (" + line.Count.ToString() + " frames).";
                _statusIsError = false;
                _lastSyncedTick = -1; // force re-sync after structural edits
                _engine.AutoSaveIfEnabled();
            }
            catch (Exception ex)
            {
                _statusText = ex.Message;
                _statusIsError = true;
            }
        }

        /// <summary>
        /// Seed and host_frametime are both checked before anything is written, so a bad value in
        /// either one leaves the whole header unchanged. Author and description are taken as typed.
        /// The new frametime also goes to the time controller and the plugin default, as in
        /// ApplyFrametime.
        /// </summary>
        private void ApplyProperties()
        {
            if (_engine.Script == null)
            {
                return;
            }

            int seed;
            // NumberStyles.Integer accepts a leading sign, so negative seeds are allowed. Values
            // outside the 32-bit range fail to parse and are rejected.
            if (!int.TryParse(_seedText, NumberStyles.Integer, CultureInfo.InvariantCulture, out seed))
            {
                _statusText = "Seed must be a 32-bit integer.";
                _statusIsError = true;
                return;
            }

            double value;
            if (!double.TryParse(_frametimeText, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                || value < TasScript.MinFrametime || value > TasScript.MaxFrametime)
            {
                _statusText = "host_frametime must be " + TasScript.MinFrametime.ToString() + " - " + TasScript.MaxFrametime.ToString() + ".";
                _statusIsError = true;
                return;
            }

            _engine.Script.Properties.Seed = seed;
            _engine.Script.Properties.HostFrametime = value;
            _engine.Script.Properties.Author = _authorText;
            _engine.Script.Properties.Description = _descriptionText;
            _engine.Script.InvalidateTimeline();
            _time.SetHostFrametime(value);
            _plugin.DefaultHostFrametime.Value = (float)value;
            _statusText = "Properties applied. Seed takes effect on the next play/rewind.";
            _statusIsError = false;
            _engine.AutoSaveIfEnabled();
        }

        /// <summary>
        /// Settings here are bound directly to BepInEx config entries, and each control's return
        /// value is written back on every pass. The header's start_type counts only when the
        /// selection is "Script header". Restart Level on Play overrides whatever is selected.
        /// </summary>
        private void DrawStartup()
        {
            BeginCard("Script startup behavior");
            Hint("The header start_type is used only when On Play is Script header. Restart Level on Play overrides every choice.");
            _plugin.WaitForPlayerControl.Value = Tog(_plugin.WaitForPlayerControl.Value,
                "Wait for Player Control (NewMovement.activated) before tick 1",
                "Hold tick 1 until V1 can actually move (elevator rides and intros).");
            GUILayout.BeginHorizontal();
            Lbl("Scene settle frames",
                "Rendered frames to wait after control is granted, so triggers and occlusion culling settle.",
                GUILayout.Width(130f));
            // The typed value is clamped to 0 to 30 before it is stored, so entering 50 saves 30.
            _plugin.SceneSettleFrames.Value = Mathf.Clamp(
                IntField(_plugin.SceneSettleFrames.Value, 40, "Rendered frames to wait after control is granted (0 to 30)."),
                0, 30);
            GUILayout.EndHorizontal();
            string[] labels =
            {
                "Script header", "Current state", "Restart level", "Load level", "Load savestate", "Main menu (title screen)",
            };
            int selected = 0;
            // A null mode is read as "script". The stored text is trimmed and lower-cased, then
            // matched against StartValues. A value with no match selects index 0.
            string currentStart = (_plugin.PlayStartMode.Value ?? "script").Trim().ToLowerInvariant();
            for (int i = 0; i < StartValues.Length; i++)
            {
                if (StartValues[i] == currentStart)
                {
                    selected = i;
                }
            }
            int chosen = ChoiceRow(selected, labels, StartTips, 0f);
            // The entry is written only when the user picks a different option, so an unrecognised
            // stored value stays until then.
            if (chosen != selected)
            {
                _plugin.PlayStartMode.Value = StartValues[chosen];
            }
            _plugin.RestartLevelOnPlay.Value = Tog(_plugin.RestartLevelOnPlay.Value,
                "Restart Level on Play (overrides the selection above)",
                "Every Play reloads the current mission first, whatever is selected above.");
            if (_plugin.RestartLevelOnPlay.Value)
            {
                Hint("Restart is active. The current mission scene will reload before frame 1.");
            }

            GUILayout.Space(4f);
            GUILayout.BeginHorizontal();
            Lbl("Load level scene", "Scene name used by 'Load level', for example 1-1.", GUILayout.Width(120f));
            _plugin.PlayStartLevel.Value = Field(_plugin.PlayStartLevel.Value,
                "Scene to load before frame 1.", GUILayout.Width(260f));
            GUILayout.EndHorizontal();
            Hint("Empty uses the script header's load_level scene.");
            GUILayout.BeginHorizontal();
            Lbl("Startup savestate slot",
                "Slot restored before frame 1 when 'Load savestate' is chosen.", GUILayout.Width(150f));
            // The slot is clamped to 0 to 9, the range shown in the hint beside it.
            _plugin.PlayStartStateSlot.Value = Mathf.Clamp(
                IntField(_plugin.PlayStartStateSlot.Value, 45, "Savestate slot restored before frame 1 when Load savestate is chosen."),
                0, 9);
            Hint("(0-" + 9.ToString() + ")");
            GUILayout.EndHorizontal();
            if (_engine.Script != null)
            {
                TasProperties header = _engine.Script.Properties;
                // LoadLevel and LoadState show their argument. Every other start type shows its
                // enum name in lower case.
                string headerStart = header.StartType == TasStartType.LoadLevel
                    ? "load_level " + header.LoadLevelName
                    : header.StartType == TasStartType.LoadState ? "load_state " + header.LoadStateSlot.ToString()
                    : header.StartType.ToString().ToLowerInvariant();
                Hint("Loaded script header: start_type " + headerStart);
            }
            else
            {
                Hint("No script loaded; header start_type is unavailable.");
            }
            EndCard();

            BeginCard("Workflow");
            GUILayout.BeginHorizontal();
            Lbl("autoload", "A script loaded automatically when the game starts. Absolute, "
                + "or relative to the script folder.", GUILayout.Width(70f));
            _plugin.Autoload.Value = Field(_plugin.Autoload.Value,
                "Path of the script to load at boot. Empty = none.");
            GUILayout.EndHorizontal();
            _plugin.Autoplay.Value = Tog(_plugin.Autoplay.Value, "Autoplay loaded script on boot",
                "Start playing the autoload script as soon as the game boots.");
            Hint("Path may be absolute or relative to " + _plugin.ScriptDirectory);
            GUILayout.BeginHorizontal();
            Lbl("default seed", "Seed written into new scripts.", GUILayout.Width(85f));
            // New scripts take this seed. The text beside it shows the native fixed step from the
            // time controller.
            _plugin.DefaultSeed.Value = IntField(_plugin.DefaultSeed.Value, 90, "Seed written into new scripts.");
            Hint("native step " + _time.NativeFixedStep.ToString("0.####")
                + "s (fixed)");
            GUILayout.EndHorizontal();
            _plugin.GuiVisibleOnStart.Value = Tog(_plugin.GuiVisibleOnStart.Value,
                "Show this window on game start",
                "Open the TAS window as soon as the game starts. Insert toggles it any time.");
            EndCard();

            DrawLoadout();

            GUILayout.BeginHorizontal();
            if (Btn("Save config", "Write every plugin setting to the BepInEx config file now.",
                GUILayout.Width(120f)))
            {
                // Writes every config entry to the BepInEx config file straight away.
                _plugin.ConfigFile.Save();
            }
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// The unlock checkbox is copied into the config entry and into WeaponUnlock.UnlockAll,
        /// each written only when it differs. A value changed in the config elsewhere is therefore
        /// also pushed into WeaponUnlock on the next draw.
        /// </summary>
        private void DrawLoadout()
        {
            BeginCard("Weapons and loadout");
            bool unlock = Tog(_plugin.UnlockAllWeapons.Value, "Unlock all weapons and arms (in-memory, save files untouched)",
                "Report every weapon and arm as owned. Your save file is never changed.");
            if (unlock != _plugin.UnlockAllWeapons.Value)
            {
                _plugin.UnlockAllWeapons.Value = unlock;
            }
            if (WeaponUnlock.UnlockAll != unlock)
            {
                WeaponUnlock.UnlockAll = unlock;
            }
            // A non-null OwnedOverride comes from a script's weapons header and takes priority
            // over the unlock, so the hint warns about it.
            if (WeaponUnlock.OwnedOverride != null)
            {
                Hint("A script's weapons header is active and takes priority over the unlock.");
            }
            GUILayout.BeginHorizontal();
            if (Btn("Give all weapons", "Unlock and equip every weapon and arm right now (in memory only).",
                GUILayout.Width(140f)))
            {
                GiveAllWeapons();
            }
            if (Btn("DUMP fist HUD (temp)", "Temporary diagnostic: write the fist / arm HUD state to a file.",
                GUILayout.Width(160f)))
            {
                DumpFistHud();
            }
            if (Btn("Copy loadout", "Copy the weapons you own and your loadout settings as two script header lines.",
                GUILayout.Width(110f)))
            {
                CopyLoadout();
            }
            bool headerEnabled = GUI.enabled;
            // Writing to the header needs a loaded script. The previous enabled state is restored
            // after the button.
            GUI.enabled = headerEnabled && _engine.Script != null;
            if (Btn("Write to script header", "Store the current weapons and loadout in the loaded script's header.",
                GUILayout.Width(160f)))
            {
                WriteLoadoutToScript();
            }
            GUI.enabled = headerEnabled;
            GUILayout.EndHorizontal();
            Hint("Copy loadout captures the weapons you own and your loadout settings as two script header lines.");
            if (_loadoutText.Length > 0)
            {
                // The return value of the text area is discarded, so text typed into the box is
                // not kept; it is only there for selecting and copying.
                GUILayout.TextArea(_loadoutText, GUILayout.Height(48f));
                Tip("The captured header lines. Select and copy them into your script.");
            }
            StatusLine();
            EndCard();
        }

        /// <summary>
        /// Needs a loaded player component and gun setter. The unlock is turned on in the config
        /// and in WeaponUnlock before ResetWeaponSlots runs, so the refreshed slots see it. If the
        /// refresh fails, the unlock stays on and the bridge's LastError is reported.
        /// </summary>
        private void GiveAllWeapons()
        {
            if (_bridge.PlayerComponent == null || _bridge.GunSetter == null)
            {
                _statusText = "No player loaded.";
                _statusIsError = true;
                return;
            }

            _plugin.UnlockAllWeapons.Value = true;
            WeaponUnlock.UnlockAll = true;
            if (!_bridge.ResetWeaponSlots())
            {
                _statusText = "Unlock is on, but the weapon slots were not refreshed: " + _bridge.LastError;
                _statusIsError = true;
                return;
            }
            // With a script's weapons header active, the refresh does not show all weapons, so
            // this case is reported as an error status.
            _statusText = WeaponUnlock.OwnedOverride != null
                ? "Unlock is on, but a script's weapons header is active and takes priority."
                : "All weapons and arms given (in memory only). Untick the unlock to go back to your real weapons.";
            _statusIsError = WeaponUnlock.OwnedOverride != null;
        }
    }
}
