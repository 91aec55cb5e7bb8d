using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace UltrakillTAS
{
    /// <summary>
    /// The .uktas script editor: editor shortcuts, Find / Go to line, hitbox overlay, HUD styles,
    /// fonts, FPS and level timer.
    /// </summary>
    public sealed partial class GuiManager
    {
        private void DrawTextEditorTab()
        {
            // Editor setup runs once, on the first draw of the tab.
            if (!_editorInitialised)
            {
                InitialiseEditor();
            }
            EnsureEditorFont();
            // A dedicated editor font takes priority. Otherwise the game font is used, or the
            // system fallback from GameFont.
            _editor.Font = _editorFont != null ? _editorFont : GameFont();
            // Focus goes to the text only on the draw where _editorTabWasActive is still false,
            // not on every frame.
            if (!_editorTabWasActive)
            {
                _editorTabWasActive = true;
                _editor.Focus();
            }

            GUILayout.BeginHorizontal();
            Lbl("File", "The .uktas file this text is saved to. A name without a folder is saved in the script folder.", GUILayout.Width(28f));
            _editorPath = Field(_editorPath, "Path of the file being edited.", GUILayout.ExpandWidth(true));
            if (Btn("Open", "Load this file into the editor (asks first if you have unsaved changes).", GUILayout.Width(58f)))
            {
                OpenInTextEditor(_editorPath);
            }
            if (BtnPrimary("Save", "Write the text to the file (Ctrl+S). Asks before overwriting an existing file.", GUILayout.Width(62f)))
            {
                SaveEditor();
            }
            if (Btn("New", "Start a fresh script from a small template.", GUILayout.Width(50f)))
            {
                NewEditorFile();
            }
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            if (Btn("Check syntax", "Run the real script parser on the text and mark the first broken line.", GUILayout.Width(100f)))
            {
                CheckEditorText();
            }
            if (Btn("Use in TAS", "Load this text into the tool without saving, so Play runs it right away.", GUILayout.Width(90f)))
            {
                UseEditorInTas();
            }
            if (Btn("From loaded script", "Replace the text with the script currently loaded in the tool (comments are not kept in memory).", GUILayout.Width(130f)))
            {
                LoadEngineScriptIntoEditor();
            }
            GUILayout.FlexibleSpace();
            Lbl("Text size", "Editor font size.", GUILayout.Width(62f));
            if (Btn("A-", "Smaller text.", GUILayout.Width(30f)))
            {
                // The font size stays within 10..24.
                _editor.FontSize = Mathf.Max(10, _editor.FontSize - 1);
            }
            if (Btn("A+", "Larger text.", GUILayout.Width(30f)))
            {
                _editor.FontSize = Mathf.Min(24, _editor.FontSize + 1);
            }
            if (Btn("Shortcuts", "Show every keyboard shortcut of the editor in a pop-up window.", GUILayout.Width(80f)))
            {
                _shortcutsOpen = true;
            }
            GUILayout.EndHorizontal();

            _editor.Draw(250f);
            Tip("Type here. Colours: comments grey, numbers amber, header keys cyan, commands blue, |, ; pipes grey.");

            // _prompt is 0 when no bar is open, 1 for Find and 2 for Go to line.
            if (_prompt != PromptNone)
            {
                DrawEditorPrompt(_prompt);
            }
            if (_editor.SaveRequested)
            {
                // The flag is cleared before saving, so one Ctrl+S leads to exactly one save.
                _editor.SaveRequested = false;
                SaveEditor();
            }

            // Re-check the edited text once the typing has paused, so a mistake is marked soon
            // after it is made instead of only when the text is checked on purpose.
            if (Event.current.type == EventType.Repaint)
            {
                // Only the Repaint pass counts, because IMGUI runs this method several times a
                // frame for layout and input.
                UktasTextBuffer scriptBuffer = _editor.Buffer;
                float checkTime = TimeController.RealTime;
                // Any Version change, caret moves included, restarts the 0.9 s quiet period. The
                // check runs once the version has stayed unchanged that long, has not been checked
                // yet, and the script has at most 30000 lines.
                if (scriptBuffer.Version != _editorSeenVersion)
                {
                    _editorSeenVersion = scriptBuffer.Version;
                    _editorChangeTime = checkTime;
                }
                else if (_editorCheckedVersion != scriptBuffer.Version
                    && checkTime - _editorChangeTime > 0.9f
                    && scriptBuffer.LineCount <= 30000)
                {
                    CheckEditorText();
                }
            }

            GUILayout.BeginHorizontal();
            GUILayout.Label(_editor.StatusText(), _statusBarStyle, GUILayout.Width(300f));
            GUILayout.Label(_editor.Buffer.Modified ? "unsaved changes" : "saved", _editor.Buffer.Modified ? _sectionStyle : _statusBarStyle, GUILayout.Width(110f));
            GUILayout.EndHorizontal();
            if (!string.IsNullOrEmpty(_editorStatus))
            {
                GUILayout.Label(_editorStatus, _editorStatusError ? _errorStyle : _hintStyle);
            }
            Hint(EditorShortcutHint);
            Tip("Keyboard shortcuts of the editor. They work while the text area has the keyboard (click into it first).");

            if (_editor.FindRequested)
            {
                // Each request flag is cleared before the bar opens, so one key press opens it
                // once.
                _editor.FindRequested = false;
                OpenEditorPrompt(PromptFind);
            }
            if (_editor.GoToRequested)
            {
                _editor.GoToRequested = false;
                OpenEditorPrompt(PromptGoTo);
            }
        }

        /// <summary>Shows the find or go-to-line bar; for Find it pre-fills the selected text.</summary>
        private void OpenEditorPrompt(int mode)
        {
            UktasTextBuffer scriptBuffer = _editor.Buffer;
            if (mode == PromptFind)
            {
                string selected = scriptBuffer.GetSelectedText();
                // Selected text seeds the query only when it is a single line of 1..120
                // characters. Otherwise the last query comes back, unless the Find bar is already
                // open, in which case its typed text is kept.
                if (selected.Length > 0 && selected.Length <= 120 && selected.IndexOf('\n') < 0)
                {
                    _promptText = selected;
                }
                else if (_prompt != PromptFind)
                {
                    _promptText = _lastFindText;
                }
            }
            else
            {
                // Go to line starts with the caret's own line, shown 1-based.
                _promptText = (scriptBuffer.CaretLine + 1).ToString(CultureInfo.InvariantCulture);
            }
            _prompt = mode;
            _promptFocus = true;
        }

        private void CloseEditorPrompt()
        {
            if (_prompt == PromptFind)
            {
                // The query is kept for the next time the Find bar opens without a usable
                // selection.
                _lastFindText = _promptText;
            }
            _prompt = PromptNone;
            _promptFocus = false;
            _editor.Focus();
        }

        private void RunEditorFind(bool forward, bool stayOnCurrent)
        {
            // An empty query searches nothing and leaves the status line as it was.
            if (string.IsNullOrEmpty(_promptText))
            {
                return;
            }
            if (_editor.Buffer.Find(_promptText, forward, _findMatchCase, stayOnCurrent))
            {
                _editor.ScrollToCaret();
                _editorStatus = "Found \"" + _promptText + "\" at line " + (_editor.Buffer.CaretLine + 1) + ".";
                _editorStatusError = false;
            }
            else
            {
                _editorStatus = "Not found: \"" + _promptText + "\".";
                _editorStatusError = true;
            }
        }

        private void RunEditorGoTo()
        {
            // Accepts "12", "12:5", "12,5" or "12 5"; any parts after the column are ignored.
            string[] parts = (_promptText ?? string.Empty).Trim().Split(new[] { ':', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0 || !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int line))
            {
                _editorStatus = "Type a line number (or line:column) to jump to.";
                _editorStatusError = true;
                return;
            }
            int column = 1;
            if (parts.Length > 1)
            {
                // A column that does not parse becomes 0, and like 1 it lands on the first column.
                int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out column);
            }
            int total = _editor.Buffer.LineCount;
            line = Mathf.Clamp(line, 1, total);
            _editor.Buffer.SetCaret(line - 1, Mathf.Max(1, column) - 1, false);
            _editor.ScrollToCaret();
            _editorStatus = "Jumped to line " + line + " of " + total + ".";
            _editorStatusError = false;
            CloseEditorPrompt();
        }

        /// <summary>The find / go-to bar shown above the text.</summary>
        private void DrawEditorPrompt(int mode)
        {
            Event current = Event.current;
            // Keys are handled before the text field is drawn and then used up, so Enter and Esc
            // act on this bar and never reach the field or the editor.
            if (GUI.GetNameOfFocusedControl() == PromptControl && current.type == EventType.KeyDown)
            {
                if (current.keyCode == KeyCode.Escape)
                {
                    current.Use();
                    CloseEditorPrompt();
                }
                else if (current.keyCode == KeyCode.Return || current.keyCode == KeyCode.KeypadEnter)
                {
                    bool backwards = current.shift;
                    current.Use();
                    if (mode == PromptFind)
                    {
                        RunEditorFind(!backwards, false);
                    }
                    else
                    {
                        RunEditorGoTo();
                    }
                }
            }

            GUILayout.BeginHorizontal();
            if (mode == PromptFind)
            {
                Lbl("Find", "Text to look for in the file.", GUILayout.Width(34f));
                GUI.SetNextControlName(PromptControl);
                string typed = Field(_promptText, "Type the text; Enter = next match, Shift+Enter = previous, Esc = close.", GUILayout.ExpandWidth(true));
                // Typing searches from the start of the current match, so the match grows with the
                // query instead of jumping to the next one.
                if (typed != _promptText)
                {
                    _promptText = typed;
                    RunEditorFind(true, true);
                }
                if (Btn("Prev", "Previous match (Shift+Enter).", GUILayout.Width(52f)))
                {
                    RunEditorFind(false, false);
                }
                if (BtnPrimary("Next", "Next match (Enter).", GUILayout.Width(52f)))
                {
                    RunEditorFind(true, false);
                }
                _findMatchCase = Tog(_findMatchCase, "Match case", "Only match the same upper / lower case.", GUILayout.Width(110f));
            }
            else
            {
                Lbl("Go to line", "Line number to jump to, or line:column.", GUILayout.Width(66f));
                GUI.SetNextControlName(PromptControl);
                _promptText = Field(_promptText, "Line number (or line:column), then Enter.", GUILayout.Width(120f));
                if (BtnPrimary("Go", "Jump to that line (Enter).", GUILayout.Width(52f)))
                {
                    RunEditorGoTo();
                }
                GUILayout.FlexibleSpace();
            }
            if (Btn("Close", "Close this bar (Esc) and return to the text.", GUILayout.Width(58f)))
            {
                CloseEditorPrompt();
            }
            GUILayout.EndHorizontal();

            // The focus request is held until a Repaint pass, after the named field has been drawn
            // in this frame.
            if (_promptFocus && current.type == EventType.Repaint)
            {
                _promptFocus = false;
                GUI.FocusControl(PromptControl);
            }
        }

        private void CloseShortcuts()
        {
            _shortcutsOpen = false;
            _editor.Focus();
        }

        private void EnsureShortcutStyles()
        {
            // Styles are built once; the title style copies _sectionStyle as it is at that moment.
            if (_shortcutTitleStyle != null)
            {
                return;
            }
            _shortcutTitleStyle = new GUIStyle(_sectionStyle);
            _shortcutTitleStyle.fontSize = 14;
            _shortcutTitleStyle.margin = new RectOffset(0, 0, 0, 0);
            _shortcutKeyStyle = new GUIStyle(GUI.skin.label);
            _shortcutKeyStyle.fontStyle = FontStyle.Bold;
            _shortcutKeyStyle.fontSize = 12;
            _shortcutKeyStyle.normal.textColor = ColAccentHover;
            _shortcutKeyStyle.wordWrap = false;
            _shortcutKeyStyle.clipping = TextClipping.Clip;
            _shortcutKeyStyle.alignment = TextAnchor.MiddleLeft;
            _shortcutTextStyle = new GUIStyle(GUI.skin.label);
            _shortcutTextStyle.fontSize = 12;
            _shortcutTextStyle.wordWrap = false;
            _shortcutTextStyle.clipping = TextClipping.Clip;
            _shortcutTextStyle.alignment = TextAnchor.MiddleLeft;
        }

        /// <summary>The editor shortcut list in a pop-up window; Esc or a click outside closes it.</summary>
        private void DrawShortcutsPopup()
        {
            EnsureShortcutStyles();
            Event current = Event.current;
            float width = _windowRect.width;
            float height = _windowRect.height;
            float panelWidth = Mathf.Min(680f, width - 60f);
            float panelHeight = Mathf.Min(580f, height - 80f);
            Rect panel = new Rect(Mathf.Floor((width - panelWidth) * 0.5f), Mathf.Max(44f, Mathf.Floor((height - panelHeight) * 0.5f)), panelWidth, panelHeight);

            // Esc and a click outside the panel are used up and close the pop-up before anything
            // is drawn, so they do not reach the window behind it.
            if (current.type == EventType.KeyDown && current.keyCode == KeyCode.Escape)
            {
                current.Use();
                CloseShortcuts();
                return;
            }
            if (current.type == EventType.MouseDown && !panel.Contains(current.mousePosition))
            {
                current.Use();
                CloseShortcuts();
                return;
            }
            if (current.type == EventType.Repaint)
            {
                Color saved = GUI.color;
                GUI.color = new Color(0f, 0f, 0f, 0.66f);
                GUI.DrawTexture(new Rect(0f, 0f, width, height), Texture2D.whiteTexture);
                GUI.color = saved;
            }
            GUI.Box(panel, GUIContent.none, _cardStyle);
            GUI.Label(new Rect(panel.x + 18f, panel.y + 12f, panel.width - 140f, 22f), "SCRIPT EDITOR SHORTCUTS", _shortcutTitleStyle);
            if (GUI.Button(new Rect(panel.xMax - 18f - 84f, panel.y + 10f, 84f, 26f), "Close"))
            {
                CloseShortcuts();
                return;
            }
            GUI.Label(new Rect(panel.x + 18f, panel.y + 38f, panel.width - 36f, 20f), "They work while the text area has the keyboard. Click outside this window or press Esc to close.", _hintStyle);

            Rect scrollRect = new Rect(panel.x + 18f, panel.y + 66f, panel.width - 36f, panel.height - 66f - 14f);
            // This height sum must follow the drawing loop below: a 24 header row, then for each
            // group a 30 title, 24 per row and a 6 gap. Example: groups of 5 and 3 rows give 24 +
            // 156 + 108 = 288.
            float content = 24f;
            for (int groupIndex = 0; groupIndex < ShortcutGroups.Length; ++groupIndex)
            {
                content += 30f + ShortcutGroups[groupIndex].Rows.Length * 24f + 6f;
            }
            // 18 is left for the vertical scrollbar.
            float innerWidth = scrollRect.width - 18f;
            // The key column takes 36% of the width, capped at 230.
            float keyColumn = Mathf.Min(230f, innerWidth * 0.36f);
            _shortcutScroll = GUI.BeginScrollView(scrollRect, _shortcutScroll, new Rect(0f, 0f, innerWidth, content));
            float yy = 0f;
            GUI.Label(new Rect(8f, yy, keyColumn, 20f), "Shortcut", _hintStyle);
            GUI.Label(new Rect(8f + keyColumn + 8f, yy, innerWidth - keyColumn - 16f, 20f), "Action", _hintStyle);
            yy += 24f;
            Color previousColor = GUI.color;
            for (int groupIndex = 0; groupIndex < ShortcutGroups.Length; ++groupIndex)
            {
                ShortcutGroup group = ShortcutGroups[groupIndex];
                GUI.Label(new Rect(4f, yy + 6f, innerWidth - 8f, 20f), group.Name.ToUpperInvariant(), _sectionStyle);
                GUI.color = Color.white;
                GUI.DrawTexture(new Rect(0f, yy + 30f - 3f, innerWidth, 1f), _texSep);
                yy += 30f;
                for (int rowIndex = 0; rowIndex < group.Rows.Length; ++rowIndex)
                {
                    // Odd rows get a faint stripe so long lists stay readable.
                    if ((rowIndex & 1) == 1)
                    {
                        GUI.color = new Color(1f, 1f, 1f, 0.5f);
                        GUI.DrawTexture(new Rect(0f, yy, innerWidth, 24f), _texSep);
                        GUI.color = previousColor;
                    }
                    GUI.Label(new Rect(8f, yy, keyColumn, 24f), group.Rows[rowIndex][0], _shortcutKeyStyle);
                    GUI.Label(new Rect(8f + keyColumn + 8f, yy, innerWidth - keyColumn - 16f, 24f), group.Rows[rowIndex][1], _shortcutTextStyle);
                    yy += 24f;
                }
                yy += 6f;
            }
            GUI.color = previousColor;
            GUI.EndScrollView();
        }

        // ------------------------------------------------------------------ hitboxes

        private void RefreshHitboxOverlay()
        {
            // Nothing is scanned while the engine suppresses rendering; the last list is kept.
            if (_engine != null && _engine.RenderSuppressed)
            {
                return;
            }
            bool wantsEnemies = _plugin.ShowHitboxes.Value;
            bool wantsPlayer = _plugin.ShowPlayerHitbox.Value;
            if (!wantsEnemies && !wantsPlayer)
            {
                _hitboxes.Clear();
                return;
            }
            // The scan runs only every HitboxScanInterval frames; the list from the last scan is
            // drawn in between.
            if (Time.frameCount - _hitboxScanFrame < HitboxScanInterval)
            {
                return;
            }
            _hitboxScanFrame = Time.frameCount;
            _hitboxes.Clear();
            Transform camera;
            // Distances are measured from the camera, or from the world origin when no camera is
            // found.
            Vector3 origin = _bridge.TryGetCameraTransform(out camera) && camera != null ? camera.position : Vector3.zero;
            // One set spans both the player and enemy scans, so each collider is listed once. The
            // player scan runs first, so a shared collider is drawn in the player colour.
            var seen = new System.Collections.Generic.HashSet<int>();
            if (wantsPlayer)
            {
                ScanPlayerHitbox(seen, origin);
            }
            if (wantsEnemies)
            {
                ScanEnemyHitboxes(seen, origin);
            }
        }

        /// <summary>The player part of the gizmos: its resolved main collider. When the collider
        /// cannot be resolved the colliders of the player object and its children are shown.</summary>
        private void ScanPlayerHitbox(System.Collections.Generic.HashSet<int> seen, Vector3 origin)
        {
            Component player = _bridge.PlayerComponent;
            if (player == null)
            {
                return;
            }
            // The member is read by name through the bridge; any value that is not a Collider
            // counts as not found.
            Collider main = _bridge.GetMember(player, "playerCollider") as Collider;
            if (main != null && main.enabled && main.gameObject.activeInHierarchy)
            {
                // When a usable main collider exists the scan ends here, even if the marker limit
                // kept it off the list. The child fallback runs only when there is none.
                if (seen.Add(main.GetInstanceID()) && _hitboxes.Count < MaxHitboxMarkers)
                {
                    _hitboxes.Add(new HitboxMarker { Collider = main, IsPlayer = true });
                }
                return;
            }
            Collider[] colliders;
            try
            {
                // Passing true includes inactive children; AddHitboxColliders later drops those
                // that are not active in the hierarchy.
                colliders = player.GetComponentsInChildren<Collider>(true);
            }
            catch
            {
                return;
            }
            // Solid colliders first; triggers are a fallback.
            int before = _hitboxes.Count;
            AddHitboxColliders(colliders, seen, origin, true, false);
            if (_hitboxes.Count == before)
            {
                AddHitboxColliders(colliders, seen, origin, true, true);
            }
        }

        /// <summary>The enemy part: every EnemyIdentifier in the scene plus its separate limb
        /// objects, nearby ones only, so the amount drawn each frame stays low.</summary>
        private void ScanEnemyHitboxes(System.Collections.Generic.HashSet<int> seen, Vector3 origin)
        {
            Type enemyType = _bridge.FindType("EnemyIdentifier");
            if (enemyType == null)
            {
                return;
            }
            UnityEngine.Object[] found;
            try
            {
                // Passing false leaves out inactive objects.
                found = UnityEngine.Object.FindObjectsOfType(enemyType, false);
            }
            catch
            {
                return;
            }
            for (int index = 0; index < found.Length; ++index)
            {
                var identifier = found[index] as Component;
                if (identifier == null)
                {
                    continue;
                }
                // Enemy triggers are included, unlike in the first player pass.
                AddHitboxColliders(identifier, seen, origin, false, true);
                // Limbs are read by name; entries that are not components are skipped.
                var limbs = _bridge.GetMember(identifier, "limbs") as Array;
                if (limbs != null)
                {
                    for (int limbIndex = 0; limbIndex < limbs.Length; ++limbIndex)
                    {
                        object limb = limbs.GetValue(limbIndex);
                        if (limb is Component limbComponent)
                        {
                            AddHitboxColliders(limbComponent, seen, origin, false, true);
                        }
                    }
                }
            }
        }

        private void AddHitboxColliders(Component owner, System.Collections.Generic.HashSet<int> seen, Vector3 origin, bool isPlayer, bool includeTriggers)
        {
            if (owner == null)
            {
                return;
            }
            Collider[] colliders;
            try
            {
                colliders = owner.GetComponentsInChildren<Collider>(true);
            }
            catch
            {
                return;
            }
            AddHitboxColliders(colliders, seen, origin, isPlayer, includeTriggers);
        }

        private void AddHitboxColliders(Collider[] colliders, System.Collections.Generic.HashSet<int> seen, Vector3 origin, bool isPlayer, bool includeTriggers)
        {
            for (int index = 0; index < colliders.Length; ++index)
            {
                Collider collider = colliders[index];
                if (collider == null || !collider.enabled || !collider.gameObject.activeInHierarchy)
                {
                    continue;
                }
                if (!includeTriggers && collider.isTrigger)
                {
                    continue;
                }
                // A collider is marked as seen before the distance and limit checks, so it is
                // skipped for the rest of this scan even when it is not listed.
                if (!seen.Add(collider.GetInstanceID()))
                {
                    continue;
                }
                // HitboxRange is squared: enemy colliders whose bounds centre lies more than 150
                // units from the origin are left out. The player has no distance limit.
                if (!isPlayer && (collider.bounds.center - origin).sqrMagnitude > HitboxRange * HitboxRange)
                {
                    continue;
                }
                if (_hitboxes.Count >= MaxHitboxMarkers)
                {
                    // Once MaxHitboxMarkers is reached, the rest of this call adds nothing.
                    return;
                }
                _hitboxes.Add(new HitboxMarker { Collider = collider, IsPlayer = isPlayer });
            }
        }

        private void ResetHitboxes()
        {
            _hitboxes.Clear();
            // Dates the last scan far back so the frame throttle does not hold off the first scan
            // after a scene change.
            _hitboxScanFrame = -1000;
        }

        /// <summary>Draws the world-space collider boxes through GL on the HUD overlay.</summary>
        private void DrawHitboxOverlay()
        {
            if (_engine != null && _engine.RenderSuppressed)
            {
                return;
            }
            if ((!_plugin.ShowHitboxes.Value && !_plugin.ShowPlayerHitbox.Value) || _hitboxes.Count == 0)
            {
                return;
            }
            // GL lines are issued only once per frame, in the Repaint pass.
            if (Event.current.type != EventType.Repaint)
            {
                return;
            }
            // The camera is looked up once and cached. In Unity a destroyed camera compares equal
            // to null, which triggers a new lookup.
            Camera camera = _overlayCamera;
            if (camera == null)
            {
                Transform cameraTransform;
                // Lookup order: a Camera on the bridge's camera transform, then one in its
                // children, then Camera.main.
                if (_bridge.TryGetCameraTransform(out cameraTransform) && cameraTransform != null)
                {
                    camera = cameraTransform.GetComponent<Camera>();
                    if (camera == null)
                    {
                        camera = cameraTransform.GetComponentInChildren<Camera>();
                    }
                }
                if (camera == null)
                {
                    camera = Camera.main;
                }
                _overlayCamera = camera;
            }
            if (camera == null || !camera.isActiveAndEnabled || !EnsureLineMaterial())
            {
                return;
            }
            float width = Screen.width;
            float height = Screen.height;
            Color enemyColor = new Color(1f, 0.22f, 0.22f, 0.9f);
            Color playerColor = new Color(0.25f, 1f, 0.45f, 0.95f);
            GL.PushMatrix();
            _lineMaterial.SetPass(0);
            GL.LoadPixelMatrix();
            GL.Begin(GL.LINES);
            for (int markerIndex = 0; markerIndex < _hitboxes.Count; ++markerIndex)
            {
                HitboxMarker marker = _hitboxes[markerIndex];
                Collider collider = marker.Collider;
                // Colliders can be destroyed or disabled between scans, so each one is checked
                // again before drawing.
                if (collider == null || !collider.enabled || !collider.gameObject.activeInHierarchy)
                {
                    continue;
                }
                GL.Color(marker.IsPlayer ? playerColor : enemyColor);
                Bounds bounds = collider.bounds;
                Vector3 min = bounds.min;
                Vector3 max = bounds.max;
                for (int corner = 0; corner < 8; ++corner)
                {
                    // Bit 0 of corner picks min or max for x, bit 1 for y and bit 2 for z. For
                    // example, corner 5 is (max.x, min.y, max.z).
                    Vector3 point = new Vector3((corner & 1) != 0 ? max.x : min.x, (corner & 2) != 0 ? max.y : min.y, (corner & 4) != 0 ? max.z : min.z);
                    _hitboxCorners[corner] = ToViewport(camera, point);
                }
                // BoxEdges holds pairs of corner indices, read two at a time.
                for (int edge = 0; edge < BoxEdges.Length; edge += 2)
                {
                    Vector3 a = _hitboxCorners[BoxEdges[edge]];
                    Vector3 b = _hitboxCorners[BoxEdges[edge + 1]];
                    if (a.z <= 0f || b.z <= 0f)
                    {
                        continue; // An endpoint is behind the camera.
                    }
                    // The pixel matrix is loaded above, so the x and y values from ToViewport are
                    // scaled by the screen size here.
                    GL.Vertex3(a.x * width, a.y * height, 0f);
                    GL.Vertex3(b.x * width, b.y * height, 0f);
                }
            }
            GL.End();
            GL.PopMatrix();
        }

        private static Color ParseColor(string hex, Color fallback)
        {
            if (string.IsNullOrEmpty(hex))
            {
                return fallback;
            }
            Color color;
            // Surrounding spaces are trimmed; text that does not parse gives the fallback.
            return ColorUtility.TryParseHtmlString(hex.Trim(), out color) ? color : fallback;
        }

        private static Color CachedColor(ref string source, ref Color cached, string current, Color fallback)
        {
            // The string is parsed again only when it differs from the last one seen, so an
            // unchanged setting is not parsed every frame.
            if (!string.Equals(source, current, StringComparison.Ordinal))
            {
                source = current;
                cached = ParseColor(current, fallback);
            }
            return cached;
        }

        /// <summary>Called whenever a scene loads: holds off the font search for a while and drops
        /// the viewmodels and hitboxes that belonged to the previous scene.</summary>
        public void OnSceneChanged()
        {
            // The game's font assets can still load after the scene has finished loading,
            // so the font search waits a few seconds before it runs again.
            _noFontSearchUntil = TimeController.RealTime + 15f;
            ResetViewmodels();
            ResetHitboxes();
        }

        /// <summary>
        /// The game font if it can be located, otherwise a system monospace font (or null).
        /// The search is retried on a timer and held off for a while after a scene change.
        /// </summary>
        private Font GameFont()
        {
            // Unity's null check also treats a destroyed font as missing, which starts the search
            // again.
            if (_gameFont != null)
            {
                return _gameFont;
            }
            if (TimeController.RealTime >= _nextFontTry)
            {
                ++_fontTries;
                // The first passes are quick - the game's own font can take a few
                // seconds to appear after a scene change - and then it settles.
                _nextFontTry = Math.Max(TimeController.RealTime + (_fontTries < 3 ? 5f : 60f), _noFontSearchUntil);
                _gameFont = FindGameFont();
                if (_gameFont != null)
                {
                    _plugin.LogInfo("HUD font: using '" + _gameFont.name + "'.");
                }
                else if (_fontTries == 1)
                {
                    // The candidate font names are logged only after the first miss.
                    LogFontCandidates();
                }
            }
            if (_gameFont != null)
            {
                return _gameFont;
            }
            // The system font is created once. If creation throws, it stays null and is tried
            // again on the next call.
            if (_fallbackFont == null)
            {
                try
                {
                    // The first of these fonts found on the system is used, at size 16.
                    _fallbackFont = Font.CreateDynamicFontFromOSFont(new[] { "Consolas", "Lucida Console", "Courier New" }, 16);
                }
                catch
                {
                    _fallbackFont = null;
                }
            }
            return _fallbackFont;
        }

        /// <summary>The game's font: the source font of a TMP font asset whose name contains "vcr" if present, else any loaded font whose name contains "vcr".</summary>
        private Font FindGameFont()
        {
            try
            {
                // TMP_FontAsset is looked up by name, so this step is skipped when that type is
                // not loaded.
                Type tmpFontAsset = _bridge.FindType("TMP_FontAsset");
                if (tmpFontAsset != null)
                {
                    // FindObjectsOfTypeAll also returns loaded assets that are not in the scene.
                    UnityEngine.Object[] assets = Resources.FindObjectsOfTypeAll(tmpFontAsset);
                    for (int index = 0; index < assets.Length; ++index)
                    {
                        if (assets[index].name.IndexOf("vcr", StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            continue;
                        }
                        // Several member names are passed for the source font; the asset is
                        // skipped when no Font comes back.
                        var sourceFont = _bridge.GetMember(assets[index], "sourceFontFile",
                            "m_SourceFontFile_EditorRef", "m_SourceFontFile") as Font;
                        if (sourceFont != null)
                        {
                            return sourceFont;
                        }
                    }
                }
                Font[] fonts = Resources.FindObjectsOfTypeAll<Font>();
                for (int index = 0; index < fonts.Length; ++index)
                {
                    if (fonts[index].name.IndexOf("vcr", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return fonts[index];
                    }
                }
            }
            catch (Exception error)
            {
                // A failed search returns null, and GameFont tries again on its timer.
                _plugin.LogWarning("HUD font search failed: " + error.Message);
            }
            return null;
        }

        /// <summary>One diagnostic listing of the font assets the game has loaded, for when the search misses.</summary>
        private void LogFontCandidates()
        {
            try
            {
                Font[] fonts = Resources.FindObjectsOfTypeAll<Font>();
                string names = string.Empty;
                // The listing stops after 20 names.
                for (int index = 0; index < fonts.Length && index < 20; ++index)
                {
                    names += (index > 0 ? ", " : string.Empty) + fonts[index].name;
                }
                _plugin.LogInfo("HUD font: the game font was not found yet (fonts loaded: " + (names.Length == 0 ? "none" : names) + "). Retrying; a system font is used meanwhile.");
            }
            catch
            {
            }
        }

        private void EnsureHudStyles()
        {
            // Styles are rebuilt whenever GUI.skin changes, because several of them copy label
            // styles from the skin in use.
            if (GUI.skin == _hudStylesSkin && _toastStyle != null)
            {
                return;
            }
            _hudStylesSkin = GUI.skin;
            _panelStyle = new GUIStyle(_hudStyle);
            _panelTitleStyle = new GUIStyle(_hudTitleStyle);
            _panelSmallStyle = new GUIStyle(_smallStyle);
            _panelSmallStyle.wordWrap = false;
            _panelStyle.clipping = TextClipping.Overflow;
            _panelStyle.alignment = TextAnchor.MiddleLeft;
            _panelStyle.wordWrap = false;
            _panelTitleStyle.clipping = TextClipping.Overflow;
            _panelTitleStyle.alignment = TextAnchor.MiddleLeft;
            _panelTitleStyle.wordWrap = false;
            _panelSmallStyle.clipping = TextClipping.Overflow;
            _panelSmallStyle.alignment = TextAnchor.MiddleLeft;
            _toastStyle = new GUIStyle(GUI.skin.label);
            _toastStyle.fontSize = 12;
            _toastStyle.wordWrap = true;
            _toastStyle.richText = false;
            _toastStyle.alignment = TextAnchor.UpperLeft;
            _speedoStyle = new GUIStyle(GUI.skin.label);
            _speedoStyle.alignment = TextAnchor.MiddleCenter;
            _speedoStyle.wordWrap = false;
            _speedoStyle.richText = false;
            _speedoStyle.clipping = TextClipping.Overflow;
            _speedoSubStyle = new GUIStyle(_speedoStyle);
        }

        private string LevelTimerText()
        {
            float levelTime;
            if (!_bridge.TryGetLevelTime(out levelTime))
            {
                // Returns "n/a" when the bridge cannot read a level time.
                return "n/a";
            }
            // Three decimals with the invariant culture, so the separator is always a dot: 83.5
            // becomes "83.500s".
            return levelTime.ToString("0.000", CultureInfo.InvariantCulture) + "s";
        }

        private void UpdateFps()
        {
            // A high-resolution clock measures the real interval between two calls.
            long now = System.Diagnostics.Stopwatch.GetTimestamp();
            // _fpsStamp is 0 only before the first call, which just records the time.
            if (_fpsStamp != 0L)
            {
                double seconds = (double)(now - _fpsStamp) / System.Diagnostics.Stopwatch.Frequency;
                // Intervals under 10 µs, or of one second or more, are ignored, so pauses and
                // loading stalls do not pull the value down.
                if (seconds > 0.00001 && seconds < 1.0)
                {
                    float instantaneous = (float)(1.0 / seconds);
                    // The first sample is taken as is. After that each sample moves the value 5%
                    // of the way: a smoothed 60 and a measured 30 give 58.5.
                    _fpsSmoothed = _fpsSmoothed <= 0f ? instantaneous : Mathf.Lerp(_fpsSmoothed, instantaneous, 0.05f);
                }
            }
            _fpsStamp = now;
        }
    }
}
