/*
 * Draws two tabs of the TAS window with Unity's immediate-mode GUI: an overlays tab bound to the
 * plugin's BepInEx config entries, and an optimizer tab that edits the tick window, rollback and
 * execution choices and the spatial goal boxes. In the overlays tab, each control reads the
 * current value, shows it, and assigns the control's result back on the same frame. The optimizer
 * tab first creates its config and box set if needed, then keeps the start and end tick text in
 * step with the script's markers before drawing those fields. PushOptimizerOverlay hands the same
 * box set and the optimizer's recorded paths to the trajectory renderer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using UnityEngine;

namespace UltrakillTAS
{
    public sealed partial class GuiManager
    {
        /// <summary>
        /// Builds the overlays tab as a stack of cards. Each toggle line feeds the current config
        /// value into Tog and stores its return value, so the entry only differs from before on a
        /// frame where the user clicked.
        /// </summary>
        private void DrawOverlays()
        {
            BeginCard("HUD panel");
            _plugin.ShowHud.Value = Tog(_plugin.ShowHud.Value, "Show the HUD panel (F12)",
                "The info panel with tick, speed, position and inputs.");
            // Splits the HUD options into two columns: the left one is fixed at 400 px and the
            // right one takes whatever width is left.
            GUILayout.BeginHorizontal();
                GUILayout.BeginVertical(GUILayout.Width(400));
                    _plugin.HudShowProgress.Value = Tog(_plugin.HudShowProgress.Value, "Mode, tick, time, frametime, fps",
                        "Playback mode, current tick, elapsed time, tick length and render fps.");
                    _plugin.HudShowSpeed.Value = Tog(_plugin.HudShowSpeed.Value, "Speed (horizontal / vertical / total)", "Player speed in units per second.");
                    _plugin.HudShowVelocity.Value = Tog(_plugin.HudShowVelocity.Value, "Velocity vector (X, Y, Z)", "The three components of the player's velocity.");
                    _plugin.HudShowPosition.Value = Tog(_plugin.HudShowPosition.Value, "Position (X, Y, Z)", "Where the player is in the level.");
                    _plugin.HudShowAngles.Value = Tog(_plugin.HudShowAngles.Value, "Camera pitch / yaw", "Where the camera is looking.");
                GUILayout.EndVertical();
                GUILayout.BeginVertical();
                    _plugin.HudShowVitals.Value = Tog(_plugin.HudShowVitals.Value, "Health, hard damage, dash charge", "HP, hard damage and dash charge (stamina bars).");
                    _plugin.HudShowState.Value = Tog(_plugin.HudShowState.Value, "Ground / slide / dash / jump state",
                        "Whether V1 is grounded, sliding, dashing or jumping.");
                    _plugin.HudShowWeapon.Value = Tog(_plugin.HudShowWeapon.Value, "Equipped weapon", "Current weapon, slot and variation.");
                    _plugin.HudShowInputs.Value = Tog(_plugin.HudShowInputs.Value, "Held buttons as text", "The buttons held this tick, written as text.");
                    _plugin.HudShowRng.Value = Tog(_plugin.HudShowRng.Value, "RNG seed and state", "The random seed and whether randomness is deterministic.");
                    _plugin.HudEntityInspector.Value = Tog(_plugin.HudEntityInspector.Value, "Entity inspector (look_at ID under crosshair)",
                        "Show the ID, type and state of the enemy or object under the crosshair.");
                    _plugin.HudShowHit.Value = Tog(_plugin.HudShowHit.Value, "Surface hit coordinate under crosshair",
                        "Show \"hit x y z\" for the surface the crosshair points at, or \"hit none\".");
                    _plugin.HudShowLevelStats.Value = Tog(_plugin.HudShowLevelStats.Value, "Level stats (kills, score, time, ranks, challenge)",
                        "Live kills, score and time with their ranks, the total rank and the challenge, plus what each needs for an S (a P rank needs all three S). " +
                        "Shows -- outside a level.");
                    GUILayout.BeginHorizontal();
                    // Only triggers the copy on the frame the button is pressed. Reading the hit
                    // point, formatting it and reporting a miss are all left to CopyHitCoordinate.
                    if (Btn("Copy hit coordinate",
                        "Copy the surface point under the crosshair to the clipboard as \"x y z\" (3 decimals). Shows a message if there is no hit.",
                        GUILayout.Width(170)))
                    {
                        CopyHitCoordinate();
                    }
                    GUILayout.EndHorizontal();
                GUILayout.EndVertical();
            GUILayout.EndHorizontal();
            EndCard();

            BeginCard("Visuals");
            _plugin.HideViewmodels.Value = Tog(_plugin.HideViewmodels.Value, "Hide first-person viewmodels (weapons and arms; visual only)",
                "Do not draw the weapon and arm models in front of the camera. Gameplay is unaffected.");
            _plugin.ShowHitboxes.Value = Tog(_plugin.ShowHitboxes.Value, "Show enemy hitboxes", "Outline the collision boxes of nearby enemies.");
            _plugin.ShowPlayerHitbox.Value = Tog(_plugin.ShowPlayerHitbox.Value, "Show local player hitbox (collision bounds)", "Outline V1's own collision shape.");
            // Freecam state is read from the plugin rather than from a config entry. SetFreecam is
            // called only when the toggle actually flips, not on every redraw.
            bool freecamBefore = _plugin.FreecamActive;
            bool freecamNow = Tog(freecamBefore, "Freecam (" + _plugin.KeyToggleFreecam.Value +
                "): WASD, Space up, Q down; Shift fast, Ctrl slow", "Fly a free camera around the level without moving V1.");
            if (freecamNow != freecamBefore) _plugin.SetFreecam(freecamNow);
            GUILayout.BeginHorizontal();
            Lbl("Freecam speed", "How fast the freecam flies, in units per second.", GUILayout.Width(150));
            // The slider returns a float between 1 and 100, while the stored speed is kept as a
            // whole number (see the write-back below).
            float freecamSpeedSlider = Slide(_plugin.FreecamSpeed.Value, 1f, 100f, "Freecam speed.", GUILayout.Width(180));
            GUILayout.Label(freecamSpeedSlider.ToString("0", CultureInfo.InvariantCulture) + " u/s", GUILayout.Width(60));
            GUILayout.EndHorizontal();
            // Writes back only when the slider has moved more than half a unit, rounding to a
            // whole number. For example, with a stored value of 20, a slider at 20.3 is ignored
            // and a slider at 20.7 stores 21. This stops fractional jitter from rewriting the
            // entry every frame.
            if (Math.Abs(freecamSpeedSlider - _plugin.FreecamSpeed.Value) > 0.5f) _plugin.FreecamSpeed.Value = Mathf.Round(freecamSpeedSlider);
            _plugin.FreecamShowV1Body.Value = Tog(_plugin.FreecamShowV1Body.Value, "Show V1 playermodel in freecam", "While freecam is on, show V1's full body renderers. Restored when freecam ends.");
            GUILayout.BeginHorizontal();
            _plugin.ShowTriggers.Value = Tog(_plugin.ShowTriggers.Value, "Show triggers (level trigger / event volumes)",
                "Outline the level's trigger volumes with their names. Read only.", GUILayout.Width(330));
            Lbl("within", "Only triggers closer than this are drawn.", GUILayout.Width(44));
            // Same pattern as the freecam speed, over a 5 to 500 unit range; the result is also
            // rounded when written back.
            float triggersDistSlider = Slide(_plugin.ShowTriggersDistance.Value, 5f, 500f, "Trigger draw distance.", GUILayout.Width(160));
            GUILayout.Label(triggersDistSlider.ToString("0", CultureInfo.InvariantCulture) + " u", GUILayout.Width(50));
            GUILayout.EndHorizontal();
            if (Math.Abs(triggersDistSlider - _plugin.ShowTriggersDistance.Value) > 0.5f) _plugin.ShowTriggersDistance.Value = Mathf.Round(triggersDistSlider);
            GUILayout.BeginHorizontal();
            _plugin.ShowTriggersSolid.Value = Tog(_plugin.ShowTriggersSolid.Value, "Solid boxes", "Fill each trigger volume instead of drawing only its outline.", GUILayout.Width(110));
            Lbl("opacity", "How opaque the solid trigger boxes are.", GUILayout.Width(50));
            // The opacity runs from 0.02 to 1. The label shows it as a whole percentage, so 0.42
            // reads as 42%.
            float trigOpSlider = Slide(_plugin.ShowTriggersOpacity.Value, 0.02f, 1f, "Solid trigger box opacity.", GUILayout.Width(160));
            GUILayout.Label(Mathf.RoundToInt(trigOpSlider * 100f) + "%", GUILayout.Width(50));
            GUILayout.EndHorizontal();
            // Opacity is stored unrounded. The 0.005 threshold is half a percent, so only moves
            // big enough to change the displayed percentage are written.
            if (Math.Abs(trigOpSlider - _plugin.ShowTriggersOpacity.Value) > 0.005f) _plugin.ShowTriggersOpacity.Value = trigOpSlider;
            _plugin.HudShowInputDisplay.Value = Tog(_plugin.HudShowInputDisplay.Value, "Input display (every action lights up while held)",
                "Rows of key boxes in the HUD that light up when you or the script press something.");
            _plugin.HudShowPointer.Value = Tog(_plugin.HudShowPointer.Value, "Pointer row (mouse position in pixels and fractions, for menu scripts)",
                "Shows where the mouse is, ready to copy into mouse / mousef commands.");
            EndCard();

            BeginCard("HUD layout");
            GUILayout.BeginHorizontal();
                Lbl("Corner", "Which screen corner the info panel is attached to.", GUILayout.Width(150));
                // IndexOf turns the stored corner string into a button index for ChoiceRow. The
                // string is written back only when a different button is picked, so an untouched
                // row leaves the entry alone.
                int curCorner = IndexOf(CornerValues, _plugin.HudCorner.Value);
                int nextCorner = ChoiceRow(curCorner, CornerLabels, CornerTips);
                if (nextCorner != curCorner) _plugin.HudCorner.Value = CornerValues[nextCorner];
            GUILayout.EndHorizontal();
            OffsetRow("Offset (px)", _plugin.HudOffsetX, _plugin.HudOffsetY, "Distance from the chosen corner, in pixels.");
            SliderRow("Scale", _plugin.HudScale, 0.5f, 3f, "Size of the whole info panel.");
            SliderRow("Opacity", _plugin.HudOpacity, 0.1f, 1f, "How see-through the info panel is.");
            ColorRow("Text color", _plugin.HudColor, "Colour of the panel text, as #RRGGBB.");
            _plugin.HudBackground.Value = Tog(_plugin.HudBackground.Value, "Dark background behind the text", "Draw a dark box behind the panel so the text stays readable.");
            _plugin.HudGameFont.Value = Tog(_plugin.HudGameFont.Value, "Use ULTRAKILL's font (VCR OSD Mono)", "Use the game's own pixel font in the panel when it can be found.");
            EndCard();

            BeginCard("Speedometer");
            _plugin.SpeedoEnabled.Value = Tog(_plugin.SpeedoEnabled.Value, "Show the speedometer (centre of the screen, BunnyMod XT style)", "A big speed number under the crosshair.");
            GUILayout.BeginHorizontal();
                Lbl("Shows", "Which speed the number measures.", GUILayout.Width(150));
                // Same mapping as the corner row: the stored mode string becomes an index into
                // SpeedoModeValues and is written back only on change.
                int curMode = IndexOf(SpeedoModeValues, _plugin.SpeedoMode.Value);
                int nextMode = ChoiceRow(curMode, SpeedoModeLabels, SpeedoModeTips);
                if (nextMode != curMode) _plugin.SpeedoMode.Value = SpeedoModeValues[nextMode];
            GUILayout.EndHorizontal();
            IntSliderRow("Decimals", _plugin.SpeedoDecimals, 0, 3, "Digits after the decimal point.");
            IntSliderRow("Size (px)", _plugin.SpeedoSize, 12, 160, "Height of the number in pixels.");
            OffsetRow("Offset from centre", _plugin.SpeedoOffsetX, _plugin.SpeedoOffsetY, "Move the number away from the screen centre. Positive Y is down.");
            SliderRow("Opacity", _plugin.SpeedoOpacity, 0.1f, 1f, "How see-through the number is.");
            ColorRow("Base color", _plugin.SpeedoColor, "Colour of the number, as #RRGGBB.");
            _plugin.SpeedoColorByChange.Value = Tog(_plugin.SpeedoColorByChange.Value, "Green while speeding up, red while slowing down", "Tint the number green when you gain speed and red when you lose it.");
            _plugin.SpeedoShadow.Value = Tog(_plugin.SpeedoShadow.Value, "Outline / shadow", "Dark outline so the number stays readable on bright backgrounds.");
            _plugin.SpeedoUnit.Value = Tog(_plugin.SpeedoUnit.Value, "Show unit (u/s)", "Append the unit after the number.");
            _plugin.SpeedoShowVertical.Value = Tog(_plugin.SpeedoShowVertical.Value, "Second line: vertical speed", "A smaller line with the up / down speed.");
            _plugin.SpeedoShowPeak.Value = Tog(_plugin.SpeedoShowPeak.Value, "Second line: peak speed this run", "A smaller line with the highest speed of this run.");
            GUILayout.BeginHorizontal();
            // Sets the offset to 0, 60. By the offset row's own hint that positive Y is down, this
            // means horizontally centred and 60 px below the screen centre.
            if (Btn("Center it", "Put the speedometer just under the crosshair.", GUILayout.Width(110)))
            {
                _plugin.SpeedoOffsetX.Value = 0;
                _plugin.SpeedoOffsetY.Value = 60;
            }
            if (Btn("Reset peak", "Forget the highest speed seen so far.", GUILayout.Width(110)))
            {
                // Zeroing the stored peak makes the next measured speed the new maximum.
                _peakSpeed = 0f;
            }
            // Restores only the panel layout entries: corner, offsets, scale, opacity, colour and
            // background. The per-item HUD toggles and the font choice are not touched.
            if (Btn("Reset HUD layout", "Put the info panel back in the top left with default size and colour.", GUILayout.Width(140)))
            {
                _plugin.HudCorner.Value = "topleft";
                _plugin.HudOffsetX.Value = 10;
                _plugin.HudOffsetY.Value = 10;
                _plugin.HudScale.Value = 1f;
                _plugin.HudOpacity.Value = 1f;
                _plugin.HudColor.Value = "#FFFFFF";
                _plugin.HudBackground.Value = true;
            }
            GUILayout.EndHorizontal();
            EndCard();

            BeginCard("Paused label");
            _plugin.PausedLabelEnabled.Value = Tog(_plugin.PausedLabelEnabled.Value, "Show PAUSED above the crosshair while the game is paused", "A small PAUSED text in ULTRAKILL's font above the crosshair whenever the TAS clock is paused.");
            IntSliderRow("Size (px)", _plugin.PausedLabelSize, 12, 96, "Height of the PAUSED text in pixels.");
            IntSliderRow("Height above centre", _plugin.PausedLabelOffsetY, 10, 400, "How many pixels above the crosshair the label sits.");
            EndCard();

            BeginCard("Determinism");
            _plugin.ForceSystemRandomSeeds.Value = Tog(_plugin.ForceSystemRandomSeeds.Value, "Force deterministic System.Random seeds (requires restart to unpatch)", "Make the game's own random numbers repeatable between runs.");
            _plugin.CaptureStartState.Value = Tog(_plugin.CaptureStartState.Value, "Capture a start state on Play (enables Rewind)", "Snapshot the game when Play starts so Rewind can come back to it.");
            _plugin.SavestateCleanupSpawned.Value = Tog(_plugin.SavestateCleanupSpawned.Value, "Savestate: destroy coins, projectiles and enemies spawned after the save", "When a savestate loads, remove things that were created after it was saved.");
            _plugin.PauseOnSceneChange.Value = Tog(_plugin.PauseOnSceneChange.Value, "Pause playback when a scene loads", "Stop the run when a new level loads instead of carrying on.");
            EndCard();

            BeginCard("Startup");
            GUILayout.BeginHorizontal();
                Lbl("autoload", "A script loaded automatically when the game starts.", GUILayout.Width(70));
                // Field returns the edited text, which is stored as is. Per the tooltip, an empty
                // string means no script is loaded at boot.
                _plugin.Autoload.Value = Field(_plugin.Autoload.Value, "Path of the script to load at boot. Empty = none.");
            GUILayout.EndHorizontal();
            _plugin.Autoplay.Value = Tog(_plugin.Autoplay.Value, "Autoplay loaded script on boot", "Start the autoload script as soon as the game boots.");
            Hint("Path may be absolute or relative to " + _plugin.ScriptDirectory);
            GUILayout.BeginHorizontal();
                Lbl("record file", "File a recording is saved to when no script file is loaded. Relative names go to the script folder.", GUILayout.Width(80));
                _plugin.RecordingFile.Value = Field(_plugin.RecordingFile.Value, "File name, for example recording.uktas.", GUILayout.Width(260));
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
                Lbl("default seed", "Seed written into new scripts.", GUILayout.Width(85));
                _plugin.DefaultSeed.Value = IntField(_plugin.DefaultSeed.Value, 90, "Seed written into new scripts.");
                // Display only. The "0.####" format trims trailing zeros and keeps at most four
                // decimals, so 0.0166667 prints as 0.0167.
                Hint("native step " + _time.NativeFixedStep.ToString("0.####") + "s (fixed)");
            GUILayout.EndHorizontal();
            _plugin.GuiVisibleOnStart.Value = Tog(_plugin.GuiVisibleOnStart.Value, "Show this window on game start", "Open the TAS window as soon as the game starts.");
            EndCard();

            GUILayout.BeginHorizontal();
            // Writes every config entry to the BepInEx file at the moment of the click.
            if (Btn("Save config", "Write every plugin setting to the BepInEx config file now.", GUILayout.Width(120))) _plugin.ConfigFile.Save();
            GUILayout.EndHorizontal();
        }

        // ------------------------------------------------------- optimizer UI

        private static List<UnityEngine.Vector3> PositionsOf(List<OptimSample> samples)
        {
            // A null list maps to null, so PushOptimizerOverlay can pass a missing sample list
            // straight through. Otherwise each sample's Position is copied in order, and the
            // capacity is preset to the sample count.
            if (samples == null) return null;
            List<UnityEngine.Vector3> positions = new List<UnityEngine.Vector3>(samples.Count);
            for (int i = 0; i < samples.Count; i++) positions.Add(samples[i].Position);
            return positions;
        }

        private static List<OptimSample> UnconnectedRunner(List<TasFrameLine> candidate, int startTick, int endTick)
        {
            return null;
        }

        private int ParseTickField(string text, int fallback)
        {
            // Parses with the invariant culture and integer styles. Empty text, a decimal such as
            // "12.5", or a number outside the int range returns the fallback instead of throwing.
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed) ? parsed : fallback;
        }

        private void EnsureOptimizerState()
        {
            // After the first call _optimConfig is non-null, so later frames reuse the same config
            // and box set and keep the user's edits.
            if (_optimConfig != null) return;
            _optimConfig = new OptimConfig();
            _optimBoxes = new OptimBoxSet();
            // A fresh config starts with combat and weapon mutations switched off; the mutations
            // section can turn them back on.
            _optimConfig.Mutations.MutateCombat = false;
            _optimConfig.Mutations.MutateWeapons = false;
        }

        private void DrawOptimizerTab()
        {
            // Must run first, because every later section dereferences _optimConfig or
            // _optimBoxes. The window section then syncs the marker ticks before drawing the tick
            // fields.
            EnsureOptimizerState();
            DrawOptimizerWindow();
            DrawOptimizerObjective();
            DrawOptimizerMutations();
            DrawOptimizerBoxes();
            DrawOptimizerControl();
        }

        private void PushOptimizerOverlay()
        {
            // Does nothing until the plugin, its trajectory renderer and the box set all exist, so
            // it is safe to call before the optimizer tab has ever been drawn.
            if (_plugin == null || _plugin.Trajectory == null || _optimBoxes == null) return;
            _plugin.Trajectory.SetOptimizerBoxes(_optimBoxes);
            if (_optimizer == null)
            {
                // With no optimizer, all three paths are cleared while the boxes are still shown.
                _plugin.Trajectory.SetOptimizerPaths(null, null, null);
                return;
            }
            // Passes three position lists in fixed order: baseline, best so far, and last
            // candidate. Any of them may be null if the optimizer has no samples for it.
            _plugin.Trajectory.SetOptimizerPaths(
                PositionsOf(_optimizer.BaselineSamples),
                PositionsOf(_optimizer.BestSamples),
                PositionsOf(_optimizer.LastCandidateSamples));
        }

        private void DrawOptimizerBoxes()
        {
            BeginCard("Spatial boxes (freecam)");
            // The selected index is later cast straight to OptimBoxKind in PlaceBoxAtCrosshair.
            // The label and tooltip order must therefore match the enum's order.
            _optimBoxKind = ChoiceRow(_optimBoxKind, _optimBoxKindLabels,
                new[]
                {
                    "Reach this box to win (earliest / fastest entry).",
                    "Any tick inside invalidates the attempt.",
                    "The path must touch this box at least once."
                });
            GUILayout.BeginHorizontal();
            if (Btn("Place at Crosshair", "Raycast from the camera center and drop a 3-unit box on the hit (or 10 units ahead).", GUILayout.Width(180)))
            {
                PlaceBoxAtCrosshair((OptimBoxKind)_optimBoxKind);
            }
            Lbl("Nudge step", "Distance per nudge button.", GUILayout.Width(80));
            _optimBoxStep = Field(_optimBoxStep, "Nudge distance.", GUILayout.Width(60));
            GUILayout.EndHorizontal();
            float step;
            // Text that is not a number, or a step of zero or less, falls back to a 0.5 unit
            // nudge. A bad entry therefore never freezes or inverts the buttons.
            if (!float.TryParse(_optimBoxStep, NumberStyles.Float, CultureInfo.InvariantCulture, out step) || step <= 0f)
            {
                step = 0.5f;
            }

            for (int i = 0; i < _optimBoxes.Boxes.Count; i++)
            {
                OptimBox box = _optimBoxes.Boxes[i];
                // Center and size are captured before the buttons run. The later comparison
                // against box.Size can then detect a resize made on this frame.
                Vector3 center = box.Center;
                Vector3 size = box.Size;
                GUILayout.BeginHorizontal();
                // Toggling Enabled writes straight into the box object held by the set, so no
                // write-back is needed.
                box.Enabled = Tog(box.Enabled, box.Name, "Show and use this box.");
                GUILayout.Label("c " + center.x.ToString("0.#", CultureInfo.InvariantCulture) + ", " +
                                center.y.ToString("0.#", CultureInfo.InvariantCulture) + ", " + center.z.ToString("0.#", CultureInfo.InvariantCulture));
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                Vector3 move = Vector3.zero;
                // The nudges add into one move vector, which is applied to the box once after the
                // row is drawn.
                if (Btn("-X", "Move center -X.", GUILayout.Width(40))) move.x -= step;
                if (Btn("+X", "Move center +X.", GUILayout.Width(40))) move.x += step;
                if (Btn("-Y", "Move center -Y.", GUILayout.Width(40))) move.y -= step;
                if (Btn("+Y", "Move center +Y.", GUILayout.Width(40))) move.y += step;
                if (Btn("-Z", "Move center -Z.", GUILayout.Width(40))) move.z -= step;
                if (Btn("+Z", "Move center +Z.", GUILayout.Width(40))) move.z += step;
                // Smaller and Bigger change every axis by the step, so a 3×3×3 box with step 0.5
                // becomes 2.5 or 3.5 on each side.
                if (Btn("Smaller", "Shrink the box by one step on each axis.", GUILayout.Width(70))) size -= Vector3.one * step;
                if (Btn("Bigger", "Grow the box by one step on each axis.", GUILayout.Width(70))) size += Vector3.one * step;
                if (BtnDanger("X", "Remove this box.", GUILayout.Width(26)))
                {
                    // Closes the open horizontal group before leaving, so the GUI layout's
                    // Begin/End calls stay paired. The loop then stops because the list it walks
                    // has just changed.
                    _optimBoxes.Remove(box);
                    GUILayout.EndHorizontal();
                    break;
                }
                GUILayout.EndHorizontal();
                // Rebuilds the box only when a button changed something. Each axis is clamped to
                // at least 0.05 before halving. For example, shrinking a 0.3 side by 0.5 gives
                // −0.2, which is clamped to 0.05, leaving corners ±0.025 from the new center.
                if (move != Vector3.zero || size != box.Size)
                {
                    Vector3 newCenter = center + move;
                    Vector3 half = new Vector3(
                        Mathf.Max(0.05f, size.x),
                        Mathf.Max(0.05f, size.y),
                        Mathf.Max(0.05f, size.z)) * 0.5f;
                    box.SetCorners(newCenter - half, newCenter + half);
                }
            }
            EndCard();
        }

        private void PlaceBoxAtCrosshair(OptimBoxKind kind)
        {
            // Without a main camera there is no ray to cast, so the user gets a toast and no box
            // is added.
            Camera cam = Camera.main;
            if (cam == null)
            {
                _plugin.Toast("No camera to raycast from.", true);
                return;
            }
            Ray ray;
            // The ray through the screen centre is built while the scope from ViewPose is open,
            // and the scope is disposed right after. The camera pose used by ScreenPointToRay is
            // therefore whatever ViewPose sets up for that moment.
            using (TasCameraController.ViewScope ignored = _plugin.ViewPose())
            {
                ray = cam.ScreenPointToRay(new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f));
            }
            Vector3 pivot;
            // Casts up to 500 units. On a hit the box is centred on the surface point; otherwise
            // it is placed 10 units along the view direction.
            if (Physics.Raycast(ray, out RaycastHit hit, 500f))
            {
                pivot = hit.point;
            }
            else
            {
                pivot = ray.origin + ray.direction * 10f;
            }
            // A half-size of 1.5 on each axis gives the 3-unit cube promised by the button's
            // tooltip.
            Vector3 halfSize = Vector3.one * 1.5f;
            _optimBoxes.Add(kind, pivot - halfSize, pivot + halfSize);
        }

        private void SyncOptimizerMarkerFields()
        {
            // Runs only during the Layout event, so the scan happens at most once per GUI frame
            // rather than again for repaint and input events.
            if (_engine == null || Event.current == null || Event.current.type != EventType.Layout) return;
            TasScript script = _engine.Script;
            // Compares by reference: loading a different script object counts as a change even if
            // its contents match the old one.
            bool changed = !ReferenceEquals(script, _optimMarkerScript);
            float now = Time.realtimeSinceStartup;
            // Rescans at most every 0.25 s of real time while the script stays the same. A script
            // change bypasses this wait.
            if (!changed && now < _optimMarkerNextScan) return;
            _optimMarkerNextScan = now + 0.25f;
            if (changed)
            {
                _optimMarkerScript = script;
                // Clearing the valid flag on a new script forces the resolved ticks to be written
                // to the fields, even if they equal the old script's markers.
                _optimMarkerValid = false;
            }
            // With no script, or markers that cannot be resolved, the flag is cleared and the text
            // fields keep whatever they last held.
            if (script == null || !TasOptimizer.ResolveMarkerTicks(script, out int start, out int end))
            {
                _optimMarkerValid = false;
                return;
            }
            // Leaves the fields alone while the markers are unchanged, so manual edits survive.
            // For example, with markers at 120 and 300 the user can type 150 as the start. It
            // stays until a marker moves, for example to 130, which overwrites it.
            if (_optimMarkerValid && start == _optimMarkerStart && end == _optimMarkerEnd) return;
            _optimMarkerValid = true;
            _optimMarkerStart = start;
            _optimMarkerEnd = end;
            _optimStartText = start.ToString(CultureInfo.InvariantCulture);
            _optimEndText = end.ToString(CultureInfo.InvariantCulture);
        }

        private void DrawOptimizerWindow()
        {
            // Syncs first, so any marker-driven change to the tick text appears in the fields
            // drawn on this same pass.
            SyncOptimizerMarkerFields();
            BeginCard("Optimization window");
            GUILayout.BeginHorizontal();
            Lbl("Start Tick", "First tick of the segment to optimize.", GUILayout.Width(90));
            _optimStartText = Field(_optimStartText, "Start tick.", GUILayout.Width(90));
            if (Btn("Current", "Use the current tick as the start.", GUILayout.Width(80)))
            {
                // Copies the engine's current tick into the text field, which stays editable
                // afterwards.
                _optimStartText = _engine.CurrentTick.ToString(CultureInfo.InvariantCulture);
            }
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            // The end tick is exclusive, so a window from 100 to 160 covers ticks 100 through 159.
            Lbl("End Tick", "Last tick of the segment (exclusive).", GUILayout.Width(90));
            _optimEndText = Field(_optimEndText, "End tick.", GUILayout.Width(90));
            if (Btn("Current", "Use the current tick as the end.", GUILayout.Width(80)))
            {
                _optimEndText = _engine.CurrentTick.ToString(CultureInfo.InvariantCulture);
            }
            GUILayout.EndHorizontal();
            GUILayout.Label("Rollback");
            // Maps the flag to a button index (true is index 1, Full FFF Replay) and sets it true
            // only when index 1 is picked.
            _optimConfig.RollbackFullReplay = ChoiceRow(
                _optimConfig.RollbackFullReplay != false ? 1 : 0,
                new[] { "Savestate at Start", "Full FFF Replay" },
                new[]
                {
                    "Restore a master savestate taken at the start tick (fast).",
                    "Replay from tick 0 in headless FFF before every attempt (slow, no savestates)."
                }) == 1;
            GUILayout.Label("Execution");
            // Same mapping as rollback: index 1, Headless FFF, sets UseFastForwardHeadless true,
            // and index 0 sets it false.
            _optimConfig.UseFastForwardHeadless = ChoiceRow(
                _optimConfig.UseFastForwardHeadless != false ? 1 : 0,
                new[] { "Visual FF", "Headless FFF" },
                new[]
                {
                    "Render each attempt so you can watch it.",
                    "Disable 3D cameras and batch physics for throughput."
                }) == 1;
            EndCard();
        }
    }
}
