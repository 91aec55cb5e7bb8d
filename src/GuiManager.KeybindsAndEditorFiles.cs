/*
 * Draws the window's hotkey and diagnostics panels and the HUD's button-matrix and mouse rows, and
 * drives the in-game script editor's file actions. Rebinding spans several frames. A row's Rebind
 * button stores its config entry in _rebindEntry or _rebindKeyEntry, along with a label.
 * HandleRebind then takes the next suitable key or mouse event, writes the value, saves the config
 * file and clears that pending state, while a right-click clears a binding at once. The editor
 * methods share _editor, _editorPath and the status fields: SetEditorText resets the buffer state,
 * CheckEditorText parses without touching the engine, UseEditorInTas hands the parsed script to
 * the engine, and GuardUnsaved sits in front of every action that would replace unsaved text.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace UltrakillTAS;

public sealed partial class GuiManager
{
    // ================================================================
    // Keybind tab
    // ================================================================
    private void DrawKeybinds()
    {
        BeginCard("Hotkeys");
        Hint("Click Rebind, then press a key; Escape cancels; right-click a row or its Rebind button to unbind it. " +
             "These keys are read through legacy Input and never appear in the TAS.");

        // The third argument is the value Reset writes back for this row; it is given here rather
        // than read from the config entry's own default.
        KeybindRow("Toggle GUI", _plugin.KeyToggleGui, new KeyboardShortcut(KeyCode.Insert), "Show or hide this window.");
        KeybindRow("Play / Pause", _plugin.KeyPlayPause, new KeyboardShortcut(KeyCode.F5), "Play starts the script from the start, or resumes if paused; while it plays, pauses at the current tick.");
        KeybindRow("Step one frame", _plugin.KeyStep, new KeyboardShortcut(KeyCode.F6), "Advance exactly one tick while paused.");
        KeybindRow("Fast forward (hold)", _plugin.KeyFastForward, new KeyboardShortcut(KeyCode.F7), "Hold to run the script at full speed.");
        KeybindRow("Quick savestate", _plugin.KeySaveState, new KeyboardShortcut(KeyCode.F8), "Save the game state into the active slot.");
        KeybindRow("Quick loadstate", _plugin.KeyLoadState, new KeyboardShortcut(KeyCode.F9), "Restore the game state from the active slot.");
        KeybindRow("Start / stop recording", _plugin.KeyRecord, new KeyboardShortcut(KeyCode.F10), "Start or stop recording your input.");
        KeybindRow("Stop and release clock", _plugin.KeyStop, new KeyboardShortcut(KeyCode.F11), "Stop the run and hand the clock back to the game.");
        KeybindRow("Rewind to tick 0", _plugin.KeyRewind, new KeyboardShortcut(KeyCode.F4), "Go back to the start of the run.");
        KeybindRow("Reload script from disk and play", _plugin.KeyReloadPlay, new KeyboardShortcut(KeyCode.F3), "Read the script file again, then play it from the start. Shows a message if the file is missing.");
        KeybindRow("Toggle HUD", _plugin.KeyToggleHud, new KeyboardShortcut(KeyCode.F12), "Show or hide the on-screen info panel.");
        KeybindRow("Toggle freecam", _plugin.KeyToggleFreecam, new KeyboardShortcut(KeyCode.F2), "Fly a free camera around the level.");
        KeybindRow("Cycle camera mode", _plugin.KeyCameraMode, new KeyboardShortcut(KeyCode.F1), "Switch between first person, third person and freecam.");
        KeybindRow("Reset camera", _plugin.KeyCameraReset, new KeyboardShortcut(KeyCode.Home), "Put the camera back behind V1.");
        KeybindRow("Freecam cursor toggle", _plugin.KeyFreecamCursor, new KeyboardShortcut(KeyCode.LeftAlt), "Free the mouse cursor while the freecam is on.");
        KeybindRow("Freecam speed up", _plugin.KeyFreecamFaster, new KeyboardShortcut(KeyCode.Equals), "Fly faster.");
        KeybindRow("Freecam speed down", _plugin.KeyFreecamSlower, new KeyboardShortcut(KeyCode.Minus), "Fly slower.");
        // A shortcut with a modifier: Z as main key with LeftControl held, so Z alone does not
        // trigger it.
        KeybindRow("Undo last step", _plugin.KeyUndo, new KeyboardShortcut(KeyCode.Z, KeyCode.LeftControl), "Go back one tick and remove the last step-recorded frame.");

        EndCard();

        BeginCard("Menu injection keys");
        Hint("Used by the uppercase field 3 tokens U / D / L / R / C / B (up, down, left, right, confirm, cancel) to drive ULTRAKILL's menus from a script.");
        // Menu keys are plain KeyCode entries with no modifiers, so they use KeyCodeRow instead of
        // KeybindRow.
        KeyCodeRow("Menu up", _plugin.MenuUpKey, KeyCode.UpArrow, "Key pressed for the U token.");
        KeyCodeRow("Menu down", _plugin.MenuDownKey, KeyCode.DownArrow, "Key pressed for the D token.");
        KeyCodeRow("Menu left", _plugin.MenuLeftKey, KeyCode.LeftArrow, "Key pressed for the L token.");
        KeyCodeRow("Menu right", _plugin.MenuRightKey, KeyCode.RightArrow, "Key pressed for the R token.");
        KeyCodeRow("Confirm", _plugin.MenuConfirmKey, KeyCode.Return, "Key pressed for the C token.");
        KeyCodeRow("Cancel", _plugin.MenuCancelKey, KeyCode.Escape, "Key pressed for the B token.");
        EndCard();

        BeginCard("Input injection");
        // Tog returns the toggle's state for this frame, and that state is written straight back
        // into the config entry on every draw.
        _plugin.InjectDeviceState.Value = Tog(_plugin.InjectDeviceState.Value,
            "Inject bound keys into the Input System (recommended; blocks physical input)",
            "Feed the script's keys to the game as if pressed on a keyboard. Your real keys are ignored during a run.");
        _plugin.EnforceCameraAngles.Value = Tog(_plugin.EnforceCameraAngles.Value,
            "Enforce camera pitch/yaw before CameraController runs",
            "Write the scripted look angles right before the game reads them, so aim is exact.");
        _plugin.BlockGameInputWhileGuiOpen.Value = Tog(_plugin.BlockGameInputWhileGuiOpen.Value,
            "Block gameplay input while this window is open",
            "Typing in this window cannot move V1 or turn the view.");
        GUILayout.BeginHorizontal();
        Lbl("PerformedFrame offset", "Added to the frame counter for one-shot actions. Raise to +1 if jumps or fire clicks do not register.", GUILayout.Width(170f));
        int po = _plugin.PerformedFrameOffset.Value;
        // Text that does not parse leaves the setting unchanged; a parsed number is clamped, so
        // typing 9 stores 4 and typing -5 stores -2.
        if (int.TryParse(Field(po.ToString(), "Whole number from -2 to 4.", GUILayout.Width(50f)), out int npo))
            _plugin.PerformedFrameOffset.Value = Mathf.Clamp(npo, -2, 4);
        Hint("(raise to +1 if one-shot actions do not fire)");
        GUILayout.EndHorizontal();

        // Non-empty only between a Rebind click and the key press, Escape or unbind that ends the
        // pending rebind.
        if (!string.IsNullOrEmpty(_rebindLabel))
            GUILayout.Label("Waiting for a key for: " + _rebindLabel + " ...", _sectionStyle);
        EndCard();
    }

    // Returns true when the Rebind button is clicked. A right-click on the
    // button clears the binding instead.
    private bool RebindBtn(ConfigEntry<KeyboardShortcut> entry)
    {
        // The rect is reserved once so that the same area serves both the right-click test and the
        // drawn button.
        Rect r = GUILayoutUtility.GetRect(new GUIContent("Rebind"), GUI.skin.button, GUILayout.Width(80f));
        // The right-click test comes before GUI.Button so the event is consumed before the button
        // can react to it.
        if (RightClickedRebind(r))
        {
            entry.Value = KeyboardShortcut.Empty;
            _plugin.ConfigFile.Save();
            // If this entry was waiting for a key, the pending rebind is dropped so HandleRebind
            // does not write a key into the entry that was just cleared.
            if (ReferenceEquals(_rebindEntry, entry)) { _rebindEntry = null; _rebindLabel = string.Empty; }
            // Returning false keeps the caller from starting a rebind on the same click.
            return false;
        }

        bool clicked = GUI.Button(r, "Rebind");
        TipAt(r, RebindTip);
        return clicked;
    }

    /// <summary>
    /// Same flow for single-key entries: unbound means KeyCode.None, and the pending state lives in
    /// _rebindKeyEntry.
    /// </summary>
    private bool RebindBtn(ConfigEntry<KeyCode> entry)
    {
        Rect r = GUILayoutUtility.GetRect(new GUIContent("Rebind"), GUI.skin.button, GUILayout.Width(80f));
        if (RightClickedRebind(r))
        {
            entry.Value = KeyCode.None;
            _plugin.ConfigFile.Save();
            if (ReferenceEquals(_rebindKeyEntry, entry)) { _rebindKeyEntry = null; _rebindLabel = string.Empty; }
            return false;
        }

        bool clicked = GUI.Button(r, "Rebind");
        TipAt(r, RebindTip);
        return clicked;
    }

    // True (and the event is consumed) for a right mouse press inside rect.
    private static bool RightClickedRebind(Rect rect)
    {
        Event e = Event.current;
        // Only a right-button (button 1) press inside the rect counts; left clicks fall through to
        // the normal button.
        if (e == null || e.type != EventType.MouseDown || e.button != 1 || !rect.Contains(e.mousePosition))
            return false;
        // Using the event changes its type, so the row-level RightClickedRow check later in the
        // same pass does not fire a second time.
        e.Use();
        return true;
    }

    // Assigns the tooltip during the Repaint pass when the mouse is over rect.
    private void TipAt(Rect rect, string text)
    {
        // Tooltips are assigned only during Repaint and are suppressed while the shortcuts overlay
        // is open.
        if (string.IsNullOrEmpty(text) || Event.current.type != EventType.Repaint || _shortcutsOpen)
            return;
        // While a clip rect is active, only a mouse inside it may claim the tooltip.
        if (_tipClipActive && !_tipClip.Contains(_tipWindowMouse))
            return;
        // Later calls in the same pass overwrite _tipText, so when rects overlap the last one
        // drawn wins.
        if (rect.Contains(Event.current.mousePosition))
            _tipText = text;
    }

    // Right-click anywhere on a row clears its binding; the mouse must also
    // be inside the visible clip rect.
    private bool RightClickedRow(Rect row)
    {
        Event e = Event.current;
        if (e == null || e.type != EventType.MouseDown || e.button != 1) return false;
        if (!row.Contains(e.mousePosition)) return false;
        // Unlike RightClickedRebind, this also requires the window mouse to be inside _tipClip, so
        // a row that is laid out but outside the visible area ignores the click.
        if (!_tipClip.Contains(_tipWindowMouse)) return false;
        e.Use();
        return true;
    }

    /// <summary>
    /// One row: label, current binding text, Rebind and Reset buttons, laid out in a single
    /// horizontal group so the whole group can be hit-tested afterwards.
    /// </summary>
    private void KeybindRow(string label, ConfigEntry<KeyboardShortcut> entry, KeyboardShortcut fallback, string tip)
    {
        GUILayout.BeginHorizontal();
        string rowTip = tip + " " + UnbindHint;
        Lbl(label, rowTip, GUILayout.Width(220f));
        // Unbound is judged by the main key alone; modifiers do not count.
        bool unbound = entry.Value.MainKey == KeyCode.None;
        // ReferenceEquals ties the prompt to this exact entry object, so only the row being
        // rebound shows it.
        GUILayout.Label(ReferenceEquals(_rebindEntry, entry) ? "[PRESS KEYBIND]" : unbound ? "Unbound" : entry.Value.ToString(), GUILayout.Width(170f));
        Tip(rowTip);
        // Starting a shortcut rebind clears _rebindKeyEntry, so at most one entry waits for a key
        // at a time.
        if (RebindBtn(entry)) { _rebindEntry = entry; _rebindKeyEntry = null; _rebindLabel = label; }
        if (Btn("Reset", "Go back to the default key.", GUILayout.Width(70f)))
        {
            entry.Value = fallback;
            _plugin.ConfigFile.Save();
        }
        GUILayout.EndHorizontal();

        // After EndHorizontal, GetLastRect is the whole row, so a right-click on the label or the
        // binding text also clears the binding.
        if (RightClickedRow(GUILayoutUtility.GetLastRect()))
        {
            entry.Value = KeyboardShortcut.Empty;
            _plugin.ConfigFile.Save();
            if (ReferenceEquals(_rebindEntry, entry)) { _rebindEntry = null; _rebindLabel = string.Empty; }
        }
    }

    private void KeyCodeRow(string label, ConfigEntry<KeyCode> entry, KeyCode fallback, string tip)
    {
        GUILayout.BeginHorizontal();
        string rowTip = tip + " " + UnbindHint;
        Lbl(label, rowTip, GUILayout.Width(220f));
        bool unbound = entry.Value == KeyCode.None;
        GUILayout.Label(ReferenceEquals(_rebindKeyEntry, entry) ? "[PRESS KEYBIND]" : unbound ? "Unbound" : entry.Value.ToString(), GUILayout.Width(170f));
        Tip(rowTip);
        // Mirror of KeybindRow: it sets _rebindKeyEntry and clears _rebindEntry.
        if (RebindBtn(entry)) { _rebindKeyEntry = entry; _rebindEntry = null; _rebindLabel = label; }
        if (Btn("Reset", "Go back to the default key.", GUILayout.Width(70f)))
        {
            entry.Value = fallback;
            _plugin.ConfigFile.Save();
        }
        GUILayout.EndHorizontal();

        if (RightClickedRow(GUILayoutUtility.GetLastRect()))
        {
            entry.Value = KeyCode.None;
            _plugin.ConfigFile.Save();
            if (ReferenceEquals(_rebindKeyEntry, entry)) { _rebindKeyEntry = null; _rebindLabel = string.Empty; }
        }
    }

    /// <summary>
    /// Handles one GUI event while a rebind is pending, either binding the key from it, cancelling
    /// on Escape, or leaving the event alone.
    /// </summary>
    private void HandleRebind()
    {
        // Nothing is pending, so every event passes through untouched.
        if (_rebindEntry == null && _rebindKeyEntry == null) return;

        Event e = Event.current;
        if (e == null) return;

        // Mouse buttons 2 to 4 map by offset onto Mouse2 to Mouse4, so button 3 gives Mouse2 + 1 =
        // Mouse3. Left and right clicks return early, so they still work on the window and cannot
        // be bound.
        KeyCode key;
        // Middle and side mouse buttons can be bound as well as keys.
        if (e.type == EventType.MouseDown && e.button >= 2 && e.button <= 4)
            key = KeyCode.Mouse2 + (e.button - 2);
        else if (e.type == EventType.KeyDown)
            key = e.keyCode;
        else
            return;

        // Key events without a key code, such as character input, are skipped, and the rebind
        // stays pending.
        if (key == KeyCode.None) return;

        // Escape cancels without changing anything (would otherwise be bindable).
        if (key == KeyCode.Escape)
        {
            _rebindEntry = null;
            _rebindKeyEntry = null;
            _rebindLabel = string.Empty;
            e.Use();
            return;
        }

        // Ignore modifier-only presses.
        if (key == KeyCode.LeftShift || key == KeyCode.RightShift ||
            key == KeyCode.LeftControl || key == KeyCode.RightControl ||
            key == KeyCode.LeftAlt || key == KeyCode.RightAlt) return;

        // Modifiers come from the event flags and are stored as the left-hand keys whichever side
        // was held, so Right Ctrl + K is saved as K with LeftControl. The order is Ctrl, Shift,
        // Alt.
        if (_rebindEntry != null)
        {
            System.Collections.Generic.List<KeyCode> mods = new System.Collections.Generic.List<KeyCode>(3);
            if (e.control) mods.Add(KeyCode.LeftControl);
            if (e.shift) mods.Add(KeyCode.LeftShift);
            if (e.alt) mods.Add(KeyCode.LeftAlt);
            _rebindEntry.Value = new KeyboardShortcut(key, mods.ToArray());
            _plugin.ConfigFile.Save();
        }
        else if (_rebindKeyEntry != null)
        {
            // Single-key entries drop modifiers: Ctrl + K stores just K.
            _rebindKeyEntry.Value = key;
            _plugin.ConfigFile.Save();
        }
        // After a bind, the pending state is cleared and the event is used, so the press does not
        // also reach other controls this pass.
        _rebindEntry = null;
        _rebindKeyEntry = null;
        _rebindLabel = string.Empty;
        e.Use();
    }

    /// <summary>
    /// Uses the invariant culture both ways. Unparseable text such as "12a" returns the old value,
    /// and no range is applied.
    /// </summary>
    private int IntField(int value, int width, string tip = null)
    {
        string s = GUILayout.TextField(value.ToString(CultureInfo.InvariantCulture), GUILayout.Width(width));
        Tip(tip);
        return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int r) ? r : value;
    }

    private void DrawDiagnostics()
    {
        BeginCard("Diagnostics");
        GUILayout.BeginHorizontal();
        // Both buttons rebuild the report; the argument chooses whether it also goes to the log.
        if (Btn("Refresh report", "Rebuild the report below from the live game.", GUILayout.Width(120f))) RequestDiagnostics(false);
        if (Btn("Write report to log", "Also copy the report into the BepInEx log file.", GUILayout.Width(150f))) RequestDiagnostics(true);
        if (Btn("Save report", "Write the report to diagnostics.txt in the script folder.", GUILayout.Width(110f)))
        {
            try
            {
                // Writes _diagnostics as it was last built, without refreshing it first. Failures
                // show on the status line instead of being thrown.
                string path = Path.Combine(_plugin.ScriptDirectory, "diagnostics.txt");
                File.WriteAllText(path, _diagnostics);
                _statusText = "Report saved to " + path;
                _statusIsError = false;
            }
            catch (Exception ex) { _statusText = ex.Message; _statusIsError = true; }
        }
        GUILayout.EndHorizontal();

        GUILayout.Space(4f);
        // A fixed 360-pixel-high scroll area, so a long report scrolls instead of stretching the
        // card.
        _diagnosticsScroll = GUILayout.BeginScrollView(_diagnosticsScroll, GUILayout.Height(360f));
        GUILayout.Label(_diagnostics, _wrapStyle);
        GUILayout.EndScrollView();
        GUILayout.Space(4f);

        // The input-method and RNG descriptions only change when the
        // underlying choice changes, so the strings are built once and
        // reused each frame.
        Hint(_cachedInputDescription);
        Hint(_cachedRngDescription);
        // Shown only while the engine holds an error text.
        if (!string.IsNullOrEmpty(_engine.LastError))
            GUILayout.Label("Last engine error: " + _engine.LastError, _errorStyle);
        StatusLine();
        EndCard();
    }

    // ================================================================
    // v1.2 on-screen button matrix and pointer row
    // ================================================================
    // v1.2: a row of key icons, one per cell, lit while the cell's flag
    // is in the held mask.
    private void DrawMatrixRow(float x, float y, string caption,
        MatrixCell[] cells, TasButtons held, Color lit)
    {
        // The caption is drawn at full colour; only the key squares
        // reflect pressed state.
        Color prev = GUI.color;
        // GUI.color tints everything drawn after it, so it is set to white for the caption and
        // restored to prev at the end for the caller.
        GUI.color = Color.white;
        GUI.Label(new Rect(x + 4f, y, 44f, 18f), caption, _panelSmallStyle);
        // Captions take 44 px starting at x + 4, and the key cells begin at x + 46.
        float pos = x + 46f;
        for (int i = 0; i < cells.Length; i++)
        {
            // GapBefore adds 8 px of extra space, separating groups of keys.
            if (cells[i].GapBefore) pos += 8f;
            // A cell is lit when any bit of its Mask is in held. Lit cells use the given colour at
            // HUD alpha, and unlit ones white at 35% of it, so _hudAlpha 0.8 gives 0.28.
            GUI.color = (held & cells[i].Mask) != 0
                ? new Color(lit.r, lit.g, lit.b, _hudAlpha)
                : new Color(1f, 1f, 1f, 0.35f * _hudAlpha);
            float w = cells[i].Width;
            Rect cellRect = new Rect(pos, y, w, 18f);
            GUI.Box(cellRect, cells[i].Label, _matrixStyle);
            // Each cell advances by its width plus 2 px, so 18-wide cells start at x + 46, x + 66,
            // x + 86.
            pos += w + 2f;
        }
        GUI.color = prev;
    }

    // v1.2: the mouse row: a caption, the pointer text, and the live
    // LMB / RMB / MMB indicators.
    private void DrawPointerRow(float x, float y, Color lit)
    {
        Color prev = GUI.color;
        GUI.color = Color.white;
        GUI.Label(new Rect(x + 4f, y, 44f, 18f), "mouse", _panelSmallStyle);
        float pos = x + 46f;
        GUI.Label(new Rect(pos, y, 210f, 18f), _cachedPointerText, _panelSmallStyle);
        // The buttons start 212 px after the pointer text, 2 px past its 210-px label; each box is
        // 30 px wide and steps 32 px.
        float bx = pos + 212f;
        // Same lit/unlit scheme as DrawMatrixRow, driven by the live mouse button states from
        // _input.
        GUI.color = _input.LiveMouseLeft ? new Color(lit.r, lit.g, lit.b, _hudAlpha) : new Color(1f, 1f, 1f, 0.35f * _hudAlpha);
        GUI.Box(new Rect(bx, y, 30f, 18f), "LMB", _matrixStyle);
        bx += 32f;
        GUI.color = _input.LiveMouseRight ? new Color(lit.r, lit.g, lit.b, _hudAlpha) : new Color(1f, 1f, 1f, 0.35f * _hudAlpha);
        GUI.Box(new Rect(bx, y, 30f, 18f), "RMB", _matrixStyle);
        bx += 32f;
        GUI.color = _input.LiveMouseMiddle ? new Color(lit.r, lit.g, lit.b, _hudAlpha) : new Color(1f, 1f, 1f, 0.35f * _hudAlpha);
        GUI.Box(new Rect(bx, y, 30f, 18f), "MMB", _matrixStyle);
        GUI.color = prev;
    }

    // ================================================================
    // v1.2 in-game .uktas script editor (tab 1)
    // ================================================================
    private static string[] Shortcut(string keys, string action) { return new[] { keys, action }; }

    private void EnsureEditorFont()
    {
        // The flag is set before the attempt, so a failing font creation is tried once, not on
        // every frame.
        if (_editorFontTried) return;
        _editorFontTried = true;
        // A monospace code typeface for long-edit comfort.
        try
        {
            // The font is created at size 14 from the first name in the list found on the system.
            _editorFont = Font.CreateDynamicFontFromOSFont(new string[] { "Consolas", "Lucida Console", "Courier New" }, 14);
        }
        catch (Exception ex) { _plugin.LogWarning("Script editor: could not create a monospace font (" + ex.Message + ")."); }
    }

    // First visit to the Script Editor tab: open the loaded .uktas path when
    // the file still exists, otherwise show the tool's current script.
    private void InitialiseEditor()
    {
        // Set first so this runs once even when the branches below fail.
        _editorInitialised = true;
        string path = ResolveScriptPath(_pathText);
        // A file that exists but cannot be read makes LoadIntoEditor return false; the branches
        // below then overwrite its error status.
        if (path != null && LoadIntoEditor(path, false))
            return;

        if (_engine.Script != null)
        {
            // The engine's own script path wins; _pathText is used only when the engine has none.
            SetEditorText(_engine.Script.Serialize(), string.IsNullOrEmpty(_engine.ScriptPath) ? _pathText : _engine.ScriptPath);
            _editorStatus = "Showing the script that is loaded in the tool. Comments are not kept in memory, so none appear here.";
            _editorStatusError = false;
        }
        else
        {
            SetEditorText(EditorTemplate, _pathText);
            _editorStatus = "A starter script. Edit it, then press Save.";
            _editorStatusError = false;
        }
    }

    private void SetEditorText(string text, string path)
    {
        _editor.Buffer.SetText(text);
        // -1 clears the error highlight left from the previous text.
        _editor.ErrorLine = -1;
        _editorPath = path ?? string.Empty;
        // Both version markers are reset so tracking for the new text starts afresh.
        _editorSeenVersion = -1;
        _editorCheckedVersion = -1;
        _editor.Focus();
    }

    // Reads a file into the editor buffer. Returns false (and reports) if the
    // file cannot be read.
    private bool LoadIntoEditor(string path, bool announce)
    {
        try
        {
            // The read happens before SetEditorText, so a failed read leaves the buffer and path
            // unchanged.
            SetEditorText(File.ReadAllText(path), path);
            _editorStatus = "Opened " + path + ".";
            _editorStatusError = false;
            // InitialiseEditor passes false and OpenInTextEditor passes true, so only an explicit
            // open shows a toast.
            if (announce) _plugin.Toast("Opened " + Path.GetFileName(path) + " in the Script Editor.", false);
            return true;
        }
        catch (Exception ex)
        {
            _editorStatus = "Could not open " + path + ": " + ex.Message;
            _editorStatusError = true;
            return false;
        }
    }

    // Called by the "Edit" button on the Script tab: switches to the editor
    // with that file loaded.
    private void OpenInTextEditor(string path)
    {
        string resolved = ResolveScriptPath(path);
        if (resolved == null)
        {
            _editorStatus = "No file found at: " + path;
            _editorStatusError = true;
            // The tab switches even on failure so the error status is visible.
            _tab = TabScriptEditor;
            return;
        }
        _tab = TabScriptEditor;
        _editorInitialised = true;   // do not overwrite what we are about to load
        // The load may run only after a confirmation; resolved is captured in the lambda for that
        // later call.
        GuardUnsaved("Open another file?", () => LoadIntoEditor(resolved, true));
    }

    // Runs action now if the buffer is clean, otherwise asks first.
    private void GuardUnsaved(string title, Action action)
    {
        // An unmodified buffer runs the action at once, with no dialog.
        if (!_editor.Buffer.Modified) { action(); return; }
        AskConfirm(title, "The text in the Script Editor has changes that were not saved. They will be lost.", "Discard changes", false, action);
    }

    // The path the editor text is saved to, resolved by the plugin.
    private string EditorSavePath()
    {
        return _plugin.ResolveScriptSavePath(_editorPath);
    }

    // Saves the editor text to its file; RequestOverwriteSave decides
    // whether to ask before writing.
    private void SaveEditor()
    {
        string path = EditorSavePath();
        // The path is computed once and captured, so the write goes to the same path the overwrite
        // check looked at.
        RequestOverwriteSave(path, () => WriteEditorFile(path));
    }

    private void WriteEditorFile(string path)
    {
        try
        {
            // GetFullPath gives a relative path a directory; CreateDirectory does nothing when the
            // folder exists.
            string folder = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            // Joined with the platform newline for disk, while CheckEditorText joins with "\n" for
            // parsing.
            string text = _editor.Buffer.GetText(Environment.NewLine);
            // Atomic write: a crash or disk-full mid-write must not truncate the
            // script the running game may be reading. Write a temp file, then
            // swap it in. File.Replace keeps the old file on failure.
            string tmp = path + ".tmp";
            try
            {
                // UTF8Encoding(false) writes no byte-order mark.
                File.WriteAllText(tmp, text, new UTF8Encoding(false));
                // File.Replace needs an existing destination, so a new file is moved into place
                // instead; the null argument means no backup copy is kept.
                if (File.Exists(path)) File.Replace(tmp, path, null);
                else File.Move(tmp, path);
            }
            catch
            {
                // The temp file is removed with its own errors ignored, then the first exception
                // is rethrown for the outer catch to report.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                throw;
            }
            // Marked saved only after the swap succeeds, so a failed save leaves the buffer
            // modified and GuardUnsaved keeps asking.
            _editor.Buffer.MarkSaved();
            _editorPath = path;
            _pathText = path;                       // the editor is now the script file
            RememberScriptPath();                   // ...and startup loads it directly
            _editorStatus = "Saved " + path + ". Press Play (F5) to run it; the tool reloads a changed file by itself.";
            _editorStatusError = false;
            _plugin.Toast("Saved " + Path.GetFileName(path) + ".", false);
        }
        catch (Exception ex)
        {
            _editorStatus = "Could not save: " + ex.Message;
            _editorStatusError = true;
            _plugin.Toast("Could not save: " + ex.Message, true);
        }
    }

    // Parses the buffer without touching the loaded script. Returns the parsed
    // script and records the outcome in the status line / error gutter.
    private TasScript CheckEditorText()
    {
        // The version is recorded before parsing, so a failed parse also counts as checked for
        // that version.
        _editorCheckedVersion = _editor.Buffer.Version;
        try
        {
            TasScript parsed = TasScript.Parse(_editor.Buffer.GetText("\n"), _editorPath);
            _editor.ErrorLine = -1;
            // One summary line, such as "Syntax OK: 12 lines, 300 ticks, 2.5 s". Time uses up to
            // three decimals (1.23456 shows as 1.235), and only the first warning is quoted next
            // to the warning count.
            _editorStatus = "Syntax OK: " + parsed.Lines.Count + " lines, " + parsed.TotalTicks + " ticks, " +
                            parsed.TotalTime.ToString("0.###", CultureInfo.InvariantCulture) + " s" +
                            (parsed.Warnings.Count > 0 ? "   (" + parsed.Warnings.Count + " warning(s): " + parsed.Warnings[0] + ")" : string.Empty);
            _editorStatusError = false;
            return parsed;
        }
        catch (TasParseException ex)
        {
            _editor.ErrorLine = ex.LineNumber - 1;
            _editorStatus = ex.Message;
            _editorStatusError = true;
            return null;
        }
        catch (Exception ex)
        {
            // Other failures carry no line, so no row is highlighted.
            _editor.ErrorLine = -1;
            _editorStatus = "Check failed: " + ex.Message;
            _editorStatusError = true;
            return null;
        }
    }

    // The editor acts as the TAS script editor: parse and make the result the
    // loaded script.
    private void UseEditorInTas()
    {
        TasScript checkedScript = CheckEditorText();
        if (checkedScript == null)
        {
            // _editorStatus holds the parse error that CheckEditorText just recorded.
            _plugin.Toast("Fix the highlighted line first: " + _editorStatus, true);
            return;
        }
        string origin = EditorSavePath();   // what commands and savestates anchor to
        // The engine gets the parsed text even when the file on disk differs from the buffer.
        _engine.SetScript(checkedScript, origin);
        _lastSyncedTick = -1;
        _plugin.Toast("Script from the editor is loaded (" + checkedScript.TotalTicks + " ticks). Press Play to run it.", false);
        // The note is appended to the "Syntax OK" status when the buffer has not been written to
        // disk.
        if (_editor.Buffer.Modified)
            _editorStatus += "   Loaded without saving: use Save to keep it on disk.";
    }

    private void NewEditorFile()
    {
        GuardUnsaved("Start a new script?", () =>
        {
            string folder = _plugin.ScriptDirectory;
            string name = "new_script.uktas";
            // The name search runs only when the guarded action runs. It tries new_script.uktas,
            // then new_script_2, _3 and so on, because n is incremented before use; at n = 1000 it
            // stops and keeps new_script_1000.uktas.
            int n = 1;
            while (File.Exists(Path.Combine(folder, name)) && n < 1000) name = "new_script_" + (++n) + ".uktas";
            SetEditorText(EditorTemplate, Path.Combine(folder, name));
            _editorStatus = "A starter script. Edit it, then press Save.";
            _editorStatusError = false;
        });
    }

    // Replaces the editor text with the tool's loaded script, asking first
    // when the editor has unsaved changes.
    private void LoadEngineScriptIntoEditor()
    {
        // With no engine script there is nothing to replace, so no confirmation is asked.
        if (_engine.Script == null) { _editorStatus = "No script is loaded in the tool yet."; _editorStatusError = true; return; }
        GuardUnsaved("Replace the editor text?", () =>
            {
                // The fallback here is the editor's current path, whereas InitialiseEditor falls
                // back to _pathText.
                SetEditorText(_engine.Script.Serialize(), string.IsNullOrEmpty(_engine.ScriptPath) ? _editorPath : _engine.ScriptPath);
                _editorStatus = "Loaded the tool's current script. Comments are not kept in memory, so none appear here.";
                _editorStatusError = false;
            });
    }
}
