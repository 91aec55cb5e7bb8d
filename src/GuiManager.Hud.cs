using System;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;

namespace UltrakillTAS
{
    public sealed partial class GuiManager
    {
        // ---- HUD panel, toast and NoRefresh banner ---------------------------

        /// <summary>
        /// Inner margin of the HUD panel and the height of one input-display row.
        /// </summary>
        private const float HudPadding = 6f;
        private const float HudRowHeight = 20f;
        /// <summary>
        /// ShowToast stamps _toastUntil 4.5 s ahead; the toast then fades over this half second,
        /// so it lasts ToastSeconds in all. An error toast stays ToastErrorSeconds.
        /// </summary>
        private const float ToastFadeSeconds = 0.5f;
        private static readonly Color ColStaged = new Color32(127, 211, 255, 255);

        /// <summary>
        /// The info panel: the cached HUD lines and the last engine error, then the input display
        /// and the pointer row, in the configured corner. Painted on Repaint only; all string work
        /// happened in BuildHudCache.
        /// </summary>
        private void DrawHud()
        {
            if (_plugin.CleanRecordingActive || Event.current.type != EventType.Repaint)
            {
                return;
            }
            bool inputDisplay = _plugin.HudShowInputDisplay.Value;
            bool pointer = _plugin.HudShowPointer.Value;
            // The staged rows follow the STAGED line: shown only while the staged frame can be
            // edited.
            bool staged = inputDisplay && (_engine.FreeLookActive || _engine.Mode == EngineMode.Paused);
            bool hasError = _cachedHudError.Length > 0;
            if (_cachedHudLines.Count == 0 && !hasError && !inputDisplay && !pointer)
            {
                return;
            }

            EnsureHudStyles();
            // Opacity is clamped to 0.1..1 and scale to 0.5..3, as the settings describe.
            _hudAlpha = Mathf.Clamp(_plugin.HudOpacity.Value, 0.1f, 1f);
            float scale = Mathf.Clamp(_plugin.HudScale.Value, 0.5f, 3f);
            Color text = CachedColor(ref _hudColorSource, ref _hudColor, _plugin.HudColor.Value, Color.white);
            text.a *= _hudAlpha;
            Font font = _plugin.HudGameFont.Value ? GameFont() : null;
            _panelStyle.font = font;
            _panelTitleStyle.font = font;
            _panelStyle.normal.textColor = text;
            _panelTitleStyle.normal.textColor = text;
            MeasureHudLines(font);

            int rows = (inputDisplay ? 2 : 0) + (staged ? 2 : 0) + (pointer ? 1 : 0);
            int lineCount = _cachedHudLines.Count + (hasError ? 1 : 0);
            float width = _measuredTextWidth + HudPadding * 2f;
            if (rows > 0)
            {
                // The key rows have fixed widths; the widest, the weapon row, needs about 530 px.
                width = Mathf.Max(width, HudInputWidth);
            }
            float height = HudPadding * 2f + lineCount * _panelLineHeight + (rows > 0 ? 4f + rows * HudRowHeight : 0f);

            // Unknown corner names fall back to the top left. The offsets are measured from the
            // anchored edges, so the scaled panel stays that far from them.
            string corner = (_plugin.HudCorner.Value ?? string.Empty).Trim().ToLowerInvariant();
            bool right = corner == "topright" || corner == "bottomright";
            bool bottom = corner == "bottomleft" || corner == "bottomright";
            float x = right ? Screen.width - _plugin.HudOffsetX.Value - width * scale : _plugin.HudOffsetX.Value;
            float y = bottom ? Screen.height - _plugin.HudOffsetY.Value - height * scale : _plugin.HudOffsetY.Value;

            if (!_loggedHudDraw)
            {
                _loggedHudDraw = true;
                _plugin.LogInfo("HUD drawing " + _cachedHudLines.Count + " line(s) at " + Mathf.RoundToInt(x) + "," + Mathf.RoundToInt(y) + " (" + (corner.Length > 0 ? corner : "topleft") + ", scale " + scale.ToString("0.##", CultureInfo.InvariantCulture) + ").");
            }

            Color previousColor = GUI.color;
            bool scaled = Mathf.Abs(scale - 1f) > 0.001f;
            Matrix4x4 previousMatrix = scaled ? GUI.matrix : Matrix4x4.identity;
            if (scaled)
            {
                // The whole panel is scaled around its own top-left corner.
                GUIUtility.ScaleAroundPivot(new Vector2(scale, scale), new Vector2(x, y));
            }
            try
            {
                if (_plugin.HudBackground.Value)
                {
                    GUI.color = new Color(0f, 0f, 0f, 0.55f * _hudAlpha);
                    GUI.DrawTexture(new Rect(x, y, width, height), Texture2D.whiteTexture);
                }
                GUI.color = Color.white;

                float lineY = y + HudPadding;
                float textWidth = width - HudPadding * 2f;
                for (int i = 0; i < _cachedHudLines.Count; i++)
                {
                    string line = _cachedHudLines[i];
                    GUI.Label(new Rect(x + HudPadding, lineY, textWidth, _panelLineHeight), line, HudLineStyle(line));
                    lineY += _panelLineHeight;
                }
                if (hasError)
                {
                    // The shared style is tinted for this one line and set back right after.
                    _panelStyle.normal.textColor = new Color(ColError.r, ColError.g, ColError.b, _hudAlpha);
                    GUI.Label(new Rect(x + HudPadding, lineY, textWidth, _panelLineHeight), "error: " + _cachedHudError, _panelStyle);
                    _panelStyle.normal.textColor = text;
                    lineY += _panelLineHeight;
                }

                if (rows > 0)
                {
                    lineY += 4f;
                }
                // The row painters put their caption 4 px right of x, which lines it up with the
                // text above.
                float rowX = x + HudPadding - 4f;
                if (inputDisplay)
                {
                    TasButtons live = _input != null ? _input.LiveButtons : TasButtons.None;
                    DrawMatrixRow(rowX, lineY, "now", RowMove, live, ColAccent);
                    DrawMatrixRow(rowX, lineY + HudRowHeight, string.Empty, RowWeapons, live, ColAccent);
                    lineY += HudRowHeight * 2f;
                }
                if (staged)
                {
                    // What the next F6 step will apply.
                    TasButtons next = _engine.StagedButtons;
                    DrawMatrixRow(rowX, lineY, "F6", RowMove, next, ColStaged);
                    DrawMatrixRow(rowX, lineY + HudRowHeight, string.Empty, RowWeapons, next, ColStaged);
                    lineY += HudRowHeight * 2f;
                }
                if (pointer && _input != null)
                {
                    DrawPointerRow(rowX, lineY, ColAccent);
                }
            }
            finally
            {
                if (scaled)
                {
                    GUI.matrix = previousMatrix;
                }
                GUI.color = previousColor;
            }
        }

