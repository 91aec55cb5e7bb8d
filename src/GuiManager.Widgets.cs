/*
 * Builds the tool's look and its small widget layer for Unity's immediate-mode GUI. EnsureTheme
 * runs once, guarded by _skin. It paints every background texture from code using rounded-distance
 * coverage, then clones the default GUISkin and restyles it, along with the custom card, tab,
 * toggle and tip styles that every widget helper draws with. Each helper draws one control and
 * then calls Tip, which records _tipText during repaint; DrawTooltip later shows that text after a
 * short hover delay. AskConfirm stores a pending action that DrawConfirm runs or drops.
 * EnsureFontAtlas paces its search for a monospace TMP font asset over time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using UnityEngine;

namespace UltrakillTAS
{
    public sealed partial class GuiManager
    {
        // -- Theme: one palette and one GUISkin for the whole tool, drawn with UnityEngine.GUI.
        private UnityEngine.Texture2D CheckTexture(bool on, bool hover)
        {
            // Builds a 32x32 checkbox face. When on, the box is filled with the accent colour and
            // framed in pressed-accent. When off, it is a field-coloured box, and hover changes
            // only the frame. A checkmark is stamped on top only in the on state.
            Color[] pixels = new Color[32 * 32];
            Color fill = on ? ColAccent : ColField;
            Color border = on ? ColAccentPressed : (hover ? ColAccent : ColFieldBorder);
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    // dist is treated as a signed distance to the rounded edge, negative inside.
                    // Coverage is 1 at dist of -0.5 or less and 0 at +0.5 or more, which gives a
                    // one-pixel anti-aliased rim.
                    float dist = RoundedDistance(x, y, 32f, 32f, 7f);
                    float coverage = Mathf.Clamp01(0.5f - dist);
                    // The extra 2.2 sets the frame width. At dist -2.7 or deeper the pixel is pure
                    // fill, at -1.7 or shallower it is pure border, and at dist -2.2 it is an even
                    // mix.
                    Color pixel = Color.Lerp(fill, border, Mathf.Clamp01(0.5f + dist + 2.2f));
                    pixel.a *= coverage;
                    pixels[y * 32 + x] = pixel;
                }
            }
            // The two segments form a tick from (8.5,16.5) down to (13.5,10.5) and then up to
            // (23.5,22.5). Unity's SetPixels rows start at the bottom, so the low y values are
            // near the box's lower edge.
            if (on)
            {
                Color mark = new Color32(26, 20, 14, 255);
                StampLine(pixels, 32, 8.5f, 16.5f, 13.5f, 10.5f, 2.2f, mark);
                StampLine(pixels, 32, 13.5f, 10.5f, 23.5f, 22.5f, 2.2f, mark);
            }
            Texture2D texture = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            // HideAndDontSave keeps the texture out of the hierarchy, out of saving and out of
            // unused-asset unloading, so it survives scene loads.
            texture.hideFlags = HideFlags.HideAndDontSave;
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.SetPixels(pixels);
            // Uploads the pixels without generating mipmaps and leaves the texture readable.
            texture.Apply(false, false);
            return texture;
        }

        //    Stamps an anti-aliased line segment into a pixel array (y up, like GUI.DrawTexture). Used to draw the
        //    checkbox checkmark.
        private static void StampLine(Color[] pixels, int size, float x0, float y0, float x1, float y1, float radius,
            Color color)
        {
            // 41 samples (0 to 40 inclusive) along the segment. Each sample stamps a disc of the
            // given radius, so the discs overlap into a continuous stroke.
            const int steps = 40;
            for (int step = 0; step <= steps; step++)
            {
                float t = step / (float) steps;
                float cx = Mathf.Lerp(x0, x1, t);
                float cy = Mathf.Lerp(y0, y1, t);
                // The bounding box is padded one pixel past the radius for the soft edge, then
                // clamped to 0..size-1 so stamps near the border stay inside the array.
                int minX = Mathf.Max(0, (int) (cx - radius - 1f));
                int maxX = Mathf.Min(size - 1, (int) (cx + radius + 1f));
                int minY = Mathf.Max(0, (int) (cy - radius - 1f));
                int maxY = Mathf.Min(size - 1, (int) (cy + radius + 1f));
                for (int y = minY; y <= maxY; y++)
                {
                    for (int x = minX; x <= maxX; x++)
                    {
                        float dx = x + 0.5f - cx;
                        float dy = y + 0.5f - cy;
                        // Coverage falls off linearly across one pixel at the disc's rim. With
                        // radius 2.2, a pixel centre 2.2 from the sample point gets coverage 0.5,
                        // and one 2.7 away gets 0 and is skipped.
                        float coverage = Mathf.Clamp01(radius + 0.5f - Mathf.Sqrt(dx * dx + dy * dy));
                        if (coverage <= 0f)
                        {
                            continue;
                        }
                        Color under = pixels[y * size + x];
                        // The mark keeps the alpha of the pixel underneath, so it can only
                        // recolour pixels the rounded box already covers and never shows in the
                        // transparent corners. Stamping the same pixel again at full coverage
                        // leaves it unchanged.
                        pixels[y * size + x] = Color.Lerp(under, new Color(color.r, color.g, color.b, under.a), coverage);
                    }
                }
            }
        }

        /// <summary>
        /// Sets one GUIStyleState's background and text colour in a single call.
        /// </summary>
        private static void SetState(GUIStyleState state, Texture2D background, Color text)
        {
            state.background = background;
            state.textColor = text;
        }

        /// <summary>
        /// The on* states mirror the plain ones, so a style looks the same whether or not it is in
        /// the on state. Both focused states reuse the normal background.
        /// </summary>
        private static void SetAllStates(GUIStyle style, Texture2D normal, Texture2D hover, Texture2D active,
            Color text)
        {
            SetState(style.normal, normal, text);
            SetState(style.hover, hover, text);
            SetState(style.active, active, text);
            SetState(style.focused, normal, text);
            SetState(style.onNormal, normal, text);
            SetState(style.onHover, hover, text);
            SetState(style.onActive, active, text);
            SetState(style.onFocused, normal, text);
        }

        /// <summary>
        /// Builds every texture and style exactly once. After _skin exists, later calls return
        /// immediately, so this can be called at the top of each GUI pass.
        /// </summary>
        private void EnsureTheme()
        {
            if (_skin != null)
            {
                return;
            }

            // The window: rounded panel, a subtle outer highlight at the edge, and a slightly lighter header strip behind the
            // title and close button.
            _texWindow = NewTexture(48, 96, (x, y) =>
            {
                // The window texture is 48x96 with a corner radius of 10 and a thinner 1.2 frame
                // band, using the same coverage and blend rules as CheckTexture.
                float dist = RoundedDistance(x, y, 48f, 96f, 10f);
                float coverage = Mathf.Clamp01(0.5f - dist);
                // Rows are counted from the bottom, so y >= 62 is the top 34 rows. This matches
                // the window's top border of 34 below, which keeps the header strip inside the
                // unstretched top slice.
                Color fill = y >= 62 ? ColHeader : ColWindow;
                Color pixel = Color.Lerp(fill, ColWindowBorder, Mathf.Clamp01(0.5f + dist + 1.2f));
                pixel.a *= coverage;
                return pixel;
            });
            _texCard = RoundedTexture(24, 6f, ColCard, ColCardBorder, 1f);
            _texButton = RoundedTexture(24, 6f, ColButton, ColButton, 0f);
            _texButtonHover = RoundedTexture(24, 6f, ColButtonHover, ColButtonHover, 0f);
            _texButtonPressed = RoundedTexture(24, 6f, ColButtonPressed, ColButtonPressed, 0f);
            _texPrimary = RoundedTexture(24, 6f, ColAccent, ColAccent, 0f);
            _texPrimaryHover = RoundedTexture(24, 6f, ColAccentHover, ColAccentHover, 0f);
            _texPrimaryPressed = RoundedTexture(24, 6f, ColAccentPressed, ColAccentPressed, 0f);
            _texDanger = RoundedTexture(24, 6f, ColDanger, ColDanger, 0f);
            _texDangerHover = RoundedTexture(24, 6f, ColDangerHover, ColDangerHover, 0f);
            _texDangerPressed = RoundedTexture(24, 6f, ColDangerPressed, ColDangerPressed, 0f);
            _texField = RoundedTexture(24, 5f, ColField, ColFieldBorder, 1f);
            _texFieldHover = RoundedTexture(24, 5f, ColField, new Color32(86, 98, 122, 255), 1f);
            _texFieldFocus = RoundedTexture(24, 5f, ColField, ColAccent, 1.4f);
            _texTabHover = RoundedTexture(24, 6f, new Color32(40, 46, 58, 255), new Color32(40, 46, 58, 255), 0f);
            // The selected tab is a card-coloured panel with only its bottom edge taking the accent.
            _texTabActive = NewTexture(16, 32, (x, y) =>
            {
                // Only the bottom three rows are accent. The style's bottom border of 3 keeps that
                // strip at its exact height however tall the tab is drawn.
                return y >= 3 ? ColCard : ColAccent;
            });
            _texSep = SolidTexture(ColCardBorder);
            // The slider: a thin dark track with a round thumb.
            _texTrack = TrackTexture(16, 6, new Color32(14, 17, 22, 255));
            _texThumb = CircleTexture(16, ColAccent, ColAccentPressed);
            _texThumbHover = CircleTexture(16, ColAccentHover, ColAccent);
            // The scrollbar is drawn fully rounded and calmer than the slider: a thin rail with a soft grey thumb.
            _texScrollTrack = RoundedTexture(16, 5f, new Color32(20, 23, 29, 255),
                new Color32(20, 23, 29, 255), 0f);
            _texScrollThumb = RoundedTexture(16, 5f, new Color32(66, 75, 96, 255), new Color32(66, 75, 96, 255), 0f);
            _texScrollThumbHover = RoundedTexture(16, 5f, new Color32(96, 108, 134, 255), new Color32(96, 108, 134, 255), 0f);
            // The checkbox textures used by Tog.
            _texCheckOff = CheckTexture(false, false);
            _texCheckOn = CheckTexture(true, false);
            _texCheckHover = CheckTexture(false, true);
            _texTip = RoundedTexture(24, 5f, new Color32(12, 14, 19, 245), ColAccent, 1f);
            _texBanner = RoundedTexture(24, 6f, new Color32(0, 0, 0, 150), new Color32(255, 255, 255, 40), 1f);

            // _skinBase keeps the game's original skin. _skin is a clone, so restyling it never
            // changes the shared default.
            _skinBase = GUI.skin;
            _skin = UnityEngine.Object.Instantiate(GUI.skin);
            _skin.hideFlags = HideFlags.HideAndDontSave;

            _skin.settings.cursorColor = ColAccentHover;
            // The selection highlight is the accent colour at 45% alpha, so selected text stays
            // readable through it.
            _skin.settings.selectionColor = new Color(ColAccent.r, ColAccent.g, ColAccent.b, 0.45f);
            _skin.settings.cursorFlashSpeed = 1.6f;
            _skin.settings.doubleClickSelectsWord = true;
            _skin.settings.tripleClickSelectsLine = true;

            // Window: contentOffset pulls the title and close button up off the very top edge; the body padding leaves
            // a comfortable margin all around.
            GUIStyle window = _skin.window;
            SetAllStates(window, _texWindow, _texWindow, _texWindow, ColText);
            // The 34-pixel top border keeps the header part of _texWindow from stretching
            // vertically. The 14-pixel sides cover its rounded corners.
            window.border = new RectOffset(14, 14, 34, 14);
            window.padding = new RectOffset(14, 14, 40, 12);
            window.alignment = TextAnchor.UpperLeft;
            // The negative y offset moves the title up into the header area that the 40-pixel top
            // padding reserves above the body.
            window.contentOffset = new Vector2(6f, -31f);
            window.fontStyle = FontStyle.Bold;
            window.fontSize = 13;
            window.clipping = TextClipping.Clip;

            GUIStyle label = _skin.label;
            label.normal.textColor = ColText;
            label.fontSize = 12;
            label.margin = new RectOffset(2, 2, 2, 2);

            // Buttons: soft for ordinary actions, with the accent colour reserved for the main one per panel.
            GUIStyle button = _skin.button;
            // Ordinary buttons use the neutral textures. The primary and danger styles below copy
            // this style and swap only their backgrounds, text colours and weight.
            SetAllStates(button, _texButton, _texButtonHover, _texButtonPressed, ColText);
            button.border = new RectOffset(8, 8, 8, 8);
            button.padding = new RectOffset(11, 11, 5, 6);
            button.margin = new RectOffset(3, 3, 3, 3);
            button.alignment = TextAnchor.MiddleCenter;
            button.fontSize = 12;
            button.clipping = TextClipping.Clip;

            GUIStyle textField = _skin.textField;
            // Text fields switch to the accent-framed texture when active or focused, so the field
            // being typed into stands out. Hover uses a lighter frame.
            SetState(textField.normal, _texField, ColText);
            SetState(textField.hover, _texFieldHover, ColText);
            SetState(textField.active, _texFieldFocus, ColText);
            SetState(textField.focused, _texFieldFocus, ColText);
            SetState(textField.onNormal, _texField, ColText);
            SetState(textField.onHover, _texFieldHover, ColText);
            SetState(textField.onActive, _texFieldFocus, ColText);
            SetState(textField.onFocused, _texFieldFocus, ColText);
            textField.border = new RectOffset(8, 8, 8, 8);
            textField.padding = new RectOffset(8, 8, 5, 6);
            textField.margin = new RectOffset(3, 3, 3, 3);
            textField.fontSize = 12;

            GUIStyle textArea = _skin.textArea;
            // Text areas share the field textures but set only the four off states.
            SetState(textArea.normal, _texField, ColText);
            SetState(textArea.hover, _texFieldHover, ColText);
            SetState(textArea.active, _texFieldFocus, ColText);
            SetState(textArea.focused, _texFieldFocus, ColText);
            textArea.border = new RectOffset(8, 8, 8, 8);
            textArea.padding = new RectOffset(8, 8, 6, 6);
            textArea.fontSize = 12;

            GUIStyle box = _skin.box;
            SetState(box.normal, _texCard, ColText);
            box.border = new RectOffset(8, 8, 8, 8);
            box.padding = new RectOffset(8, 8, 6, 6);

            // Slider: a simple thin bar with a round thumb.
            GUIStyle slider = _skin.horizontalSlider;
            SetState(slider.normal, _texTrack, ColText);
            slider.border = new RectOffset(7, 7, 0, 0);
            // Fixed at 16 pixels high to match the 16-pixel thumb below.
            slider.fixedHeight = 16f;
            slider.margin = new RectOffset(4, 4, 6, 4);

            GUIStyle thumb = _skin.horizontalSliderThumb;
            SetState(thumb.normal, _texThumb, ColText);
            SetState(thumb.hover, _texThumbHover, ColText);
            SetState(thumb.active, _texThumbHover, ColText);
            thumb.border = new RectOffset(0, 0, 0, 0);
            // The thumb is fixed at 16x16 with no border or overflow, so the 16-pixel circle
            // texture is drawn at its native size.
            thumb.fixedWidth = 16f;
            thumb.fixedHeight = 16f;
            thumb.overflow = new RectOffset(0, 0, 0, 0);

            // Scrollbar: a rounded rail with a soft rounded thumb, and no step-arrow buttons.
            StyleScrollbar(_skin.verticalScrollbar, _skin.verticalScrollbarThumb, true);
            StyleScrollbar(_skin.horizontalScrollbar, _skin.horizontalScrollbarThumb, false);
            HideScrollButton(_skin.verticalScrollbarUpButton);
            HideScrollButton(_skin.verticalScrollbarDownButton);
            HideScrollButton(_skin.horizontalScrollbarLeftButton);
            HideScrollButton(_skin.horizontalScrollbarRightButton);

            // Built on GUIStyle.none rather than the skin box, so it has no inherited background
            // or spacing beyond what is set here.
            _cardStyle = new GUIStyle(GUIStyle.none);
            SetState(_cardStyle.normal, _texCard, ColText);
            _cardStyle.border = new RectOffset(8, 8, 8, 8);
            _cardStyle.padding = new RectOffset(14, 14, 10, 12);
            _cardStyle.margin = new RectOffset(2, 2, 4, 6);

            // Section headings copy the themed label and recolour it to the accent. BeginCard and
            // DrawConfirm draw upper-cased titles with it.
            _sectionStyle = new GUIStyle(label);
            _sectionStyle.fontSize = 11;
            _sectionStyle.fontStyle = FontStyle.Bold;
            _sectionStyle.normal.textColor = ColAccent;
            _sectionStyle.margin = new RectOffset(2, 2, 0, 4);

            _hintStyle = new GUIStyle(label);
            _hintStyle.fontSize = 11;
            _hintStyle.wordWrap = true;
            _hintStyle.normal.textColor = ColMuted;

            _bodyStyle = new GUIStyle(label);
            _bodyStyle.wordWrap = true;
            _bodyStyle.fontSize = 13;

            _sepStyle = new GUIStyle(GUIStyle.none);
            SetState(_sepStyle.normal, _texSep, ColText);
            _sepStyle.margin = new RectOffset(0, 0, 6, 6);

            // The primary and selected styles share the accent textures. Their near-black text
            // colour stays readable on the bright fill.
            _primaryStyle = new GUIStyle(button);
            SetAllStates(_primaryStyle, _texPrimary, _texPrimaryHover, _texPrimaryPressed,
                new Color32(26, 18, 10, 255));
            _primaryStyle.fontStyle = FontStyle.Bold;

            _dangerStyle = new GUIStyle(button);
            SetAllStates(_dangerStyle, _texDanger, _texDangerHover, _texDangerPressed, Color.white);
            _dangerStyle.fontStyle = FontStyle.Bold;

            _selectedStyle = new GUIStyle(button);
            SetAllStates(_selectedStyle, _texPrimary, _texPrimaryHover, _texPrimaryPressed,
                new Color32(26, 18, 10, 255));

            _tabStyle = new GUIStyle(button);
            // Inactive tabs have no background at all, only muted text. The hover texture and
            // brighter text appear under the cursor or while pressed.
            SetAllStates(_tabStyle, null, _texTabHover, _texTabHover, ColMuted);
            _tabStyle.hover.textColor = ColText;
            _tabStyle.active.textColor = ColText;
            _tabStyle.padding = new RectOffset(12, 12, 6, 7);
            _tabStyle.margin = new RectOffset(1, 1, 0, 0);
            _tabStyle.fontSize = 12;

            // The active tab copies the tab style's padding and margins, so switching tabs does
            // not shift the row.
            _tabActiveStyle = new GUIStyle(_tabStyle);
            SetAllStates(_tabActiveStyle, _texTabActive, _texTabActive, _texTabActive, Color.white);
            _tabActiveStyle.border = new RectOffset(4, 4, 0, 3);
            _tabActiveStyle.fontStyle = FontStyle.Bold;

            // Toggle: drawn as an actual checkbox (see Tog) - the box on the left replaces GUIStyle.onNormal as the on/off cue.
            _toggleStyle = new GUIStyle(label);
            // The 26-pixel left padding reserves the space Tog draws its checkbox into: the box
            // starts 4 pixels in, is 16 wide, and leaves a 6-pixel gap before the text.
            _toggleStyle.padding = new RectOffset(26, 4, 3, 3);
            _toggleStyle.margin = new RectOffset(3, 3, 3, 3);
            _toggleStyle.normal.textColor = ColText;
            _toggleStyle.hover.textColor = Color.white;
            _toggleStyle.onNormal.textColor = ColText;
            _toggleStyle.onHover.textColor = Color.white;
            _toggleStyle.active.textColor = Color.white;
            _toggleStyle.onActive.textColor = Color.white;
            _toggleStyle.clipping = TextClipping.Overflow;

            _statusBarStyle = new GUIStyle(label);
            _statusBarStyle.fontSize = 11;
            _statusBarStyle.normal.textColor = ColMuted;
            _statusBarStyle.margin = new RectOffset(4, 4, 4, 0);

            _bannerStyle = new GUIStyle(GUIStyle.none);
            SetState(_bannerStyle.normal, _texBanner, Color.white);
            _bannerStyle.border = new RectOffset(8, 8, 8, 8);

            _tipStyle = new GUIStyle(GUIStyle.none);
            SetState(_tipStyle.normal, _texTip, ColText);
            _tipStyle.border = new RectOffset(8, 8, 8, 8);
            _tipStyle.padding = new RectOffset(10, 10, 7, 8);
            _tipStyle.wordWrap = true;
            _tipStyle.fontSize = 12;
            _tipStyle.alignment = TextAnchor.UpperLeft;
            // Rich text is off, so tip strings are shown literally even if they contain
            // angle-bracket tags.
            _tipStyle.richText = false;
            _tipStyle.clipping = TextClipping.Overflow;
        }

        /// <summary>
        /// Applies the rounded rail and thumb to one scrollbar. vertical chooses which dimension is
        /// fixed at 14 pixels.
        /// </summary>
        private void StyleScrollbar(GUIStyle track, GUIStyle thumb, bool vertical)
        {
            SetState(track.normal, _texScrollTrack, ColText);
            track.border = new RectOffset(6, 6, 6, 6);
            track.margin = new RectOffset(0, 0, 0, 0);
            track.padding = new RectOffset(2, 2, 2, 2);
            if (vertical)
            {
                track.fixedWidth = 14f;
            }
            else
            {
                track.fixedHeight = 14f;
            }

            SetState(thumb.normal, _texScrollThumb, ColText);
            SetState(thumb.hover, _texScrollThumbHover, ColText);
            SetState(thumb.active, _texScrollThumbHover, ColText);
            thumb.border = new RectOffset(6, 6, 6, 6);
            thumb.overflow = new RectOffset(0, 0, 0, 0);
            thumb.padding = new RectOffset(0, 0, 0, 0);
            thumb.margin = new RectOffset(0, 0, 0, 0);
            if (vertical)
            {
                thumb.fixedWidth = 14f;
                // A fixed size of 0 means not fixed, so the thumb's length along the bar can still
                // follow the scrolled content. Only its thickness is pinned.
                thumb.fixedHeight = 0f;
            }
            else
            {
                thumb.fixedHeight = 14f;
                thumb.fixedWidth = 0f;
            }
        }

        /// <summary>
        /// Removes the background and zeroes every size, margin, padding and border, so the arrow
        /// buttons take no space and draw nothing.
        /// </summary>
        private static void HideScrollButton(GUIStyle button)
        {
            SetState(button.normal, null, Color.clear);
            SetState(button.hover, null, Color.clear);
            SetState(button.active, null, Color.clear);
            button.fixedWidth = 0f;
            button.fixedHeight = 0f;
            button.padding = new RectOffset(0, 0, 0, 0);
            button.margin = new RectOffset(0, 0, 0, 0);
            button.border = new RectOffset(0, 0, 0, 0);
        }

        // -- Layout helpers.

        private void BeginCard(string title)
        {
            // Every BeginCard must be matched by an EndCard in the same pass, or GUILayout's
            // vertical groups will be unbalanced. A null or empty title draws no heading.
            GUILayout.BeginVertical(_cardStyle);
            if (!string.IsNullOrEmpty(title))
            {
                GUILayout.Label(title.ToUpperInvariant(), _sectionStyle);
            }
        }

        private void EndCard()
        {
            GUILayout.EndVertical();
        }

        private void Separator()
        {
            // A one-pixel-high box stretched to the full width, painted with the solid card-border
            // texture.
            GUILayout.Box(GUIContent.none, _sepStyle, GUILayout.Height(1f), GUILayout.ExpandWidth(true));
        }

        private void Hint(string text)
        {
            GUILayout.Label(text, _hintStyle);
        }

        /// <summary>
        /// The Lbl, Btn, Field, Slide and similar wrappers each draw one control and then call Tip
        /// straight away. Tip reads GUILayoutUtility.GetLastRect, so it must follow the control it
        /// describes.
        /// </summary>
        private void Lbl(string text, string tip, params GUILayoutOption[] options)
        {
            GUILayout.Label(text, options);
            Tip(tip);
        }

        private bool Btn(string label, string tip, params GUILayoutOption[] options)
        {
            bool clicked = GUILayout.Button(label, options);
            Tip(tip);
            return clicked;
        }

        private bool BtnPrimary(string label, string tip, params GUILayoutOption[] options)
        {
            bool clicked = GUILayout.Button(label, _primaryStyle, options);
            Tip(tip);
            return clicked;
        }

        private bool BtnDanger(string label, string tip, params GUILayoutOption[] options)
        {
            bool clicked = GUILayout.Button(label, _dangerStyle, options);
            Tip(tip);
            return clicked;
        }

        private bool BtnChoice(bool selected, string label, string tip, params GUILayoutOption[] options)
        {
            // An unselected choice uses whatever skin is current when called, and a selected
            // choice uses the accent style.
            bool clicked = GUILayout.Button(label, selected ? _selectedStyle : GUI.skin.button, options);
            Tip(tip);
            return clicked;
        }

        private string Field(string value, string tip, params GUILayoutOption[] options)
        {
            // Null is passed as an empty string, so callers can pass an unset value and get back
            // "" once anything is drawn.
            string result = GUILayout.TextField(value ?? string.Empty, options);
            Tip(tip);
            return result;
        }

        private bool Tog(bool value, string label, string tip, params GUILayoutOption[] options)
        {
            // The label-based style draws only text. On the repaint event the lines below paint
            // the checkbox into the reserved left padding.
            bool result = GUILayout.Toggle(value, label, _toggleStyle, options);
            // The checkbox itself is drawn over the toggle's left padding on repaint.
            if (Event.current.type == EventType.Repaint)
            {
                Rect box = GUILayoutUtility.GetLastRect();
                bool hover = box.Contains(Event.current.mousePosition);
                // The checked state takes priority over hover. There is no separate
                // checked-and-hovered texture.
                Texture2D icon = result ? _texCheckOn : (hover ? _texCheckHover : _texCheckOff);
                Color restore = GUI.color;
                // GUI.color is forced to white for the draw and restored afterwards, so a tint set
                // by the caller does not tint the checkbox.
                GUI.color = Color.white;
                // The 16x16 box is placed 4 pixels from the left and centred vertically. For
                // example, a 24-pixel-high row puts it 4 pixels down.
                GUI.DrawTexture(new Rect(box.x + 4f, box.y + (box.height - 16f) * 0.5f, 16f, 16f), icon);
                GUI.color = restore;
            }
            Tip(tip);
            return result;
        }

        private float Slide(float value, float min, float max, string tip, params GUILayoutOption[] options)
        {
            float result = GUILayout.HorizontalSlider(value, min, max, options);
            Tip(tip);
            return result;
        }

        private void StatusLine()
        {
            if (!string.IsNullOrEmpty(_statusText))
            {
                // _statusIsError chooses between the error style and the muted hint style. An
                // empty status draws nothing.
                GUILayout.Label(_statusText, _statusIsError ? _errorStyle : _hintStyle);
            }
        }

        // Tooltips are captured while the window renders and drawn at the mouse position on top of everything afterwards.
        private void Tip(string text)
        {
            // Tips are only collected during repaint, when layout rects are final, and never while
            // _shortcutsOpen is set.
            if (string.IsNullOrEmpty(text) || Event.current.type != EventType.Repaint || _shortcutsOpen)
            {
                return;
            }
            // While a dropdown is open it covers the panel: tips on the hidden controls behind it must not show.
            if (_tipClipActive && !_tipClip.Contains(_tipWindowMouse))
            {
                return;
            }
            // Any control under the mouse overwrites _tipText, so when rects overlap, the one
            // drawn last in the pass wins.
            if (GUILayoutUtility.GetLastRect().Contains(Event.current.mousePosition))
            {
                _tipText = text;
            }
        }

        private void DrawTooltip()
        {
            // Like Tip, this only does work during repaint.
            if (Event.current.type != EventType.Repaint)
            {
                return;
            }
            if (string.IsNullOrEmpty(_tipText))
            {
                // Clearing _tipShown when there is no tip means that moving back onto the same
                // control restarts the delay instead of showing it at once.
                _tipShown = null;
                return;
            }
            float now = TimeController.RealTime;
            // The hover delay is measured from the moment the tip text changes. Tips that are
            // still shown for 0.35 seconds or more are drawn.
            if (!string.Equals(_tipShown, _tipText, StringComparison.Ordinal))
            {
                _tipShown = _tipText;
                _tipSince = now;
            }
            if (now - _tipSince < 0.35f)
            {
                return;
            }

            // Size the tip to its own text (CalcSize reports the unwrapped width, so the '\n' line breaks are kept), capped
            // at typical tooltip width, then place it just under-right of the cursor, flipping when it would leave the window.
            GUIContent content = _measureContent;
            content.text = _tipText;
            // For example, a tip measuring 500 pixels unwrapped is capped at 340 and wraps, and
            // CalcHeight then returns the taller wrapped height for that width.
            float width = Mathf.Min(340f, _tipStyle.CalcSize(content).x + 4f);
            float height = _tipStyle.CalcHeight(content, width);
            Vector2 mouse = Event.current.mousePosition;
            // Only the window's width and height are compared, so positions here are taken as
            // window-local, the same space as the mouse position.
            float windowWidth = _windowRect.width;
            float windowHeight = _windowRect.height;
            float x = mouse.x + 16f;
            float y = mouse.y + 20f;
            if (x + width > windowWidth - 6f)
            {
                // Flipping example: window width 800, mouse x 700 and tip width 200 would end at
                // 916, past 794, so x becomes max(6, 700 - 200 - 10) = 490.
                x = Mathf.Max(6f, mouse.x - width - 10f);
            }
            if (y + height > windowHeight - 6f)
            {
                y = Mathf.Max(6f, mouse.y - height - 12f);
            }

            Color restore = GUI.color;
            GUI.color = Color.white;
            GUI.Label(new Rect(x, y, width, height), content, _tipStyle);
            GUI.color = restore;
        }


        // An overwrite confirmation screen that replaces the whole panel rather than being stacked under existing controls.
        private void AskConfirm(string title, string body, string yesLabel, bool offerSkip, Action action)
        {
            // Only stores the request. The skip box starts unchecked for every new request, and
            // the action runs only from DrawConfirm's confirm button.
            _confirmTitle = title;
            _confirmBody = body;
            _confirmYes = yesLabel;
            _confirmOffersSkip = offerSkip;
            _confirmSkipChecked = false;
            _confirmAction = action;
        }

        // Empty path, or a path that doesn't exist yet: nothing is overwritten, so it saves straight away. An existing path asks
        // first unless the current session already answered "don't ask until close".
        private void RequestOverwriteSave(string path, Action save)
        {
            // An empty path is reported in both the status line and a toast, and nothing is saved.
            if (string.IsNullOrEmpty(path))
            {
                _statusText = "Type a file path first.";
                _statusIsError = true;
                _plugin.Toast("Type a file path first.", true);
                return;
            }
            // A path with no existing file saves at once. So does any path after the user has
            // chosen to skip the confirmation for this session.
            if (_skipOverwriteConfirm || !File.Exists(path))
            {
                save();
                return;
            }
            AskConfirm("Overwrite this file?",
                "Are you sure? This will overwrite your file:\n" + path,
                "Overwrite", true, save);
        }

        // Returns true when it had to ask; the recording is only stopped once the user confirms.
        private bool AskRecordingOverwrite(string path)
        {
            if (_skipOverwriteConfirm)
            {
                return false;
            }
            // Makes the window visible so the confirmation can be seen. The toast also points the
            // user to it.
            _visible = true;
            AskConfirm("Overwrite this file?",
                "Are you sure? Stopping the recording will overwrite your file:\n" + path +
                    "\nThe file is replaced by the script in memory (the recording), and its comments are dropped." +
                    " Cancel keeps recording, paused.",
                "Overwrite", true, () => _engine.StopRecording(true));
            _plugin.Toast("Stopping the recording would overwrite " + Path.GetFileName(path) +
                ": confirm in the TAS window.", false);
            return true;
        }

        private void DrawConfirm()
        {
            // Flexible space on all four sides centres a 560-pixel-wide card both horizontally and
            // vertically.
            GUILayout.FlexibleSpace();
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            GUILayout.BeginVertical(_cardStyle, GUILayout.Width(560f));

            GUILayout.Label(_confirmTitle.ToUpperInvariant(), _sectionStyle);
            GUILayout.Label(_confirmBody, _bodyStyle);
            if (_confirmOffersSkip)
            {
                GUILayout.Space(4f);
                // The checkbox value only takes effect if the overwrite is confirmed. Cancelling
                // with it ticked does not set the skip flag.
                _confirmSkipChecked = Tog(_confirmSkipChecked, "Don't ask again until the game closes",
                    "Skips this confirmation for every save until you restart ULTRAKILL.");
            }
            GUILayout.Space(8f);
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            // Cancel is checked first and the two buttons are joined by else-if, so one event can
            // trigger at most one of them.
            if (Btn("Cancel", "Keep the existing file and go back.", GUILayout.Width(110f)))
            {
                _confirmAction = null;
                _statusText = "Cancelled. Nothing was changed.";
                _statusIsError = false;
            }
            else if (BtnDanger(_confirmYes, "Yes, replace the file on disk.", GUILayout.Width(130f)))
            {
                // The action is taken into a local variable and _confirmAction is cleared before
                // the call. If the action itself calls AskConfirm, that new request is not wiped
                // out afterwards.
                Action confirmed = _confirmAction;
                if (_confirmOffersSkip && _confirmSkipChecked)
                {
                    _skipOverwriteConfirm = true;
                }
                _confirmAction = null;
                if (confirmed != null)
                {
                    confirmed();
                }
            }
            GUILayout.EndHorizontal();

            GUILayout.EndVertical();
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.FlexibleSpace();
        }

        // Looks up the font asset for the speed readout's digits. Searches are retried every 5 seconds for the first few
        // tries and every 60 seconds after that, never before _noFontSearchUntil; once found, the atlas is read and kept.
        private bool EnsureFontAtlas()
        {
            // Once an atlas has been found, every later call returns true without searching again.
            if (_fontAtlas != null)
            {
                return true;
            }
            if (TimeController.RealTime < _nextFontAtlasTry)
            {
                return false;
            }
            _fontAtlasTries++;
            // The try count is raised first. After the first and second failed searches the next
            // try is 5 seconds away, and from the third on it is 60 seconds away. Either way it is
            // pushed no earlier than _noFontSearchUntil. Example: at time 10 on the first try, the
            // next is max(15, _noFontSearchUntil).
            _nextFontAtlasTry = Math.Max(TimeController.RealTime + (_fontAtlasTries < 3 ? 5f : 60f), _noFontSearchUntil);
            _fontAtlas = FindFontAtlas();
            if (_fontAtlas != null)
            {
                // The atlas is read only on the call that finds it, since later calls return
                // early.
                ReadFontAtlas();
            }
            return _fontAtlas != null;
        }

        // Returns the loaded TMP_FontAsset that scores best as a monospace font, or null if none qualifies. The score
        // combines name hints with how many TMP_Text components use the asset (capped at 3); ties go to the shorter name.
        private UnityEngine.Object FindFontAtlas()
        {
            try
            {
                // The TMP types are looked up by name through _bridge. If they cannot be found,
                // the search returns null.
                Type fontAssetType = _bridge.FindType("TMP_FontAsset");
                if (fontAssetType == null)
                {
                    return null;
                }
                // FindObjectsOfTypeAll also returns loaded assets not placed in any scene, so
                // unused font assets are considered too.
                UnityEngine.Object[] allAssets = Resources.FindObjectsOfTypeAll(fontAssetType);
                if (allAssets == null || allAssets.Length == 0)
                {
                    return null;
                }

                Dictionary<UnityEngine.Object, int> votes = new Dictionary<UnityEngine.Object, int>();
                Type tmpTextType = _bridge.FindType("TMP_Text");
                if (tmpTextType != null)
                {
                    UnityEngine.Object[] texts = Resources.FindObjectsOfTypeAll(tmpTextType);
                    for (int i = 0; i < texts.Length; i++)
                    {
                        UnityEngine.Object text = texts[i];
                        if (text == null)
                        {
                            continue;
                        }
                        // Reads each text component's font through the member names "font" or
                        // "m_fontAsset". Values that are not a Unity object are ignored.
                        object fontValue = _bridge.GetMember(text, "font", "m_fontAsset");
                        UnityEngine.Object fontAsset = fontValue as UnityEngine.Object;
                        if (fontAsset == null)
                        {
                            continue;
                        }
                        int current;
                        votes.TryGetValue(fontAsset, out current);
                        votes[fontAsset] = current + 1;
                    }
                }

                UnityEngine.Object best = null;
                string bestName = string.Empty;
                int bestScore = 0;
                for (int i = 0; i < allAssets.Length; i++)
                {
                    UnityEngine.Object asset = allAssets[i];
                    if (asset == null)
                    {
                        continue;
                    }
                    string name = (asset.name ?? string.Empty).ToLowerInvariant();
                    // "VCR" names weigh most, then "OSD" or "Mono"; assets with neither a name hint nor any user are skipped.
                    int score = 0;
                    if (name.Contains("vcr"))
                    {
                        // The checks are chained with else-if, so a name containing "vcr" gets 6
                        // and no extra points for also containing "osd" or "mono".
                        score += 6;
                    }
                    else if (name.Contains("osd") || name.Contains("mono"))
                    {
                        score += 4;
                    }
                    int votesForAsset;
                    if (votes.TryGetValue(asset, out votesForAsset))
                    {
                        // Usage adds at most 3 points. An asset named with "vcr" and used by five
                        // text components scores 6 + 3 = 9.
                        score += Math.Min(votesForAsset, 3);
                    }
                    if (score <= 0)
                    {
                        continue;
                    }
                    // Ties go to the shorter lower-cased name. Among ties of equal length, the
                    // first asset found is kept.
                    if (score > bestScore || (score == bestScore && name.Length < bestName.Length))
                    {
                        best = asset;
                        bestName = name;
                        bestScore = score;
                    }
                }
                return best;
            }
            catch (Exception ex)
            {
                // Any exception during the search is logged as a warning and treated as not found,
                // so EnsureFontAtlas simply waits for its next scheduled try.
                _plugin.LogWarning("Speedometer font: font asset search failed: " + ex.Message);
            }
            return null;
        }
    }
}
