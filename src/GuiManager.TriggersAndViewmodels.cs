/*
 * Draws text with the game's own font atlas, outlines trigger and event components in the world,
 * and hides the first-person weapon and arm models. The font path reads the atlas through _bridge
 * reflection, turns each atlas page into a white alpha mask on first use, caches per-character
 * glyph data, then measures and draws each string in two passes. The trigger path scans into
 * _triggerAll on a scene change or an interval, and narrows it to _triggerVisible by distance on
 * every refresh. DrawTriggerOverlay reads only that visible list and draws only during repaint
 * events. The viewmodel path remembers each renderer's forceRenderingOff value before forcing it
 * on, and RestoreViewmodels puts the remembered values back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace UltrakillTAS
{
    public sealed partial class GuiManager
    {
        // Reads the game's font asset by reflection: atlas textures, the character lookup
        // (or the plain character table when no lookup exists) and the face metrics.
        private void ReadFontAtlas()
        {
            // Glyphs cached from an earlier atlas point at its masks and metrics, so the cache is
            // emptied before the new asset is read. _fontAtlas must already be set, because its
            // name is read right away.
            _atlasGlyphs.Clear();
            _fontAtlasName = _fontAtlas.name;
            Texture2D[] textures = _bridge.GetMember(_fontAtlas, new[] { "atlasTextures", "m_AtlasTextures" }) as Texture2D[];
            _fontAtlasLookup = _bridge.GetMember(_fontAtlas, new[] { "characterLookupTable", "m_CharacterLookupTable" }) as IDictionary;
            // The plain character table is only fetched when no lookup table was found.
            // LookupAtlasCharacter uses the lookup when present and scans the table otherwise.
            _fontAtlasCharacterTable = _fontAtlasLookup == null
                ? _bridge.GetMember(_fontAtlas, new[] { "characterTable", "m_CharacterTable" }) as IEnumerable
                : null;
            object faceInfo = _bridge.GetMember(_fontAtlas, new[] { "faceInfo", "m_FaceInfo" });
            float pointSize = ReadAtlasNumber(faceInfo, "pointSize", 90f);
            float scale = ReadAtlasNumber(faceInfo, "scale", 1f);
            // A missing or non-positive point size or scale falls back to 90 and 1, so the scaling
            // in DrawGameFontText never divides by zero or flips sign.
            _fontAtlasPointSize = pointSize > 0f ? pointSize : 90f;
            _fontAtlasScale = scale > 0f ? scale : 1f;
            // Without pages, or without any way to find characters, nothing can be drawn. Clearing
            // _fontAtlas and _fontAtlasTextures marks the atlas as unusable.
            if (textures == null || textures.Length == 0 || (_fontAtlasLookup == null && _fontAtlasCharacterTable == null))
            {
                _plugin.LogWarning("Speedometer font: '" + _fontAtlasName + "' has no readable glyph atlas; keeping the system font.");
                _fontAtlas = null;
                _fontAtlasTextures = null;
                return;
            }

            _fontAtlasTextures = textures;
            // Masks are built lazily per page. Only page 0 is forced here, as a check that the
            // atlas can be turned into a drawable mask at all; other pages are built when a glyph
            // first needs them.
            _fontAtlasMasks = new Texture[textures.Length];
            if (MaskTexture(0) == null)
            {
                _plugin.LogWarning("Speedometer font: the glyph atlas of '" + _fontAtlasName + "' cannot be drawn; keeping the system font.");
                _fontAtlas = null;
                _fontAtlasTextures = null;
                _fontAtlasMasks = null;
                return;
            }

            _plugin.LogInfo("Speedometer font: drawing ULTRAKILL's '" + _fontAtlasName + "' glyph atlas ("
                + textures[0].width.ToString() + "x" + textures[0].height.ToString() + ", "
                + textures[0].format.ToString() + ").");
        }

        // Builds (once) a white alpha mask for the atlas page, so GUI.color tints the glyphs.
        private Texture MaskTexture(int index)
        {
            // An index outside the mask array gives null, and so does a call made while no atlas
            // is loaded.
            if (_fontAtlasMasks == null || index < 0 || index >= _fontAtlasMasks.Length)
            {
                return null;
            }

            Texture mask = _fontAtlasMasks[index];
            // Built masks stay in _fontAtlasMasks. A failed read leaves the slot null, so a later
            // call tries to read the page again and may warn again.
            if (mask != null)
            {
                return mask;
            }

            Texture2D source = index < _fontAtlasTextures.Length ? _fontAtlasTextures[index] as Texture2D : null;
            if (source == null)
            {
                return null;
            }

            Color32[] pixels = ReadAtlasPixels(source);
            if (pixels == null)
            {
                _plugin.LogWarning("Speedometer font: could not read the glyph atlas '" + source.name + "'; keeping the system font.");
                return null;
            }

            mask = BuildMask(pixels, source.width, source.height);
            _fontAtlasMasks[index] = mask;
            return mask;
        }

        // Unreadable textures are copied through a temporary render texture.
        private Color32[] ReadAtlasPixels(Texture2D source)
        {
            try
            {
                // GetPixels32 throws on textures that are not marked readable. The exception is
                // swallowed and the GPU copy below is tried instead.
                return source.GetPixels32();
            }
            catch
            {
            }

            // The active render texture is saved because ReadPixels reads from whichever target is
            // active. The finally block restores it and releases the temporary even when the copy
            // throws.
            RenderTexture previous = RenderTexture.active;
            RenderTexture temporary = null;
            try
            {
                temporary = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32);
                // Blit draws the page into an ARGB32 target, so the CPU copy ends up as RGBA32
                // whatever format the atlas page uses.
                Graphics.Blit(source, temporary);
                RenderTexture.active = temporary;
                Texture2D copy = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false);
                copy.ReadPixels(new Rect(0f, 0f, source.width, source.height), 0, 0);
                copy.Apply(false, false);
                Color32[] pixels = copy.GetPixels32();
                // The intermediate texture is only needed for its pixel array and is destroyed as
                // soon as the array is taken.
                UnityEngine.Object.Destroy(copy);
                return pixels;
            }
            catch (Exception ex)
            {
                _plugin.LogWarning("Speedometer font: glyph atlas copy failed: " + ex.Message);
                return null;
            }
            finally
            {
                RenderTexture.active = previous;
                if (temporary != null)
                {
                    RenderTexture.ReleaseTemporary(temporary);
                }
            }
        }

        // Uses the alpha channel when the atlas has one, otherwise the brightest colour
        // channel, and sharpens the distance-field edge around 0.5.
        private static Texture2D BuildMask(Color32[] pixels, int width, int height)
        {
            bool hasAlpha = false;
            // A page counts as having alpha as soon as any pixel's alpha is below 250. A fully
            // opaque page carries the glyph shape in its colour channels instead.
            for (int i = 0; i < pixels.Length; i++)
            {
                if (pixels[i].a < 250)
                {
                    hasAlpha = true;
                    break;
                }
            }

            Color32[] maskPixels = new Color32[pixels.Length];
            for (int i = 0; i < pixels.Length; i++)
            {
                Color32 pixel = pixels[i];
                byte value = hasAlpha ? pixel.a : Math.Max(pixel.r, Math.Max(pixel.g, pixel.b));
                // The value is stretched so that 0.42 maps to 0 and 0.58 maps to 1 before
                // clamping. For example, 128 gives (0.502 - 0.42) / 0.16 * 255, about 130. A value
                // of 100 (0.392) goes negative and clamps to 0.
                int alpha = (int)((value / 255f - 0.42f) / 0.16f * 255f);
                if (alpha < 0)
                {
                    alpha = 0;
                }
                else if (alpha > 255)
                {
                    alpha = 255;
                }

                // The colour channels are white, so GUI.color alone decides the tint of the drawn
                // glyph.
                maskPixels[i] = new Color32(255, 255, 255, (byte)alpha);
            }

            Texture2D mask = new Texture2D(width, height, TextureFormat.RGBA32, false);
            mask.name = "ULTRAKILL font mask";
            mask.filterMode = FilterMode.Bilinear;
            mask.wrapMode = TextureWrapMode.Clamp;
            mask.SetPixels32(maskPixels);
            // Apply with makeNoLongerReadable set uploads the pixels and drops the CPU copy. The
            // mask is only ever drawn afterwards, never read back.
            mask.Apply(false, true);
            return mask;
        }

        /// <summary>
        /// Unboxes a reflected member as float. A null target, a missing member or a value that
        /// cannot convert gives fallback. For example, a boxed int 64 becomes 64f, and a string
        /// "12.5" converts through IConvertible with the invariant culture.
        /// </summary>
        private float ReadAtlasNumber(object target, string name, float fallback)
        {
            if (target == null)
            {
                return fallback;
            }

            object value = _bridge.GetMember(target, new[] { name });
            if (value is float)
            {
                return (float)value;
            }

            if (value is int)
            {
                return (int)value;
            }

            if (value is uint)
            {
                return (uint)value;
            }

            if (value is double)
            {
                return (float)(double)value;
            }

            if (value is IConvertible)
            {
                try
                {
                    return Convert.ToSingle(value, CultureInfo.InvariantCulture);
                }
                catch
                {
                }
            }

            return fallback;
        }

        private object LookupAtlasCharacter(char c)
        {
            // The lookup table is keyed by the code point as uint. A missing key either reads as
            // null or throws, and both cases return null.
            if (_fontAtlasLookup != null)
            {
                try
                {
                    return _fontAtlasLookup[(uint)c];
                }
                catch
                {
                    return null;
                }
            }

            if (_fontAtlasCharacterTable == null)
            {
                return null;
            }

            // Without a lookup the table is scanned linearly for each character. AtlasGlyphFor
            // caches the result, so each character is scanned at most once per atlas.
            foreach (object character in _fontAtlasCharacterTable)
            {
                if (character == null)
                {
                    continue;
                }

                object unicode = _bridge.GetMember(character, new[] { "unicode", "m_Unicode" });
                if (unicode == null)
                {
                    continue;
                }

                try
                {
                    // The code point is compared as a uint. Entries whose unicode member cannot
                    // convert are skipped instead of ending the scan.
                    if (Convert.ToUInt32(unicode, CultureInfo.InvariantCulture) == c)
                    {
                        return character;
                    }
                }
                catch
                {
                }
            }

            return null;
        }

        /// <summary>
        /// Every early return yields a glyph with usable false, scale 1 and whatever metrics were
        /// read so far. An unknown character therefore has zero advance: it takes no space and is
        /// not drawn.
        /// </summary>
        private AtlasGlyph ReadAtlasGlyph(char c)
        {
            AtlasGlyph glyph = default(AtlasGlyph);
            glyph.scale = 1f;
            object character = LookupAtlasCharacter(c);
            if (character == null)
            {
                return glyph;
            }

            object source = _bridge.GetMember(character, new[] { "glyph", "m_Glyph" });
            if (source == null)
            {
                return glyph;
            }

            float scale = ReadAtlasNumber(source, "scale", 1f);
            glyph.scale = scale > 0f ? scale : 1f;
            object metrics = _bridge.GetMember(source, new[] { "metrics", "m_Metrics" });
            // A missing metrics object makes every metric read as 0, which leaves the glyph
            // unusable further down.
            glyph.width = ReadAtlasNumber(metrics, "width", 0f);
            glyph.height = ReadAtlasNumber(metrics, "height", 0f);
            glyph.bearingX = ReadAtlasNumber(metrics, "horizontalBearingX", 0f);
            glyph.bearingY = ReadAtlasNumber(metrics, "horizontalBearingY", 0f);
            glyph.advance = ReadAtlasNumber(metrics, "horizontalAdvance", 0f);
            object rect = _bridge.GetMember(source, new[] { "glyphRect", "m_GlyphRect" });
            float rectX = ReadAtlasNumber(rect, "x", 0f);
            float rectY = ReadAtlasNumber(rect, "y", 0f);
            float rectWidth = ReadAtlasNumber(rect, "width", 0f);
            float rectHeight = ReadAtlasNumber(rect, "height", 0f);
            // The page index is rounded, because ReadAtlasNumber returns float whatever the
            // member's stored type is.
            int atlasIndex = Mathf.RoundToInt(ReadAtlasNumber(source, "atlasIndex", 0f));
            if (_fontAtlasTextures == null || atlasIndex < 0 || atlasIndex >= _fontAtlasTextures.Length)
            {
                return glyph;
            }

            Texture mask = MaskTexture(atlasIndex);
            // A glyph with an empty rect or zero size stays unusable but keeps its advance. A
            // space, for example, is not drawn yet still moves the pen.
            if (mask == null || rectWidth <= 0f || rectHeight <= 0f || glyph.width <= 0f || glyph.height <= 0f)
            {
                return glyph;
            }

            glyph.texture = mask;
            // The glyph rect is in atlas pixels and is divided by the mask size to get 0..1
            // texture coordinates. For example, x 256 on a 1024-wide page gives 0.25.
            glyph.texCoords = new Rect(rectX / mask.width, rectY / mask.height, rectWidth / mask.width, rectHeight / mask.height);
            glyph.usable = true;
            return glyph;
        }

        private AtlasGlyph AtlasGlyphFor(char c)
        {
            AtlasGlyph glyph;
            // Unusable glyphs are cached too, so a missing character is looked up only once until
            // ReadFontAtlas clears the cache.
            if (_atlasGlyphs.TryGetValue(c, out glyph))
            {
                return glyph;
            }

            glyph = ReadAtlasGlyph(c);
            _atlasGlyphs[c] = glyph;
            return glyph;
        }

        // Draws text centred on (centreX, centreY); false means the caller should fall back
        // to the system font.
        private bool DrawGameFontText(float centreX, float centreY, string text, float size, Color color, bool outline)
        {
            if (string.IsNullOrEmpty(text) || !EnsureFontAtlas())
            {
                return false;
            }

            // Converts atlas units to screen pixels. For example, size 30 with point size 90 and
            // scale 1 gives 0.333, so a glyph advance of 60 takes 20 pixels.
            float pixelsPerPoint = size / _fontAtlasPointSize * _fontAtlasScale;
            if (pixelsPerPoint <= 0f)
            {
                return false;
            }

            // The first pass measures. It sums the advance of every character, and tracks the
            // highest top and lowest bottom above the baseline among the drawable glyphs only.
            float totalAdvance = 0f;
            float top = float.MinValue;
            float bottom = float.MaxValue;
            bool anyUsable = false;
            for (int i = 0; i < text.Length; i++)
            {
                AtlasGlyph glyph = AtlasGlyphFor(text[i]);
                totalAdvance += glyph.advance * glyph.scale * pixelsPerPoint;
                if (glyph.usable)
                {
                    anyUsable = true;
                    top = Mathf.Max(top, glyph.bearingY * glyph.scale * pixelsPerPoint);
                    bottom = Mathf.Min(bottom, (glyph.bearingY - glyph.height) * glyph.scale * pixelsPerPoint);
                }
            }

            // Text with no drawable glyph, such as only spaces or only characters missing from the
            // atlas, returns false so the caller uses the system font.
            if (!anyUsable)
            {
                return false;
            }

            // GUI y grows downward and each glyph is drawn at baseline - bearingY, so this puts
            // the middle of the ink on centreY. With top 40 and bottom -10, the baseline is
            // centreY + 15 and the ink spans centreY - 25 to centreY + 25.
            float baseline = centreY + (top + bottom) * 0.5f;
            float penX = centreX - totalAdvance * 0.5f;
            Color previousColor = GUI.color;
            if (outline)
            {
                // The outline is the same run drawn four times in black, shifted diagonally. Size
                // 40 gives a 2.2-pixel shift, and no size goes below 1.5. The black passes come
                // first, so the coloured pass covers them.
                float offset = Mathf.Max(1.5f, size * 0.055f);
                GUI.color = new Color(0f, 0f, 0f, 0.9f * color.a);
                DrawAtlasRun(penX + offset, baseline + offset, text, pixelsPerPoint);
                DrawAtlasRun(penX - offset, baseline + offset, text, pixelsPerPoint);
                DrawAtlasRun(penX + offset, baseline - offset, text, pixelsPerPoint);
                DrawAtlasRun(penX - offset, baseline - offset, text, pixelsPerPoint);
            }

            GUI.color = color;
            DrawAtlasRun(penX, baseline, text, pixelsPerPoint);
            // The previous GUI.color is put back so later GUI drawing is not tinted.
            GUI.color = previousColor;
            return true;
        }

        private void DrawAtlasRun(float penX, float baseline, string text, float pixelsPerPoint)
        {
            // Walks the string left to right from penX. Every character advances the pen, drawable
            // or not, which keeps the layout in step with the measuring pass in DrawGameFontText.
            for (int i = 0; i < text.Length; i++)
            {
                AtlasGlyph glyph = AtlasGlyphFor(text[i]);
                if (glyph.usable)
                {
                    GUI.DrawTextureWithTexCoords(
                        new Rect(
                            penX + glyph.bearingX * glyph.scale * pixelsPerPoint,
                            baseline - glyph.bearingY * glyph.scale * pixelsPerPoint,
                            glyph.width * glyph.scale * pixelsPerPoint,
                            glyph.height * glyph.scale * pixelsPerPoint),
                        glyph.texture,
                        glyph.texCoords,
                        true);
                }

                penX += glyph.advance * glyph.scale * pixelsPerPoint;
            }
        }

        // Every game component whose type name contains "Trigger" or "Event", plus a fixed
        // list of extra types.
        private void ResolveTriggerTypes()
        {
            // Once a search has run, the type list is final for the session.
            if (_triggerTypesResolved)
            {
                return;
            }

            // Either game type serves as an anchor to find the assembly to search. If neither is
            // loaded yet, the flag stays false and the next scan tries again.
            Type anchor = _bridge.FindType("ObjectActivator") ?? _bridge.FindType("EnemyIdentifier");
            if (anchor == null)
            {
                return;
            }

            _triggerTypesResolved = true;
            Type[] types;
            try
            {
                types = anchor.Assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // When some types fail to load, the exception still carries the ones that loaded,
                // with null in place of the failures. The null check below skips those.
                types = ex.Types;
            }
            catch (Exception ex)
            {
                _plugin.LogWarning("Show triggers: could not list game types: " + ex.Message);
                types = new Type[0];
            }

            for (int i = 0; i < types.Length; i++)
            {
                Type type = types[i];
                // Only concrete, non-generic Component types can be searched for by
                // FindObjectsOfType in ScanTriggers.
                if (type == null || type.IsAbstract || type.ContainsGenericParameters || !typeof(Component).IsAssignableFrom(type))
                {
                    continue;
                }

                // The name match is ordinal and case sensitive: 'DoorTrigger' matches, but
                // 'doortrigger' does not.
                if (type.Name.IndexOf("Trigger", StringComparison.Ordinal) >= 0
                    || type.Name.IndexOf("Event", StringComparison.Ordinal) >= 0)
                {
                    _triggerTypes.Add(type);
                }
            }

            // Extra type names may already have matched by name, hence the Contains check before
            // adding.
            for (int i = 0; i < TriggerExtraTypeNames.Length; i++)
            {
                Type type = _bridge.FindType(TriggerExtraTypeNames[i]);
                if (type == null)
                {
                    _plugin.LogWarning("Show triggers: game type '" + TriggerExtraTypeNames[i] + "' not found; it is skipped.");
                }
                else if (!_triggerTypes.Contains(type))
                {
                    _triggerTypes.Add(type);
                }
            }

            _plugin.LogInfo("Show triggers: " + _triggerTypes.Count.ToString() + " trigger/event component types.");
        }

        /// <summary>
        /// Any exception empties the visible list so DrawTriggerOverlay draws nothing. Only the
        /// first failure is logged.
        /// </summary>
        private void RefreshTriggerOverlay()
        {
            try
            {
                RefreshTriggerOverlayCore();
            }
            catch (Exception ex)
            {
                _triggerVisible.Clear();
                if (!_triggerWarned)
                {
                    _triggerWarned = true;
                    _plugin.LogWarning("Show triggers: refresh failed: " + ex.Message);
                }
            }
        }

        // The full scan reruns on a scene change or every TriggerScanInterval frames; the
        // distance filter runs every call.
        private void RefreshTriggerOverlayCore()
        {
            // While rendering is suppressed, both lists are left untouched and no scan runs.
            if (_engine != null && _engine.RenderSuppressed)
            {
                return;
            }

            if (!_plugin.ShowTriggers.Value)
            {
                // Turning the option off drops every marker. Setting the scene handle to
                // int.MinValue forces a full scan as soon as the option is turned on again.
                if (_triggerAll.Count > 0)
                {
                    _triggerAll.Clear();
                    _triggerVisible.Clear();
                    _triggerSceneHandle = int.MinValue;
                }

                return;
            }

            // The camera comes from the camera controller's member when it is a Camera, and from
            // Camera.main otherwise. FilterTriggers and DrawTriggerOverlay both use the stored
            // value.
            object camera = _bridge.GetMember(_bridge.CameraController, OverlayCameraNames);
            _overlayCamera = camera as Camera;
            if (_overlayCamera == null)
            {
                _overlayCamera = Camera.main;
            }

            int sceneHandle = SceneManager.GetActiveScene().handle;
            // A full scan runs on the first call, on a scene change, or once TriggerScanInterval
            // frames have passed. Between scans, markers in _triggerAll may point at destroyed
            // objects, which is why later steps check liveness.
            if (sceneHandle != _triggerSceneHandle || Time.frameCount - _triggerScanFrame >= TriggerScanInterval)
            {
                _triggerSceneHandle = sceneHandle;
                _triggerScanFrame = Time.frameCount;
                ScanTriggers();
            }

            FilterTriggers();
        }

        private void ScanTriggers()
        {
            _triggerAll.Clear();
            ResolveTriggerTypes();
            // _triggerSeen holds instance IDs of both colliders and game objects. A collider
            // shared by two matching components gives one marker, as does a colliderless object
            // with two matching components; each is labelled after the first type found.
            _triggerSeen.Clear();
            // MaxTriggerScan caps markers across all types together. Once it is reached, the
            // remaining types are not searched at all.
            for (int i = 0; i < _triggerTypes.Count && _triggerAll.Count < MaxTriggerScan; i++)
            {
                UnityEngine.Object[] found;
                try
                {
                    found = UnityEngine.Object.FindObjectsOfType(_triggerTypes[i]);
                }
                catch
                {
                    continue;
                }

                for (int j = 0; j < found.Length && _triggerAll.Count < MaxTriggerScan; j++)
                {
                    Component owner = found[j] as Component;
                    if (owner == null)
                    {
                        continue;
                    }

                    string label = owner.GetType().Name + "  " + owner.gameObject.name;
                    // The list overload refills the shared _triggerColliders list instead of
                    // allocating an array per owner. Colliders without isTrigger are ignored.
                    owner.GetComponents<Collider>(_triggerColliders);
                    bool hasTriggerCollider = false;
                    for (int k = 0; k < _triggerColliders.Count; k++)
                    {
                        Collider collider = _triggerColliders[k];
                        if (collider == null || !collider.isTrigger)
                        {
                            continue;
                        }

                        hasTriggerCollider = true;
                        if (_triggerSeen.Add(collider.GetInstanceID()))
                        {
                            _triggerAll.Add(new TriggerMarker { Owner = owner, Collider = collider, Label = label });
                        }
                    }

                    // An owner with no trigger collider becomes a point marker, keyed by its game
                    // object.
                    if (!hasTriggerCollider && _triggerSeen.Add(owner.gameObject.GetInstanceID()))
                    {
                        _triggerAll.Add(new TriggerMarker { Owner = owner, Label = label });
                    }
                }
            }
        }

        private void FilterTriggers()
        {
            _triggerVisible.Clear();
            Camera camera = _overlayCamera;
            if (camera == null)
            {
                return;
            }

            Vector3 cameraPosition = camera.transform.position;
            // The distance setting is clamped to 5..500 and compared squared, avoiding a square
            // root per marker. For example, 50 compares against 2500.
            float distance = Mathf.Clamp(_plugin.ShowTriggersDistance.Value, 5f, 500f);
            float maxSqrDistance = distance * distance;
            // The MaxTriggerMarkers cap keeps the earliest qualifying markers in scan order.
            for (int i = 0; i < _triggerAll.Count && _triggerVisible.Count < MaxTriggerMarkers; i++)
            {
                TriggerMarker marker = _triggerAll[i];
                // Destroyed or inactive owners are skipped here, but they stay in _triggerAll
                // until the next scan.
                if (!GameBridge.IsAlive(marker.Owner) || !marker.Owner.gameObject.activeInHierarchy)
                {
                    continue;
                }

                float sqrDistance;
                if (marker.Collider != null)
                {
                    if (!marker.Collider.enabled)
                    {
                        continue;
                    }

                    // This is the distance to the nearest point of the box. It is 0 with the
                    // camera inside, and large volumes count by their closest side rather than
                    // their centre.
                    sqrDistance = marker.Collider.bounds.SqrDistance(cameraPosition);
                }
                else
                {
                    sqrDistance = (marker.Owner.transform.position - cameraPosition).sqrMagnitude;
                }

                if (sqrDistance <= maxSqrDistance)
                {
                    _triggerVisible.Add(marker);
                }
            }
        }

        /// <summary>
        /// The material is built at most once. _lineMaterialTried makes a missing shader warn only
        /// once; after that, each call returns false, and the overlay uses screen rectangles
        /// instead of lines.
        /// </summary>
        private bool EnsureLineMaterial()
        {
            if (_lineMaterial != null)
            {
                return true;
            }

            if (_lineMaterialTried)
            {
                return false;
            }

            _lineMaterialTried = true;
            Shader shader = Shader.Find("Hidden/Internal-Colored");
            if (shader == null)
            {
                _plugin.LogWarning("Show triggers: shader Hidden/Internal-Colored not found; drawing screen rectangles instead.");
                return false;
            }

            _lineMaterial = new Material(shader);
            _lineMaterial.hideFlags = HideFlags.HideAndDontSave;
            // Alpha blending, no culling, no depth write and a depth test that always passes, so
            // boxes show through walls and from inside.
            _lineMaterial.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
            _lineMaterial.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
            _lineMaterial.SetInt("_Cull", (int)CullMode.Off);
            _lineMaterial.SetInt("_ZWrite", 0);
            _lineMaterial.SetInt("_ZTest", (int)CompareFunction.Always);
            return true;
        }

        private static Vector3 ToViewport(Camera camera, Vector3 world)
        {
            return camera.WorldToViewportPoint(world);
        }

        // Collider boxes are drawn as wireframes (or screen rectangles without the line
        // material), colliderless owners as crosses; each gets a label above it.
        private void DrawTriggerOverlay()
        {
            if (_engine != null && _engine.RenderSuppressed)
            {
                return;
            }

            if (!_plugin.ShowTriggers.Value || _triggerVisible.Count == 0)
            {
                return;
            }

            // Lines, quads and labels are issued only for the repaint event; all other GUI event
            // types return here.
            if (Event.current.type != EventType.Repaint)
            {
                return;
            }

            Camera camera = _overlayCamera;
            if (camera == null || !camera.isActiveAndEnabled)
            {
                return;
            }

            // GUI.skin is reachable inside GUI calls, so the label style is built on the first
            // draw and reused afterwards.
            if (_triggerLabelStyle == null)
            {
                _triggerLabelStyle = new GUIStyle(GUI.skin.label);
                _triggerLabelStyle.fontSize = 11;
                _triggerLabelStyle.alignment = TextAnchor.LowerCenter;
                _triggerLabelStyle.wordWrap = false;
                _triggerLabelStyle.richText = false;
                _triggerLabelStyle.clipping = TextClipping.Overflow;
            }

            float width = Screen.width;
            float height = Screen.height;
            Color boxColor = new Color(1f, 0.78f, 0.2f, 0.9f);
            Color pointColor = new Color(0.4f, 0.9f, 1f, 0.9f);
            bool useLines = EnsureLineMaterial();
            Color previousColor = GUI.color;
            // The fill opacity setting is clamped to 0.02..1. The fill keeps the box colour's RGB.
            Color solidColor = new Color(boxColor.r, boxColor.g, boxColor.b, Mathf.Clamp(_plugin.ShowTriggersOpacity.Value, 0.02f, 1f));
            if (useLines)
            {
                GL.PushMatrix();
                _lineMaterial.SetPass(0);
                // LoadPixelMatrix makes GL units screen pixels with the origin at the bottom left.
                // That is why viewport y is multiplied by height directly for GL, but flipped as 1
                // - y for GUI labels and rectangles.
                GL.LoadPixelMatrix();
                if (_plugin.ShowTriggersSolid.Value)
                {
                    // The fills use their own Begin/End batch, which is closed before the line
                    // batch opens, so the lines land on top of the fills.
                    DrawSolidTriggerBoxes(camera, width, height, solidColor);
                }

                GL.Begin(GL.LINES);
            }

            for (int i = 0; i < _triggerVisible.Count; i++)
            {
                TriggerMarker marker = _triggerVisible[i];
                if (!GameBridge.IsAlive(marker.Owner))
                {
                    continue;
                }

                if (marker.Collider != null && GameBridge.IsAlive(marker.Collider))
                {
                    Bounds bounds = marker.Collider.bounds;
                    Vector3 min = bounds.min;
                    Vector3 max = bounds.max;
                    // Corner index bits pick min or max per axis: bit 0 for x, bit 1 for y, bit 2
                    // for z. Corner 5 (binary 101) is (max.x, min.y, max.z). BoxEdges and BoxFaces
                    // index this same order.
                    for (int corner = 0; corner < 8; corner++)
                    {
                        Vector3 world = new Vector3(
                            (corner & 1) != 0 ? max.x : min.x,
                            (corner & 2) != 0 ? max.y : min.y,
                            (corner & 4) != 0 ? max.z : min.z);
                        _triggerCorners[corner] = ToViewport(camera, world);
                    }

                    if (useLines)
                    {
                        GL.Color(boxColor);
                        for (int edge = 0; edge < BoxEdges.Length; edge += 2)
                        {
                            Vector3 from = _triggerCorners[BoxEdges[edge]];
                            Vector3 to = _triggerCorners[BoxEdges[edge + 1]];
                            // Viewport z is depth in front of the camera. An edge with an end at
                            // or behind the camera is dropped, which can leave a partly drawn box.
                            if (from.z <= 0f || to.z <= 0f)
                            {
                                continue;
                            }

                            GL.Vertex3(from.x * width, from.y * height, 0f);
                            GL.Vertex3(to.x * width, to.y * height, 0f);
                        }
                    }
                    else
                    {
                        // DrawScreenRect reads the corners just filled in for this marker, and
                        // skips the whole box if any corner is behind the camera.
                        DrawScreenRect(boxColor, width, height);
                    }
                }
                else if (useLines)
                {
                    Vector3 viewport = ToViewport(camera, marker.Owner.transform.position);
                    if (viewport.z > 0f)
                    {
                        float x = viewport.x * width;
                        float y = viewport.y * height;
                        GL.Color(pointColor);
                        GL.Vertex3(x - 6f, y, 0f);
                        GL.Vertex3(x + 6f, y, 0f);
                        GL.Vertex3(x, y - 6f, 0f);
                        GL.Vertex3(x, y + 6f, 0f);
                    }
                }
            }

            if (useLines)
            {
                GL.End();
                GL.PopMatrix();
            }

            for (int i = 0; i < _triggerVisible.Count; i++)
            {
                TriggerMarker marker = _triggerVisible[i];
                if (!GameBridge.IsAlive(marker.Owner))
                {
                    continue;
                }

                bool hasCollider = marker.Collider != null && GameBridge.IsAlive(marker.Collider);
                Vector3 anchor;
                if (hasCollider)
                {
                    Bounds bounds = marker.Collider.bounds;
                    // The label sits over the top centre of the box, or at the owner's position
                    // for point markers.
                    anchor = new Vector3(bounds.center.x, bounds.max.y, bounds.center.z);
                }
                else
                {
                    anchor = marker.Owner.transform.position;
                }

                Vector3 viewport = ToViewport(camera, anchor);
                if (viewport.z <= 0f)
                {
                    continue;
                }

                float screenX = viewport.x * width;
                float screenY = (1f - viewport.y) * height;
                _triggerLabelStyle.normal.textColor = hasCollider ? boxColor : pointColor;
                // The 400-pixel rect is centred on the anchor's x, with its bottom edge 2 pixels
                // above the anchor. LowerCenter keeps the text on that edge, and Overflow lets
                // long names spill past the rect.
                GUI.Label(new Rect(screenX - 200f, screenY - 18f, 400f, 16f), marker.Label, _triggerLabelStyle);
            }

            // DrawScreenRect changes GUI.color, so the earlier colour is restored once at the end.
            GUI.color = previousColor;
        }

        private void DrawSolidTriggerBoxes(Camera camera, float width, float height, Color color)
        {
            // The caller must already have pushed the pixel matrix and set the line material's
            // pass. A box with any corner behind the camera is skipped whole, and so is a disabled
            // collider.
            GL.Begin(GL.QUADS);
            GL.Color(color);
            for (int i = 0; i < _triggerVisible.Count; i++)
            {
                TriggerMarker marker = _triggerVisible[i];
                if (marker.Collider == null || !GameBridge.IsAlive(marker.Collider) || !marker.Collider.enabled)
                {
                    continue;
                }

                Bounds bounds = marker.Collider.bounds;
                Vector3 min = bounds.min;
                Vector3 max = bounds.max;
                bool behind = false;
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 world = new Vector3(
                        (corner & 1) != 0 ? max.x : min.x,
                        (corner & 2) != 0 ? max.y : min.y,
                        (corner & 4) != 0 ? max.z : min.z);
                    _triggerCorners[corner] = ToViewport(camera, world);
                    if (_triggerCorners[corner].z <= 0f)
                    {
                        behind = true;
                    }
                }

                if (behind)
                {
                    continue;
                }

                // BoxFaces is read four corner indices at a time, each group giving one quad.
                for (int face = 0; face < BoxFaces.Length; face += 4)
                {
                    for (int k = 0; k < 4; k++)
                    {
                        Vector3 point = _triggerCorners[BoxFaces[face + k]];
                        GL.Vertex3(point.x * width, point.y * height, 0f);
                    }
                }
            }

            GL.End();
        }

        private void DrawScreenRect(Color color, float width, float height)
        {
            // The caller must have filled _triggerCorners for the current box. The projected
            // corners give a bounding rectangle, which is drawn as four 1-pixel strips in GUI
            // coordinates.
            float minX = float.MaxValue;
            float minY = float.MaxValue;
            float maxX = float.MinValue;
            float maxY = float.MinValue;
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = _triggerCorners[i];
                if (corner.z <= 0f)
                {
                    return;
                }

                float x = corner.x * width;
                float y = (1f - corner.y) * height;
                minX = Mathf.Min(minX, x);
                maxX = Mathf.Max(maxX, x);
                minY = Mathf.Min(minY, y);
                maxY = Mathf.Max(maxY, y);
            }

            GUI.color = color;
            Texture2D white = Texture2D.whiteTexture;
            GUI.DrawTexture(new Rect(minX, minY, maxX - minX, 1f), white);
            GUI.DrawTexture(new Rect(minX, maxY, maxX - minX, 1f), white);
            GUI.DrawTexture(new Rect(minX, minY, 1f, maxY - minY), white);
            GUI.DrawTexture(new Rect(maxX, minY, 1f, maxY - minY), white);
        }

        // The current weapon and arm renderers are switched off with forceRenderingOff; each
        // renderer's previous value is remembered and put back by RestoreViewmodels.
        private void ApplyViewmodelVisibility()
        {
            if (!_plugin.HideViewmodels.Value)
            {
                // Turning the option off puts every remembered renderer back and forgets them all.
                RestoreViewmodels();
                return;
            }

            Transform weapon = CurrentWeaponRoot();
            Transform arm = CurrentArmRoot();
            // Collection runs at most once per frame, however often this method is called.
            if (Time.frameCount != _viewmodelScanFrame)
            {
                _viewmodelScanFrame = Time.frameCount;
                CollectViewmodels(weapon, arm);
            }

            // Every renderer recorded since the last restore is forced off again on each call.
            // That includes renderers of weapons or arms that are no longer current, until
            // RestoreViewmodels runs.
            foreach (KeyValuePair<Renderer, bool> entry in _viewmodelWasForcedOff)
            {
                Renderer renderer = entry.Key;
                if (renderer != null)
                {
                    renderer.forceRenderingOff = true;
                }
            }
        }

        private void CollectViewmodels(Transform weapon, Transform arm)
        {
            // _viewmodelSeen only removes duplicates within one pass and is cleared each pass.
            // _viewmodelWasForcedOff keeps growing until it is restored.
            _viewmodelSeen.Clear();
            AddViewmodelRenderers(weapon);
            AddViewmodelRenderers(arm);
        }

        private void AddViewmodelRenderers(Transform root)
        {
            if (root == null)
            {
                return;
            }

            Renderer[] renderers;
            try
            {
                // Inactive children are included, so parts switched on later are already recorded.
                renderers = root.GetComponentsInChildren<Renderer>(true);
            }
            catch
            {
                return;
            }

            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                // Only the first sighting stores forceRenderingOff. The stored value is therefore
                // the state before hiding, not the true value this code sets.
                if (renderer != null && _viewmodelSeen.Add(renderer.GetInstanceID()) && !_viewmodelWasForcedOff.ContainsKey(renderer))
                {
                    _viewmodelWasForcedOff.Add(renderer, renderer.forceRenderingOff);
                }
            }
        }

        private Transform CurrentWeaponRoot()
        {
            object gunControl = _bridge.GunControl;
            if (gunControl == null)
            {
                return null;
            }

            // The current weapon member may hold either a Component or a GameObject; TransformOf
            // accepts both.
            return TransformOf(_bridge.GetMember(gunControl, new[] { "currentWeapon", "weapon" }));
        }

        private Transform CurrentArmRoot()
        {
            object fistControl = _bridge.FistControl;
            if (fistControl == null)
            {
                return null;
            }

            return TransformOf(_bridge.GetMember(fistControl, new[] { "currentArmObject", "currentArm" }));
        }

        private static Transform TransformOf(object value)
        {
            // A destroyed Component compares equal to null, so it falls through to the GameObject
            // check and ends as null.
            Component component = value as Component;
            if (component != null)
            {
                return component.transform;
            }

            GameObject gameObject = value as GameObject;
            if (gameObject == null)
            {
                return null;
            }

            return gameObject.transform;
        }

        private void RestoreViewmodels()
        {
            foreach (KeyValuePair<Renderer, bool> entry in _viewmodelWasForcedOff)
            {
                Renderer renderer = entry.Key;
                if (renderer != null)
                {
                    renderer.forceRenderingOff = entry.Value;
                }
            }

            _viewmodelWasForcedOff.Clear();
            _viewmodelSeen.Clear();
            // No frame count is ever -1000, so the next ApplyViewmodelVisibility call collects
            // renderers again.
            _viewmodelScanFrame = -1000;
        }

        private void ResetViewmodels()
        {
            RestoreViewmodels();
        }
    }
}