        /// <summary>
        /// Lines that open in bold are headings (the title, the NoRefresh status, the inspected
        /// entity) and take the title style.
        /// </summary>
        private GUIStyle HudLineStyle(string line)
        {
            return line.StartsWith("<b>", StringComparison.Ordinal) ? _panelTitleStyle : _panelStyle;
        }

        /// <summary>
        /// Measures the widest HUD line once per rebuilt line set, and again when the font
        /// changes. The panel is never narrower than HudTextMinWidth.
        /// </summary>
        private void MeasureHudLines(Font font)
        {
            if (_measuredVersion == _hudLinesVersion && _measuredFont == font)
            {
                return;
            }
            _measuredVersion = _hudLinesVersion;
            _measuredFont = font;
            float widest = 0f;
            for (int i = 0; i < _cachedHudLines.Count; i++)
            {
                _measureContent.text = _cachedHudLines[i];
                widest = Mathf.Max(widest, HudLineStyle(_cachedHudLines[i]).CalcSize(_measureContent).x);
            }
            if (_cachedHudError.Length > 0)
            {
                _measureContent.text = "error: " + _cachedHudError;
                widest = Mathf.Max(widest, _panelStyle.CalcSize(_measureContent).x);
            }
            _measuredTextWidth = Mathf.Max(HudTextMinWidth, Mathf.Ceil(widest));
        }

