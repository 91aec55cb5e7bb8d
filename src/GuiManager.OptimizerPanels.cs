/*
 * Draws the optimizer panels in an IMGUI window: an objective and constraints editor, mutation
 * switches, run controls with live telemetry, a highlighted best-score box and a read-only box
 * holding the best framebulks. The panels edit `_optimConfig` in place each GUI pass.
 * `StartOptimizer` reads that config to build a `TasOptimizer`, an `EngineOptimizerHost` and a
 * `TasOptimizerRunner`, then hands the runner to the engine. The telemetry, apply, save and branch
 * actions then read `_optimizer`. `UpdateOptimizerBestTracking` changes state only on Layout
 * events and caches the segment text that the copy button and the text area share. The file also
 * draws a pulsing "PAUSED" label and builds rounded, circular and bar textures from a
 * signed-distance function.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace UltrakillTAS
{
    public sealed partial class GuiManager
    {
        /// <summary>
        /// Edits the objective, direction, scope and constraint list of `_optimConfig` directly. A
        /// single shared text field edits whichever constraint row is selected by
        /// `_optimConstraintIndex`.
        /// </summary>
        private void DrawOptimizerObjective()
        {
            BeginCard("Objective and constraints");

            // If the current objective is not in `_optimObjectives`, `IndexOf` returns -1.
            // Clamping it to 0 keeps the label lookup in range, and the next click then moves to
            // entry 1.
            int oi = Array.IndexOf(_optimObjectives, _optimConfig.Objective);
            if (oi < 0) oi = 0;

            GUILayout.BeginHorizontal();
            Lbl("Target", "What the optimizer tries to improve.", GUILayout.Width(90f));
            // The target wraps around. With five objectives, index 4 goes to (4 + 1) % 5 = 0.
            if (Btn(_optimObjectiveLabels[oi] + "  \u25be", "Click to cycle the target variable.", GUILayout.Width(220f))) _optimConfig.Objective = _optimObjectives[(oi + 1) % _optimObjectives.Length];
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            Lbl("Direction", "Maximize or minimize the target.", GUILayout.Width(90f));
            // The enum's int value picks the highlighted choice. A returned 1 maps to Minimize and
            // any other value maps to Maximize.
            _optimConfig.Direction = ChoiceRow((int)_optimConfig.Direction,
                new[] { "Maximize", "Minimize" },
                new[] { "Bigger is better.", "Smaller is better." }, 0f) == 1 ? OptimDirection.Minimize : OptimDirection.Maximize;
            GUILayout.EndHorizontal();

            GUILayout.Label("Evaluation scope");
            // Uses the same mapping as Direction: 1 gives AllFrames and anything else gives
            // LastFrame.
            _optimConfig.Scope = ChoiceRow((int)_optimConfig.Scope,
                new[] { "Last Frame Only", "Peak Across All Frames" },
                new[] { "Judge the final tick of the segment.", "Judge the best value on any tick (e.g. apex height)." }, 0f) == 1 ? OptimScope.AllFrames : OptimScope.LastFrame;

            GUILayout.Label("Constraints");
            for (int i = 0; i < _optimConfig.Constraints.Count; i++)
            {
                var c = _optimConfig.Constraints[i];
                GUILayout.BeginHorizontal();
                if (Btn(TasOptimizer.VariableName(c.Variable), "Cycle variable.", GUILayout.Width(110f))) c.Variable = NextVariable(c.Variable);
                // The operator cycles by integer arithmetic over four values, so value 3 wraps to
                // 0. `OpText` shows ">=" for anything that is not one of the first three.
                if (Btn(OpText(c.Op), "Cycle operator (<, <=, >, >=).", GUILayout.Width(44f))) c.Op = (OptimOperator)(((int)c.Op + 1) % 4);
                // The button shows at most three decimals, while the "R" format loads the full
                // value into the edit field. For example, 1.23456 shows as "1.235" but edits as
                // "1.23456".
                if (Btn(c.Value.ToString("0.###", CultureInfo.InvariantCulture), "Click to edit: select row, type a value below.", GUILayout.Width(70f)))
                {
                    _optimConstraintIndex = i;
                    _optimConstraintValue = c.Value.ToString("R", CultureInfo.InvariantCulture);
                }
                if (Btn(c.Scope == OptimScope.LastFrame ? "Last" : "All", "Toggle last frame / all frames.", GUILayout.Width(44f))) c.Scope = c.Scope == OptimScope.LastFrame ? OptimScope.AllFrames : OptimScope.LastFrame;
                // The row is removed mid-loop, so the horizontal group is closed before breaking
                // to keep Begin/End calls balanced. The remaining rows redraw on the next pass.
                // The selection is cleared because the indexes after i have shifted.
                if (BtnDanger("X", "Remove this constraint.", GUILayout.Width(26f)))
                {
                    _optimConfig.Constraints.RemoveAt(i);
                    _optimConstraintIndex = -1;
                    GUILayout.EndHorizontal();
                    break;
                }
                GUILayout.EndHorizontal();
            }

            GUILayout.BeginHorizontal();
            // The bounds check keeps a stale selection from indexing past the list. In that case
            // no value field is drawn.
            if (_optimConstraintIndex >= 0 && _optimConstraintIndex < _optimConfig.Constraints.Count)
            {
                _optimConstraintValue = Field(_optimConstraintValue,
                    "Value for the selected constraint.", GUILayout.Width(90f));
                // The value is written back only when the text parses with the invariant culture.
                // While the text is incomplete, such as "-" or "1e", the constraint keeps its
                // previous value.
                if (double.TryParse(_optimConstraintValue, NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                    _optimConfig.Constraints[_optimConstraintIndex].Value = v;
            }
            if (Btn("Add constraint", "Add a row: pos.y < 0 (Last Frame).", GUILayout.Width(120f)))
            {
                // The new row becomes the selected one, so the value field appears at once,
                // starting at "0".
                _optimConfig.Constraints.Add(new OptimConstraint());
                _optimConstraintIndex = _optimConfig.Constraints.Count - 1;
                _optimConstraintValue = "0";
            }
            GUILayout.EndHorizontal();
            EndCard();
        }

        // ------------------------------------------------------------------ mutation section

        private void DrawOptimizerMutations()
        {
            var m = _optimConfig.Mutations;
            BeginCard("Mutations");

            m.MutateYaw = Tog(m.MutateYaw, "Mutate Yaw", "Change yaw on framebulks.");
            // Each step slider is drawn only while its mutation is enabled. A disabled mutation
            // keeps its last step value.
            if (m.MutateYaw) m.YawStep = Slide(m.YawStep, 0.1f, 25f, "Max yaw change per attempt (deg).", GUILayout.Width(220f));
            m.MutatePitch = Tog(m.MutatePitch, "Mutate Pitch", "Change pitch on framebulks.");
            if (m.MutatePitch) m.PitchStep = Slide(m.PitchStep, 0.1f, 25f, "Max pitch change per attempt (deg).", GUILayout.Width(220f));
            m.MutateFramecount = Tog(m.MutateFramecount, "Mutate Framecount / Repeats", "Change tick counts on framebulks.");
            if (m.MutateFramecount)
            {
                // `Slide` works in floats, so the result is rounded to give whole ticks from 1 to
                // 15.
                m.FramecountStep = Mathf.RoundToInt(Slide(m.FramecountStep, 1f, 15f, "Max tick change.", GUILayout.Width(220f)));
                m.KeepTotalTicks = Tog(m.KeepTotalTicks, "Keep total segment ticks", "Borrow ticks from another bulk so the segment length stays fixed.");
            }
            m.MutateMovement = Tog(m.MutateMovement, "Mutate Movement Keys (WASD / flrb)", "Toggle movement keys in field 2.");
            m.MutateDashSlide = Tog(m.MutateDashSlide, "Mutate Dash & Slide (d, s)", "Toggle dash and slide in field 2.");
            m.MutateJump = Tog(m.MutateJump, "Mutate Jump (j)", "Toggle jump in field 3.");
            m.MutateCombat = Tog(m.MutateCombat, "Mutate Combat (1, 2, p, v)", "Off by default.");
            m.MutateWeapons = Tog(m.MutateWeapons, "Mutate Weapon Switches", "Off by default.");

            _optimConfig.ProjectileAwareness = Tog(_optimConfig.ProjectileAwareness, "Lock Shots to Airborne Projectiles/Coins",
                "Aim firing frames at the tracked grenade or coin.");

            // Rounding the slider gives an integer count of 1 to 4 framebulks per attempt.
            m.BulksPerIteration = Mathf.RoundToInt(Slide(m.BulksPerIteration, 1f, 4f,
                "Framebulks mutated per attempt.", GUILayout.Width(220f)));

            Hint("Single-Frame Mode is not implemented (splitting bulks into 1-tick frames).");
            EndCard();
        }
        // ------------------------------------------------------------------ control and telemetry

        private void DrawOptimizerControl()
        {
            BeginCard("Control and telemetry");

            // The run counts as live if either the engine or the optimizer reports it. Both ifs
            // test the same value, so exactly one of Start or Stop is drawn.
            bool running = _engine.OptimizerRunning || (_optimizer != null && _optimizer.Running);
            GUILayout.BeginHorizontal();
            if (!running)
                if (BtnPrimary("START OPTIMIZER", "Begin the brute-force search on the window above.", GUILayout.Width(180f))) StartOptimizer();
            if (running)
                if (BtnDanger("STOP OPTIMIZER", "Stop the search and keep the best found.", GUILayout.Width(180f))) _engine.StopOptimizerRun();
            GUILayout.EndHorizontal();

            // While seeking, the status shows fast-forward progress toward StartTick. Otherwise it
            // shows the attempt count and the window being searched.
            if (_engine.OptimizerRunning)
            {
                GUILayout.Label(_engine.OptimizerSeeking
                    ? "Status: fast-forwarding to start tick " + _optimConfig.StartTick
                        + " (tick " + _engine.CurrentTick + ")"
                    : "Status: attempt " + (_optimizer != null ? _optimizer.Iterations : 0)
                        + " on ticks " + _optimConfig.StartTick + ".." + _optimConfig.EndTick
                        + " (tick " + _engine.CurrentTick + ")");
            }

            if (_optimizer != null)
            {
                // Attempt count, speed, invalid rate, then the current best as its own
                // highlighted box and the optimizer's log entries, in order.
                float lifeSeconds = Mathf.Max(0.001f, Time.realtimeSinceStartup - _optimStartedAt);
                // Speed is the average over the whole run, with elapsed time floored at 1 ms so it
                // never divides by zero. For example, 600 attempts in 20 s show "30.0 it/s". If 30
                // of them are invalid, the rate shows "5% invalid".
                double speed = _optimizer.Iterations / lifeSeconds;
                double invalidPct = _optimizer.Iterations > 0
                    ? 100.0 * _optimizer.InvalidCount / _optimizer.Iterations : 0.0;
                GUILayout.Label("Speed: " + speed.ToString("0.0", CultureInfo.InvariantCulture)
                    + " it/s (" + invalidPct.ToString("0", CultureInfo.InvariantCulture) + "% invalid) | Attempts: " + _optimizer.Iterations);

                DrawOptimizerBestBlock();

                foreach (string entry in _optimizer.Log)
                {
                    Hint(entry);
                }
            }

            GUILayout.BeginHorizontal();
            // The result actions stay hidden until the optimizer holds a non-empty best segment.
            bool haveResult = _optimizer != null && _optimizer.BestSegment != null && _optimizer.BestSegment.Count > 0;
            if (haveResult && Btn("Apply Best to Current Script",
                "Splice the best framebulks over the window.", GUILayout.Width(200f))) ApplyBest();
            if (haveResult && Btn("Save Best to File", "Write optimization-best.uktas in the scripts folder.",
                GUILayout.Width(150f))) SaveBest();
            GUILayout.EndHorizontal();
            // This button sits outside the horizontal group, so it takes its own row below Apply
            // and Save.
            if (haveResult && Btn("Save as New Branch", "Project open: add a branch at Start Tick. No project: save <name>_optimized.uktas.", GUILayout.Width(170f))) SaveAsNewBranch();

            DrawOptimizerSegmentBox();
            EndCard();
        }

        /// <summary>Styles for the highlighted best-score box. These are rounded textures, not
        /// plain box boxes, so the panels do not end up with square corners. Built once.</summary>
        private void EnsureOptimizerBestStyles()
        {
            // Returns early once styles exist, so textures and styles are built once and reused
            // across GUI passes.
            if (_optimBestBoxStyle != null) return;

            EnsureEditorFont();
            // Both backgrounds are 24 px squares with a 6 px radius. The 8 px border slices below
            // keep the corners unstretched when the box is resized. The flash texture has a 2 px
            // border instead of 1 px.
            _texOptimBest = RoundedTexture(24, 6f, new Color32(0x28, 0x22, 0x1C, 0xFF), ColAccent, 1f);
            _texOptimBestFlash = RoundedTexture(24, 6f, new Color32(0x1E, 0x3A, 0x24, 0xFF), ColGood, 2f);

            _optimBestBoxStyle = new GUIStyle(GUIStyle.none);
            _optimBestBoxStyle.normal.background = _texOptimBest;
            _optimBestBoxStyle.border = new RectOffset(8, 8, 8, 8);
            _optimBestBoxStyle.padding = new RectOffset(12, 12, 8, 8);
            _optimBestBoxStyle.margin = new RectOffset(2, 2, 4, 4);

            // The flash style copies the normal style and swaps only the background. Padding and
            // margins stay identical, so the box does not shift when it starts or stops flashing.
            _optimBestFlashBoxStyle = new GUIStyle(_optimBestBoxStyle);
            _optimBestFlashBoxStyle.normal.background = _texOptimBestFlash;

            _optimBestHeadStyle = new GUIStyle(_sectionStyle);
            _optimBestHeadStyle.margin = new RectOffset(0, 0, 0, 2);
            _optimBestFlashHeadStyle = new GUIStyle(_optimBestHeadStyle);
            _optimBestFlashHeadStyle.normal.textColor = ColGood;

            _optimBestValueStyle = new GUIStyle(_bodyStyle);
            _optimBestValueStyle.fontSize = 18;
            _optimBestValueStyle.fontStyle = FontStyle.Bold;
            _optimBestValueStyle.normal.textColor = ColText;

            // Starts from the custom skin's text area when one is loaded, else the default skin's.
            // Word wrap is off so each framebulk stays on one line.
            var base_ = _skin != null ? _skin.textArea : GUI.skin.textArea;
            _optimSegmentAreaStyle = new GUIStyle(base_);
            _optimSegmentAreaStyle.wordWrap = false;
            _optimSegmentAreaStyle.fontSize = 12;
            if (_editorFont != null) _optimSegmentAreaStyle.font = _editorFont;
        }

        private static string FormatOptimScore(double value)
        {
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        private static string FormatOptimDelta(double value)
        {
            // The three sections format positive, negative and zero values. For example, 0.5 gives
            // "+0.5", -2.25 gives "-2.25" and 0 gives "0". A nonzero value that rounds to zero,
            // such as 0.0001, also takes the zero section and shows "0".
            return value.ToString("+0.###;-0.###;0", CultureInfo.InvariantCulture);
        }

        /// <summary>Detects improvements to the best score and keeps the cached segment text
        /// in step with the latest best. Called from both the box and the numbers.</summary>
        private void UpdateOptimizerBestTracking()
        {
            // State changes only on Layout events, so the Layout and Repaint passes of one frame
            // see the same flash flag and text.
            if (Event.current.type != EventType.Layout) return;

            var opt = _optimizer;
            // With no optimizer, all tracking and the cached text are cleared, so a later run
            // starts fresh.
            if (opt == null)
            {
                _optimTrackedFor = null;
                _optimTextFor = null;
                _optimSegmentText = string.Empty;
                _optimBestFlashing = false;
                return;
            }

            double score = opt.BestScore;

            // A new optimizer instance resets tracking. The -1000 timestamp keeps the flash off
            // until a real improvement arrives.
            if (!ReferenceEquals(_optimTrackedFor, opt))
            {
                _optimTrackedFor = opt;
                _optimTrackReady = false;
                _optimHasImprovement = false;
                _optimLastImprovement = 0;
                _optimBestChangedAt = -1000f;
            }

            // Only track once the run is live, taking the score at that point as the
            // baseline, so nothing counts as an improvement before then.
            if (!_optimTrackReady)
            {
                if (opt.Running)
                {
                    _optimTrackReady = true;
                    _optimLastSeenBest = score;
                }
            }
            else if (score != _optimLastSeenBest)
            {
                // Each change updates the last seen score, but only a change in the configured
                // direction counts. For example, when maximizing, 10.2 to 10.5 gives +0.3 and
                // flashes. When minimizing, the same change is recorded but does not flash.
                double delta = score - _optimLastSeenBest;
                _optimLastSeenBest = score;

                // Counts as an improvement only when it moves in the right direction,
                // so a worse score cannot flash green.
                bool improved = opt.Config.Direction == OptimDirection.Maximize ? delta > 0 : delta < 0;
                if (improved)
                {
                    _optimHasImprovement = true;
                    _optimLastImprovement = delta;
                    _optimBestChangedAt = Time.realtimeSinceStartup;
                }
            }

            // The box flashes for `OptimBestFlashSeconds` after the last improvement, measured in
            // real time.
            _optimBestFlashing = Time.realtimeSinceStartup - _optimBestChangedAt < OptimBestFlashSeconds;

            // Rebuild the segment text only when the best changes. Building it on every
            // event would reallocate a large string many times per second.
            IList<TasFrameLine> segment = opt.BestSegment;
            int count = segment != null ? segment.Count : 0;
            // The text is rebuilt when the optimizer, the score or the line count changes. The
            // score is compared with exact equality because both values are copied from the same
            // `BestScore`.
            if (!ReferenceEquals(_optimTextFor, opt) || _optimTextScore != score || _optimTextCount != count)
            {
                _optimTextFor = opt;
                _optimTextScore = score;
                _optimTextCount = count;

                // Reserves 48 characters per line as a starting capacity, and the builder grows
                // past that if needed.
                var sb = new StringBuilder(count * 48);
                for (int i = 0; i < count; i++)
                {
                    sb.AppendLine(segment[i].ToPipeLine());
                }
                _optimSegmentText = sb.ToString();
            }
        }

        /// <summary>
        /// Called only while `_optimizer` is set. The bracketed number is the last improvement step
        /// once one has been seen, else the total change against the baseline. For example, with
        /// baseline 10, best 12.5 and a last step of 0.5, it shows "Best: 12.5  (+0.5)" and "Total
        /// vs baseline: +2.5".
        /// </summary>
        private void DrawOptimizerBestBlock()
        {
            UpdateOptimizerBestTracking();
            EnsureOptimizerBestStyles();

            bool flash = _optimBestFlashing;
            double score = _optimizer.BestScore;
            double total = score - _optimizer.BaselineScore;
            double shown = _optimHasImprovement ? _optimLastImprovement : total;

            GUILayout.BeginVertical(flash ? _optimBestFlashBoxStyle : _optimBestBoxStyle);
            GUILayout.Label(flash ? "NEW BEST" : "CURRENT BEST",
                flash ? _optimBestFlashHeadStyle : _optimBestHeadStyle);
            GUILayout.Label("Best: " + FormatOptimScore(score) + "  (" + FormatOptimDelta(shown) + ")",
                _optimBestValueStyle);
            Hint("Baseline: " + FormatOptimScore(_optimizer.BaselineScore)
                + "  |  Total vs baseline: " + FormatOptimDelta(total)
                + (_optimHasImprovement ? "  |  Last step shown in brackets" : ""));
            GUILayout.EndVertical();
        }

        private void DrawOptimizerSegmentBox()
        {
            // Draws nothing until a non-empty best segment exists, so no empty scroll view
            // appears.
            if (_optimizer == null || _optimizer.BestSegment == null || _optimizer.BestSegment.Count == 0) return;

            UpdateOptimizerBestTracking();
            EnsureOptimizerBestStyles();

            GUILayout.BeginHorizontal();
            Hint("Framebulks for ticks " + _optimizer.Config.StartTick + ".." + _optimizer.Config.EndTick
                + " (best so far). Click inside, Ctrl+A then Ctrl+C to copy.");
            if (Btn("Copy", "Copy these framebulk lines to the clipboard.", GUILayout.Width(60f)))
            {
                // Copies the cached text, which matches the best segment as of the most recent
                // Layout event.
                GUIUtility.systemCopyBuffer = _optimSegmentText;
                _plugin.Toast("Copied " + _optimizer.BestSegment.Count + " framebulk line(s).", false);
            }
            GUILayout.EndHorizontal();

            // The box is read-only: while it has focus, printable keys, Backspace, Delete,
            // Enter and Ctrl+V / Ctrl+X are swallowed before the control sees them, so
            // selecting and copying still work and the content can be replaced freely.
            Event current = Event.current;
            if (current.type == EventType.KeyDown &&
                GUI.GetNameOfFocusedControl() == OptimSegmentControlName)
            {
                // Command is counted with Control, so the same shortcuts work on macOS keyboards.
                bool ctrl = current.control || current.command;
                // Printable keys are swallowed only without a modifier, so Ctrl+A and Ctrl+C still
                // reach the control.
                bool printable = !ctrl && current.character >= 32 && current.character != 127;
                bool structural = current.keyCode == KeyCode.Backspace ||
                                  current.keyCode == KeyCode.Delete ||
                                  current.keyCode == KeyCode.Return ||
                                  current.keyCode == KeyCode.KeypadEnter ||
                                  (ctrl && (current.keyCode == KeyCode.V || current.keyCode == KeyCode.X));
                if (printable || structural) current.Use();
            }

            _optimSegmentScroll = GUILayout.BeginScrollView(_optimSegmentScroll,
                GUILayout.Height(150f));
            // This must come directly before `TextArea` so the focused-control name checked above
            // refers to this box. The `TextArea` result is discarded, so the shown text always
            // comes from the cache.
            GUI.SetNextControlName(OptimSegmentControlName);
            GUILayout.TextArea(_optimSegmentText, _optimSegmentAreaStyle);
            GUILayout.EndScrollView();

        }


        /// <summary>
        /// Steps run in this order: require a script, resolve the tick window, validate it, copy
        /// the segment, build the optimizer and host, then ask the engine to start. Any failure
        /// stops with an error toast.
        /// </summary>
        private void StartOptimizer()
        {
            if (_engine.Script == null) { _plugin.Toast("Optimizer: no script loaded.", true); return; }
            // Passes -1 as the fallback for each field. The window check below rejects a negative
            // start.
            int start = ParseTickField(_optimStartText, -1);
            int end = ParseTickField(_optimEndText, -1);

            // Prefer the script's own markers when it has them, so the window needs no typing.
            if (TasOptimizer.ResolveMarkerTicks(_engine.Script, out int markerStart, out int markerEnd))
            {
                start = markerStart;
                end = markerEnd;
                _optimStartText = start.ToString(CultureInfo.InvariantCulture);
                _optimEndText = end.ToString(CultureInfo.InvariantCulture);
            }

            // The window must be non-empty. Start 100 with end 100 is rejected, while start 100
            // with end 101 is accepted.
            if (start < 0 || end <= start) { _plugin.Toast("Optimizer: set Start Tick below End Tick.", true); return; }
            _optimConfig.StartTick = start;
            _optimConfig.EndTick = end;

            List<TasFrameLine> segment;
            string error;
            if (!ExtractSegment(start, end, out segment, out error))
            {
                _plugin.Toast("Optimizer: " + error, true);
                return;
            }

            // The seed comes from the current clock, so separate starts do not share a search
            // sequence. `_optimStartedAt` feeds the speed readout.
            _optimizer = new TasOptimizer(_optimConfig, _optimBoxes, segment, UnconnectedRunner, (int)DateTime.Now.Ticks);
            _optimStartedAt = Time.realtimeSinceStartup;

            var host = new EngineOptimizerHost(_engine, _states, _bridge, _engine.Script, _engine.ScriptPath,
                start, end, msg => _plugin.Toast(msg, false));
            // The host takes its headless, full-replay and aim-lock flags from the config at start
            // time. Changes made after starting do not reach this host.
            host.Headless = _optimConfig.UseFastForwardHeadless;
            host.FullReplay = _optimConfig.RollbackFullReplay;
            host.AimLockEnabled = _optimConfig.ProjectileAwareness;

            var runner = new TasOptimizerRunner(_optimizer, host);
            string startError;
            if (!_engine.StartOptimizerRun(runner, out startError))
            {
                _plugin.Toast("Optimizer: " + startError, true);
                return;
            }

            _plugin.Toast("Optimizer started. Fast-forwarding (FFF) to tick " + start + " first.", false);
        }

        /// <summary>
        /// Saves the best segment spliced over the loaded script: as a new branch when a project
        /// is open, otherwise as name_optimized.uktas beside the script (or in the scripts folder).
        /// </summary>
        private void SaveAsNewBranch()
        {
            // Guards against running before a best segment exists.
            if (_optimizer == null || _optimizer.BestSegment == null || _optimizer.BestSegment.Count == 0)
            {
                _plugin.Toast("Optimizer: no best segment yet.", true);
                return;
            }
            try
            {
                var start = _optimConfig.StartTick;
                var end = _optimConfig.EndTick;

                // Splice the optimized segment over a copy of the loaded script.
                TasScript spliced = TasScript.Parse(_engine.Script.Serialize(), "optimized");
                string spliceError;
                if (!TasOptimizer.SpliceSegment(spliced, start, end, _optimizer.BestSegment, out spliceError))
                {
                    _plugin.Toast("Save as branch failed: " + spliceError, true);
                    return;
                }

                if (_plugin.Project != null)
                {
                    BranchProject project = _plugin.Project;
                    UktasBranch branch = project.AddDivergentBranch("Optimized @" + start, _engine.Script, spliced, start);
                    _plugin.Toast("Added branch '" + branch.Name + "' to " + Path.GetFileName(project.ProjectPath)
                        + "; bridged script updated. Switch in the Branches tab.", false);
                    return;
                }

                // With no script path, the output is "script_optimized.uktas" in the scripts
                // folder. For `levels/run.uktas`, it is `levels/run_optimized.uktas`.
                string dir = string.IsNullOrEmpty(_engine.ScriptPath)
                    ? _plugin.ScriptDirectory
                    : Path.GetDirectoryName(_engine.ScriptPath);
                string name = string.IsNullOrEmpty(_engine.ScriptPath)
                    ? "script"
                    : Path.GetFileNameWithoutExtension(_engine.ScriptPath);
                string path = Path.Combine(dir, name + "_optimized.uktas");
                spliced.Save(path);
                _plugin.Toast("Saved " + path, false);
            }
            catch (Exception ex)
            {
                _plugin.Toast("Save as branch failed: " + ex.Message, true);
            }
        }




        /// <summary>Takes the lines that cover ticks [start, end) out of the loaded script.</summary>
        private bool ExtractSegment(int start, int end, out List<TasFrameLine> segment, out string error)
        {
            segment = new List<TasFrameLine>();
            error = null;
            TickLocation s = _engine.Script.Locate(start);
            TickLocation e = _engine.Script.Locate(end);
            // Both ticks must land at offset zero inside a line. A tick partway through a
            // framebulk fails.
            if (!s.Valid || !e.Valid || s.TickWithinLine != 0 || e.TickWithinLine != 0)
            {
                error = "start and end must fall on framebulk boundaries.";
                return false;
            }
            for (int i = s.LineIndex; i < e.LineIndex; i++) segment.Add(_engine.Script.Lines[i].Clone());
            return true;
        }

        /// <summary>Splices the best segment into the loaded script over the window, saving if a path is known.</summary>
        private void ApplyBest()
        {
            // Splices into the loaded script in memory, reading the window from the text fields.
            // `StartOptimizer` sets those fields to the marker ticks when the script has markers.
            // The file is written only when the script has a path.
            string error;
            int a = ParseTickField(_optimStartText, -1);
            int b = ParseTickField(_optimEndText, -1);
            if (!TasOptimizer.SpliceSegment(_engine.Script, a, b, _optimizer.BestSegment, out error))
            {
                _plugin.Toast("Apply failed: " + error, true);
                return;
            }
            if (string.IsNullOrEmpty(_engine.ScriptPath))
            {
                _plugin.Toast("Spliced in memory. Script has no file path; save from the editor.", false);
                return;
            }
            try
            {
                _engine.Script.Save(_engine.ScriptPath);
                _plugin.Toast("Applied best segment and saved " + Path.GetFileName(_engine.ScriptPath), false);
            }
            catch (Exception e)
            {
                _plugin.Toast("Save failed: " + e.Message, true);
            }
        }

        /// <summary>Writes the best segment to its own file in the scripts folder.</summary>
        private void SaveBest()
        {
            try
            {
                // Uses the same fixed file name in the scripts folder on every save.
                string path = Path.Combine(_plugin.ScriptDirectory, "optimization-best.uktas");
                TasOptimizer.SaveSegment(_engine.Script, _optimizer.BestSegment, path);
                _plugin.Toast("Saved " + path, false);
            }
            catch (Exception e)
            {
                _plugin.Toast("Save failed: " + e.Message, true);
            }
        }

        private static string OpText(OptimOperator op)
        {
            // The default arm covers `GreaterEq` and any value outside the first three.
            switch (op)
            {
                case OptimOperator.Less: return "<";
                case OptimOperator.LessEq: return "<=";
                case OptimOperator.Greater: return ">";
                default: return ">=";
            }
        }

        /// <summary>
        /// Moves to the next variable in this fixed order, wrapping from Speed3D to PosX. A
        /// variable not in the list gets -1 from `IndexOf`, so it becomes order[0], PosX.
        /// </summary>
        private static OptimObjective NextVariable(OptimObjective v)
        {
            // Cycle only the position, velocity and speed variables.
            var order = new[]
            {
                OptimObjective.PosX, OptimObjective.PosY, OptimObjective.PosZ,
                OptimObjective.VelX, OptimObjective.VelY, OptimObjective.VelZ,
                OptimObjective.SpeedXZ, OptimObjective.Speed3D
            };
            int i = Array.IndexOf(order, v);
            return order[(i + 1) % order.Length];
        }

        private bool IsClockPaused()
        {
            // While stepping, the label follows the clock's own paused state.
            switch (_engine.Mode)
            {
                case EngineMode.Paused:
                    return true;
                case EngineMode.StepFrameAdvance:
                case EngineMode.StepTickAdvance:
                    return _time.Paused;
                default:
                    return false;
            }
        }

        private void DrawPausedLabel()
        {
            // Hidden when disabled in settings or during a clean recording. It draws only on
            // Repaint events, so no layout pass is needed.
            if (!_plugin.PausedLabelEnabled.Value || _plugin.CleanRecordingActive) return;
            if (Event.current.type != EventType.Repaint || !IsClockPaused()) return;

            EnsureHudStyles();
            // Size is clamped to 12–96. The offset, clamped to 0–600, lifts the label above screen
            // centre.
            float size = Mathf.Clamp(_plugin.PausedLabelSize.Value, 12, 96);
            float x = Screen.width * 0.5f;
            float y = Screen.height * 0.5f - Mathf.Clamp(_plugin.PausedLabelOffsetY.Value, 0, 600);
            // Alpha oscillates between 0.64 and 1.0 at 3.2 rad/s, a period of about 1.96 s.
            float pulse = 0.82f + 0.18f * Mathf.Sin(TimeController.RealTime * 3.2f);
            var col = new Color(1f, 0.88f, 0.62f, pulse);

            // Painted with the game's font so it matches the game's own "PAUSED".
            // Falls back to an outlined IMGUI label if the painter could not draw it.
            if (DrawGameFontText(x, y, "PAUSED", size, col, outline: true)) return;

            // The fallback style is created once, but font and size are reassigned on every call
            // so setting changes take effect.
            if (_pausedStyle == null)
            {
                _pausedStyle = new GUIStyle(_speedoStyle);
                _pausedStyle.alignment = TextAnchor.MiddleCenter;
                _pausedStyle.fontStyle = FontStyle.Bold;
            }
            _pausedStyle.font = GameFont();
            _pausedStyle.fontSize = Mathf.RoundToInt(size);
            // The rect is 400 px wide centred on x, and 1.4 × size tall centred on y.
            var rect = new Rect(x - 200f, y - size * 0.7f, 400f, size * 1.4f);
            DrawOutlined(rect, "PAUSED", _pausedStyle, col, pulse, size);
        }

        /// <summary>Builds a small RGBA texture from a per-pixel function.</summary>
        private Texture2D NewTexture(int width, int height, Func<int, int, Color> pixel)
        {
            // `HideAndDontSave` keeps the texture out of scenes and asset unloading. Clamp
            // wrapping stops edge pixels from bleeding across when the texture is 9-sliced.
            var tex = new Texture2D(width, height, TextureFormat.RGBA32, false);
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            var pixels = new Color[width * height];
            for (int y = 0; y < height; y++)
            {
                // Pixels are stored row-major as `SetPixels` expects, starting from the bottom row
                // (y = 0).
                for (int x = 0; x < width; x++) pixels[y * width + x] = pixel(x, y);
            }
            tex.SetPixels(pixels);
            // `Apply` is called without building mipmaps and without marking the texture
            // non-readable.
            tex.Apply(false, false);
            return tex;
        }

        /// <summary>
        /// Returns the signed distance from a pixel centre to a rounded rectangle: negative inside,
        /// zero on the edge, positive outside. For a 24 px square with radius 6, pixel (11, 11)
        /// gives -11.5 (deep inside), and corner pixel (0, 0) gives about +1.78 (outside).
        /// </summary>
        private static float RoundedDistance(float x, float y, float width, float height, float radius)
        {
            float dx = Mathf.Abs(x + 0.5f - width * 0.5f) - (width * 0.5f - radius);
            float dy = Mathf.Abs(y + 0.5f - height * 0.5f) - (height * 0.5f - radius);
            float ox = Mathf.Max(dx, 0f);
            float oy = Mathf.Max(dy, 0f);
            return Mathf.Sqrt(ox * ox + oy * oy) + Mathf.Min(Mathf.Max(dx, dy), 0f) - radius;
        }

        /// <summary>A rounded rectangle with an anti-aliased border, used as a 9-slice base.</summary>
        private Texture2D RoundedTexture(int size, float radius, Color fill, Color border, float borderWidth)
        {
            return NewTexture(size, size, (x, y) =>
            {
                float d = RoundedDistance(x, y, size, size, radius);
                // Coverage is 1 at d ≤ -0.5 and 0 at d ≥ 0.5, which anti-aliases the edge across
                // one pixel.
                float coverage = Mathf.Clamp01(0.5f - d);           // outside the outer edge
                // Reaches 0 when d ≤ -(borderWidth + 0.5) and 1 when d ≥ -(borderWidth - 0.5). So
                // a band about borderWidth pixels wide inside the edge takes the border colour;
                // with width 1, d = -1.5 is fill and d = -0.5 is border.
                float toBorder = Mathf.Clamp01(0.5f + d + borderWidth);
                Color c = Color.Lerp(fill, border, toBorder);
                c.a *= coverage;
                return c;
            });
        }

        private Texture2D SolidTexture(Color color)
        {
            // Every pixel of the 4×4 texture gets the same colour.
            return NewTexture(4, 4, (x, y) => color);
        }

        private Texture2D CircleTexture(int size, Color fill, Color rim)
        {
            return NewTexture(size, size, (x, y) =>
            {
                // A radius of half the size shrinks the straight sides to zero, so the shape is a
                // circle. The rim blends in over roughly the outer 1.5–2.5 px.
                float d = RoundedDistance(x, y, size, size, size * 0.5f);
                float coverage = Mathf.Clamp01(0.5f - d);
                Color c = Color.Lerp(fill, rim, Mathf.Clamp01(0.5f + d + 1.5f));
                c.a *= coverage;
                return c;
            });
        }

        /// <summary>A rounded horizontal bar of the given height, centred vertically in a square texture.</summary>
        private Texture2D TrackTexture(int size, int barHeight, Color fill)
        {
            return NewTexture(size, size, (x, y) =>
            {
                // The bar spans from bottom to top, centred vertically. For size 16 and bar height
                // 4, that is y 6 to 10.
                float top = (size + barHeight) * 0.5f;
                float bottom = (size - barHeight) * 0.5f;
                // Shifting y by bottom and using half the bar height as radius gives pill-shaped
                // ends. Pixels outside the band are forced transparent below.
                float d = RoundedDistance(x, y - bottom, size, barHeight, barHeight * 0.5f);
                float coverage = y + 0.5f >= bottom && y + 0.5f <= top ? Mathf.Clamp01(0.5f - d) : 0f;
                Color c = fill;
                c.a *= coverage;
                return c;
            });
        }
    }
}