        /// <summary>
        /// The latest toast, bottom centre, until it has run its time. Error toasts carry a red
        /// bar, red text and an "Error:" prefix.
        /// </summary>
        private void DrawToast()
        {
            if (_toastText.Length == 0 || _plugin.CleanRecordingActive || Event.current.type != EventType.Repaint)
            {
                return;
            }
            float end = _toastUntil + ToastFadeSeconds + (_toastError ? ToastErrorSeconds - ToastSeconds : 0f);
            float left = end - TimeController.RealTime;
            if (left <= 0f)
            {
                return;
            }
            float alpha = Mathf.Clamp01(left / ToastFadeSeconds);

            EnsureHudStyles();
            _toastContent.text = _toastError ? "Error: " + _toastText : _toastText;
            // At most 560 px wide, growing downwards with wrapped lines, 80 px above the bottom.
            float width = Mathf.Min(560f, Screen.width - 40f);
            float textWidth = width - 28f;
            float height = _toastStyle.CalcHeight(_toastContent, textWidth) + 16f;
            Rect box = new Rect((Screen.width - width) * 0.5f, Screen.height - 80f - height, width, height);

            Color previousColor = GUI.color;
            GUI.color = new Color(0.06f, 0.07f, 0.09f, 0.85f * alpha);
            GUI.DrawTexture(box, Texture2D.whiteTexture);
            Color mark = _toastError ? ColError : ColAccent;
            GUI.color = new Color(mark.r, mark.g, mark.b, alpha);
            GUI.DrawTexture(new Rect(box.x, box.y, 4f, box.height), Texture2D.whiteTexture);
            GUI.color = Color.white;
            Color textColor = _toastError ? ColError : ColText;
            _toastStyle.normal.textColor = new Color(textColor.r, textColor.g, textColor.b, alpha);
            GUI.Label(new Rect(box.x + 14f, box.y + 8f, textWidth, height - 16f), _toastContent, _toastStyle);
            GUI.color = previousColor;
        }

        /// <summary>
        /// NoRefresh progress, top centre, on the frames whose rendering is suppressed. Nothing
        /// else is drawn then, not even the window that builds the theme, so the banner builds its
        /// own styles.
        /// </summary>
        private void DrawNoRefreshBanner()
        {
            if (_engine == null || !_engine.RenderSuppressed || Event.current.type != EventType.Repaint)
            {
                return;
            }
            if (_bannerStyle == null)
            {
                // The same look EnsureTheme gives it.
                if (_texBanner == null)
                {
                    _texBanner = RoundedTexture(24, 6f, new Color32(0, 0, 0, 150), new Color32(255, 255, 255, 40), 1f);
                }
                _bannerStyle = new GUIStyle(GUIStyle.none);
                SetState(_bannerStyle.normal, _texBanner, Color.white);
                _bannerStyle.border = new RectOffset(8, 8, 8, 8);
            }
            if (_noRefreshStyle == null)
            {
                _noRefreshStyle = new GUIStyle(GUI.skin.label);
                _noRefreshStyle.fontSize = 13;
                _noRefreshStyle.alignment = TextAnchor.MiddleCenter;
                _noRefreshStyle.wordWrap = false;
                _noRefreshStyle.richText = false;
                _noRefreshStyle.clipping = TextClipping.Overflow;
                _noRefreshStyle.normal.textColor = Color.white;
            }

            int tick = _engine.CurrentTick;
            int start = _engine.NoRefreshStartTick;
            int target = _engine.NoRefreshTargetTick;
            // An optimizer attempt runs headless too, but has no breakpoint to count towards.
            bool toTarget = !_engine.OptimizerRunning && target > start;
            string title = _engine.OptimizerRunning
                ? "NOREFRESH  optimizer attempt  tick " + tick.ToString(CultureInfo.InvariantCulture)
                : "NOREFRESH FAST-FORWARD  tick " + tick.ToString(CultureInfo.InvariantCulture)
                    + (toTarget ? " / " + target.ToString(CultureInfo.InvariantCulture) : string.Empty);
            string detail = _engine.NoRefreshTicks.ToString(CultureInfo.InvariantCulture) + " ticks in "
                + _engine.NoRefreshSeconds.ToString("0.00", CultureInfo.InvariantCulture) + " s ("
                + _engine.NoRefreshTicksPerSecond.ToString("0", CultureInfo.InvariantCulture) + " ticks/s), "
                + _engine.SuspendedCameraCount.ToString(CultureInfo.InvariantCulture) + " camera(s) off.  F5 / F11 aborts";

            float width = Mathf.Min(560f, Screen.width - 20f);
            Rect box = new Rect((Screen.width - width) * 0.5f, 40f, width, toTarget ? 66f : 54f);
            Color previousColor = GUI.color;
            GUI.color = Color.white;
            GUI.Box(box, GUIContent.none, _bannerStyle);
            GUI.Label(new Rect(box.x + 12f, box.y + 8f, box.width - 24f, 20f), title, _noRefreshStyle);
            GUI.Label(new Rect(box.x + 12f, box.y + 28f, box.width - 24f, 18f), detail, _noRefreshStyle);
            if (toTarget)
            {
                // The bar fills from the tick NoRefresh began at to its breakpoint.
                float done = Mathf.Clamp01((float)(tick - start) / (target - start));
                Rect bar = new Rect(box.x + 12f, box.y + 52f, box.width - 24f, 5f);
                GUI.color = new Color(1f, 1f, 1f, 0.15f);
                GUI.DrawTexture(bar, Texture2D.whiteTexture);
                GUI.color = ColAccent;
                GUI.DrawTexture(new Rect(bar.x, bar.y, bar.width * done, bar.height), Texture2D.whiteTexture);
            }
            GUI.color = previousColor;
        }

        // ---- Setting rows (Overlays tab) --------------------------------------

        /// <summary>
        /// Position of a stored setting among the allowed values, ignoring case and surrounding
        /// spaces; -1 when it is none of them.
        /// </summary>
        private static int IndexOf(string[] values, string value)
        {
            if (values == null || value == null)
            {
                return -1;
            }
            string key = value.Trim();
            for (int i = 0; i < values.Length; i++)
            {
                if (string.Equals(values[i], key, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Two whole-pixel fields, X and Y. An entry is written only when its field changed.
        /// </summary>
        private void OffsetRow(string label, ConfigEntry<int> x, ConfigEntry<int> y, string tip)
        {
            GUILayout.BeginHorizontal();
            Lbl(label, tip, GUILayout.Width(150f));
            GUILayout.Label("X", GUILayout.Width(14f));
            int nextX = IntField(x.Value, 60, tip);
            GUILayout.Label("Y", GUILayout.Width(14f));
            int nextY = IntField(y.Value, 60, tip);
            GUILayout.EndHorizontal();
            if (nextX != x.Value) x.Value = nextX;
            if (nextY != y.Value) y.Value = nextY;
        }

        /// <summary>
        /// A slider over min..max with the value beside it. Only a drag writes the entry, rounded
        /// to two decimals; a stored value outside the range is shown clamped and left alone.
        /// </summary>
        private void SliderRow(string label, ConfigEntry<float> entry, float min, float max, string tip)
        {
            GUILayout.BeginHorizontal();
            Lbl(label, tip, GUILayout.Width(150f));
            float shown = Mathf.Clamp(entry.Value, min, max);
            float next = Slide(shown, min, max, tip, GUILayout.Width(180f));
            GUILayout.Label(next.ToString("0.00", CultureInfo.InvariantCulture), GUILayout.Width(50f));
            GUILayout.EndHorizontal();
            if (next != shown) entry.Value = Mathf.Round(next * 100f) / 100f;
        }

        /// <summary>
        /// SliderRow for whole numbers.
        /// </summary>
        private void IntSliderRow(string label, ConfigEntry<int> entry, int min, int max, string tip)
        {
            GUILayout.BeginHorizontal();
            Lbl(label, tip, GUILayout.Width(150f));
            int shown = Mathf.Clamp(entry.Value, min, max);
            int next = Mathf.RoundToInt(Slide(shown, min, max, tip, GUILayout.Width(180f)));
            GUILayout.Label(next.ToString(CultureInfo.InvariantCulture), GUILayout.Width(50f));
            GUILayout.EndHorizontal();
            if (next != shown) entry.Value = next;
        }

        /// <summary>
        /// A hex colour field (#RRGGBB or #RRGGBBAA) with a swatch of the colour it parses to.
        /// Text that does not parse is kept, so it can be typed over several passes; its readers
        /// then use their default colour.
        /// </summary>
        private void ColorRow(string label, ConfigEntry<string> entry, string tip)
        {
            GUILayout.BeginHorizontal();
            Lbl(label, tip, GUILayout.Width(150f));
            string next = Field(entry.Value, tip, GUILayout.Width(90f));
            Color swatch = Color.clear;
            bool valid = !string.IsNullOrEmpty(next) && ColorUtility.TryParseHtmlString(next.Trim(), out swatch);
            Rect swatchRect = GUILayoutUtility.GetRect(GUIContent.none, GUIStyle.none, GUILayout.Width(36f), GUILayout.Height(18f));
            if (valid && Event.current.type == EventType.Repaint)
            {
                Color previousColor = GUI.color;
                GUI.color = swatch;
                GUI.DrawTexture(swatchRect, Texture2D.whiteTexture);
                GUI.color = previousColor;
            }
            if (!valid)
            {
                Hint("not a colour");
            }
            GUILayout.EndHorizontal();
            if (!string.Equals(next, entry.Value, StringComparison.Ordinal)) entry.Value = next;
        }
    }
}
