// Stand-in for Unity's IMGUI controls (UnityEngine.GUI, GUIUtility): real hot/keyboard-control handling of the
// current Event, groups/scroll views/windows as clip offsets, and a record of what the Repaint pass draws.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public struct DrawRecord { public string kind; public Rect rect; public string text; public Color color; public string texture; }
        struct Clip { public Vector2 offset; public Rect visible; }
        struct ScrollCtx { public int id; public Rect position; public Vector2 scroll, max; }
        sealed class WindowCtx { public Rect rect; }

        internal static readonly List<DrawRecord> record = new List<DrawRecord>();
        static readonly List<Clip> s_Clips = new List<Clip>();
        static readonly Stack<ScrollCtx> s_Scrolls = new Stack<ScrollCtx>();
        static readonly Dictionary<int, Vector2> s_ScrollPending = new Dictionary<int, Vector2>();
        internal static readonly Dictionary<string, int> names = new Dictionary<string, int>();
        static GUISkin s_Skin, s_Default;
        static WindowCtx s_Window;
        static string s_NextName;
        static int s_Id, s_EditId, s_Caret;
        static float s_Grab;

        public static GUISkin skin
        {
            get { if ((object)s_Skin == null || !s_Skin) s_Skin = DefaultSkin; return s_Skin; }
            set => s_Skin = value;
        }

        static GUISkin DefaultSkin { get { if ((object)s_Default == null || !s_Default) s_Default = GUISkin.CreateDefault(); return s_Default; } }
        public static Color color { get; set; } = Color.white;
        /// <summary>
        /// Nothing recorded here is tinted by this value: Record multiplies only by color and by
        /// the style's text colour times contentColor, while Unity tints control backgrounds with
        /// it.
        /// </summary>
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        /// <summary>
        /// This stub stores the value but never reads it, whereas Unity uses it to order the GUI of
        /// different behaviours, with a lower depth drawn on top.
        /// </summary>
        public static int depth { get; set; }
        /// <summary>
        /// No control here ever sets this, so it keeps whatever was last assigned, whereas Unity
        /// fills it on each event with the tooltip of the control under the mouse.
        /// </summary>
        public static string tooltip { get; set; } = "";
        // Applied to what is drawn; mouse positions are mapped back through its inverse.
        public static Matrix4x4 matrix { get => s_Matrix; set { s_Matrix = value; s_Inverse = value.inverse; } }
        static Matrix4x4 s_Matrix = Matrix4x4.identity, s_Inverse = Matrix4x4.identity;
        internal static Vector2 Unproject(Vector2 screen) => s_Inverse.MultiplyPoint3x4(screen);

        internal static Vector2 ClipOffset => s_Clips.Count > 0 ? s_Clips[s_Clips.Count - 1].offset : Vector2.zero;
        static Rect Visible => s_Clips.Count > 0 ? s_Clips[s_Clips.Count - 1].visible : new Rect(0f, 0f, Screen.width, Screen.height);
        static bool Repainting => Event.current != null && Event.current.type == EventType.Repaint;

        static Rect Intersect(Rect a, Rect b) =>
            Rect.MinMaxRect(Mathf.Max(a.xMin, b.xMin), Mathf.Max(a.yMin, b.yMin), Mathf.Max(Mathf.Max(a.xMin, b.xMin), Mathf.Min(a.xMax, b.xMax)), Mathf.Max(Mathf.Max(a.yMin, b.yMin), Mathf.Min(a.yMax, b.yMax)));

        static void PushClip(Rect local, Vector2 scroll)
        {
            Vector2 abs = ClipOffset + local.position;
            s_Clips.Add(new Clip { offset = abs - scroll, visible = Intersect(Visible, new Rect(abs, local.size)) });
        }

        static void PopClip() { if (s_Clips.Count > 0) s_Clips.RemoveAt(s_Clips.Count - 1); }

        // The mouse is inside the control and inside the visible part of the current clip.
        internal static bool HitTest(Rect rect, Event e) => rect.Contains(e.mousePosition) && Visible.Contains(Unproject(e.screenMouse));

        internal static int NextId()
        {
            int id = ++s_Id;
            if (s_NextName != null)
            {
                foreach (var kv in new List<KeyValuePair<string, int>>(names)) if (kv.Value == id) names.Remove(kv.Key);
                names[s_NextName] = id;
                s_NextName = null;
            }
            return id;
        }

        // Drawn on Repaint only: the visible part of the rect, in screen (GUI) coordinates.
        internal static void Record(string kind, Rect local, string text, Color tint, Texture texture = null)
        {
            if (!Repainting) return;
            Rect r = Intersect(Visible, new Rect(local.position + ClipOffset, local.size));
            if (r.width <= 0f && local.width > 0f || r.height <= 0f && local.height > 0f) return;
            Vector2 a = s_Matrix.MultiplyPoint3x4(r.min), b = s_Matrix.MultiplyPoint3x4(r.max);
            r = Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
            record.Add(new DrawRecord { kind = kind, rect = r, text = text ?? "", color = tint * color, texture = texture != null ? texture.name : null });
        }

        static void RecordText(string kind, Rect r, GUIContent content, GUIStyle style, bool on = false) =>
            Record(kind, r, style.Plain(content?.text), (on ? style.onNormal : style.normal).textColor * contentColor, content?.image);

        internal static void BeginPass(int idBase)
        {
            s_Id = idBase;
            s_Skin = null;
            matrix = Matrix4x4.identity;
            color = backgroundColor = contentColor = Color.white;
            enabled = true;
            changed = false;
            s_Clips.Clear();
            s_Scrolls.Clear();
            s_Window = null;
            s_NextName = null;
        }

        internal static void Reset()
        {
            record.Clear();
            names.Clear();
            s_ScrollPending.Clear();
            s_Skin = s_Default = null;
            s_EditId = s_Caret = 0;
            BeginPass(0);
        }

        // ---- plain drawing ----
        public static void Label(Rect position, string text) => Label(position, GUIContent.Temp(text), skin.label);
        public static void Label(Rect position, string text, GUIStyle style) => Label(position, GUIContent.Temp(text), style);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => RecordText("label", position, content, style);
        public static void Box(Rect position, string text) => Box(position, GUIContent.Temp(text), skin.box);
        public static void Box(Rect position, string text, GUIStyle style) => Box(position, GUIContent.Temp(text), style);
        public static void Box(Rect position, GUIContent content, GUIStyle style) => RecordText("box", position, content, style);
        public static void DrawTexture(Rect position, Texture image) => Record("texture", position, null, Color.white, image);
        /// <summary>
        /// This stub ignores texCoords and alphaBlend and records the whole texture over position,
        /// whereas Unity draws only the texCoords part of the image.
        /// </summary>
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) => Record("texture", position, null, Color.white, image);

        // ---- buttons ----
        public static bool Button(Rect position, string text) => Button(position, new GUIContent(text), skin.button);

        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            bool clicked = DoClick(GUIUtility.GetControlID(FocusType.Passive, position), position);
            RecordText("button", position, content, style);
            return clicked;
        }

        public static bool Toggle(Rect position, bool value, GUIContent content, GUIStyle style)
        {
            if (DoClick(GUIUtility.GetControlID(FocusType.Passive, position), position)) value = !value;
            if (Repainting) RecordText("toggle", position, new GUIContent((value ? "[x] " : "[ ] ") + content.text), style, value);
            return value;
        }

        // Press on the control, release inside it: true (Unity's button rule).
        static bool DoClick(int id, Rect position)
        {
            Event e = Event.current;
            switch (e.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    if (enabled && HitTest(position, e)) { GUIUtility.hotControl = id; e.Use(); }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id) e.Use();
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl != id) break;
                    GUIUtility.hotControl = 0;
                    e.Use();
                    if (HitTest(position, e)) { changed = true; return true; }
                    break;
            }
            return false;
        }

        // ---- text ----
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style) => DoText(position, text, maxLength, style, false);
        public static string TextArea(Rect position, string text, int maxLength, GUIStyle style) => DoText(position, text, maxLength, style, true);

        // A click focuses the field (caret at the end); while focused, KeyDown characters insert at the caret,
        // Backspace/Delete/arrows/Home/End edit and move, Return inserts a line in a TextArea, Ctrl+V pastes.
        static string DoText(Rect position, string text, int maxLength, GUIStyle style, bool multiline)
        {
            int id = GUIUtility.GetControlID(FocusType.Keyboard, position);
            text = text ?? "";
            Event e = Event.current;
            switch (e.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    if (!enabled || !HitTest(position, e)) break;
                    GUIUtility.keyboardControl = GUIUtility.hotControl = s_EditId = id;
                    s_Caret = text.Length;
                    e.Use();
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id) e.Use();
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; e.Use(); }
                    break;
                case EventType.KeyDown:
                    if (!enabled || GUIUtility.keyboardControl != id) break;
                    if (s_EditId != id) { s_EditId = id; s_Caret = text.Length; }
                    s_Caret = Mathf.Clamp(s_Caret, 0, text.Length);
                    string before = text;
                    bool used = true, ctrl = e.control || e.command;
                    char c = e.character;
                    switch (e.keyCode)
                    {
                        case KeyCode.Backspace: if (s_Caret > 0) text = text.Remove(--s_Caret, 1); break;
                        case KeyCode.Delete: if (s_Caret < text.Length) text = text.Remove(s_Caret, 1); break;
                        case KeyCode.LeftArrow: s_Caret = Mathf.Max(0, s_Caret - 1); break;
                        case KeyCode.RightArrow: s_Caret = Mathf.Min(text.Length, s_Caret + 1); break;
                        case KeyCode.Home: s_Caret = multiline ? text.LastIndexOf('\n', Mathf.Max(0, s_Caret - 1)) + 1 : 0; break;
                        case KeyCode.End: int nl = text.IndexOf('\n', s_Caret); s_Caret = multiline && nl >= 0 ? nl : text.Length; break;
                        case KeyCode.V when ctrl && !e.alt:
                            string paste = GUIUtility.systemCopyBuffer ?? "";
                            if (!multiline) paste = paste.Replace("\r", "").Replace("\n", "");
                            text = text.Insert(s_Caret, paste);
                            s_Caret += paste.Length;
                            break;
                        default:
                            if (c == '\n' && multiline || c >= ' ' && c != '\u007f' && (!ctrl || e.alt)) text = text.Insert(s_Caret++, c.ToString());
                            else used = false;
                            break;
                    }
                    if (maxLength >= 0 && text.Length > maxLength) text = text.Substring(0, maxLength);
                    if (used) e.Use();
                    if (text != before) changed = true;
                    break;
            }
            Record(multiline ? "textarea" : "textfield", position, text, style.normal.textColor * contentColor);
            return text;
        }

        // ---- sliders and scrollbars ----
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive, position);
            float tw = thumb.fixedWidth > 0f ? thumb.fixedWidth : 10f;
            Event e = Event.current;
            EventType t = e.GetTypeForControl(id);
            if (t == EventType.MouseDown && enabled && HitTest(position, e)) GUIUtility.hotControl = id;
            if ((t == EventType.MouseDown || t == EventType.MouseDrag) && GUIUtility.hotControl == id)
            {
                float k = Mathf.Clamp01((e.mousePosition.x - position.x - tw * 0.5f) / Mathf.Max(1f, position.width - tw));
                float v = leftValue + (rightValue - leftValue) * k;
                if (v != value) { value = v; changed = true; }
                e.Use();
            }
            else if (t == EventType.MouseUp && GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; e.Use(); }
            Record("slider", position, value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture), Color.white);
            return value;
        }

        public static float VerticalScrollbar(Rect position, float value, float size, float topValue, float bottomValue) =>
            DoScrollbar(GUIUtility.GetControlID(FocusType.Passive, position), position, value, size, topValue, bottomValue, true);
        public static float HorizontalScrollbar(Rect position, float value, float size, float leftValue, float rightValue) =>
            DoScrollbar(GUIUtility.GetControlID(FocusType.Passive, position), position, value, size, leftValue, rightValue, false);

        // The thumb is size/range of the track; dragging it (or pressing the track, which centres it) moves the value.
        static float DoScrollbar(int id, Rect position, float value, float size, float low, float high, bool vertical)
        {
            float range = high - low, track = vertical ? position.height : position.width, start = vertical ? position.y : position.x;
            float thumb = range > 0f ? Mathf.Clamp(track * size / range, 10f, track) : track;
            float span = Mathf.Max(0f, range - size);
            float thumbPos = start + (span > 0f ? (value - low) / span : 0f) * (track - thumb);
            Event e = Event.current;
            EventType t = e.GetTypeForControl(id);
            float mouse = vertical ? e.mousePosition.y : e.mousePosition.x;
            if (t == EventType.MouseDown && enabled && HitTest(position, e))
            {
                GUIUtility.hotControl = id;
                s_Grab = mouse >= thumbPos && mouse < thumbPos + thumb ? mouse - thumbPos : thumb * 0.5f;
            }
            if ((t == EventType.MouseDown || t == EventType.MouseDrag) && GUIUtility.hotControl == id)
            {
                float v = low + Mathf.Clamp01((mouse - s_Grab - start) / Mathf.Max(1f, track - thumb)) * span;
                if (v != value) { value = v; changed = true; }
                e.Use();
            }
            else if (t == EventType.MouseUp && GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; e.Use(); }
            Record("scrollbar", position, value.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture), Color.white);
            return value;
        }

        // ---- groups, scroll views ----
        public static void BeginGroup(Rect position) => PushClip(position, Vector2.zero);
        public static void EndGroup() => PopClip();

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) =>
            BeginScrollView(position, scrollPosition, viewRect, false, false, skin.horizontalScrollbar, skin.verticalScrollbar);

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical,
            GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar)
        {
            int id = NextId(), vid = NextId(), hid = NextId();
            if (s_ScrollPending.TryGetValue(id, out Vector2 pending)) { scrollPosition = pending; s_ScrollPending.Remove(id); }
            float vw = (alwaysShowVertical || viewRect.height > position.height) && verticalScrollbar != GUIStyle.none ? Bar(verticalScrollbar.fixedWidth) : 0f;
            float hh = (alwaysShowHorizontal || viewRect.width > position.width - vw) && horizontalScrollbar != GUIStyle.none ? Bar(horizontalScrollbar.fixedHeight) : 0f;
            Rect client = new Rect(position.x, position.y, Mathf.Max(0f, position.width - vw), Mathf.Max(0f, position.height - hh));
            Vector2 max = new Vector2(Mathf.Max(0f, viewRect.width - client.width), Mathf.Max(0f, viewRect.height - client.height));
            if (vw > 0f) scrollPosition.y = DoScrollbar(vid, new Rect(client.xMax, position.y, vw, client.height), scrollPosition.y, client.height, 0f, Mathf.Max(viewRect.height, client.height), true);
            if (hh > 0f) scrollPosition.x = DoScrollbar(hid, new Rect(position.x, client.yMax, client.width, hh), scrollPosition.x, client.width, 0f, Mathf.Max(viewRect.width, client.width), false);
            if (Event.current.type != EventType.Layout) scrollPosition = new Vector2(Mathf.Clamp(scrollPosition.x, 0f, max.x), Mathf.Clamp(scrollPosition.y, 0f, max.y));
            s_Scrolls.Push(new ScrollCtx { id = id, position = position, scroll = scrollPosition, max = max });
            PushClip(client, scrollPosition);
            return scrollPosition;
        }

        static float Bar(float fixedSize) => fixedSize > 0f ? fixedSize : 15f;

        public static void EndScrollView() => EndScrollView(true);

        // An unused wheel event over the view scrolls it 20 px a line; the new offset is returned by the next BeginScrollView.
        public static void EndScrollView(bool handleScrollWheel)
        {
            if (s_Scrolls.Count == 0) return;
            ScrollCtx s = s_Scrolls.Pop();
            PopClip();
            Event e = Event.current;
            if (!handleScrollWheel || e.type != EventType.ScrollWheel || !HitTest(s.position, e)) return;
            Vector2 n = s.scroll + e.delta * 20f;
            n = new Vector2(Mathf.Clamp(n.x, 0f, s.max.x), Mathf.Clamp(n.y, 0f, s.max.y));
            if (n == s.scroll) return;
            s_ScrollPending[s.id] = n;
            e.Use();
        }

        // ---- windows: the function runs at once, in window coordinates ----
        internal static Rect DoWindow(int id, Rect rect, WindowFunction func, GUIContent title, GUIStyle style)
        {
            RecordText("window", rect, title, style);
            WindowCtx outer = s_Window, ctx = s_Window = new WindowCtx { rect = rect };
            PushClip(rect, Vector2.zero);
            try { func(id); }
            finally { PopClip(); s_Window = outer; }
            Event e = Event.current;
            if (e.type == EventType.MouseDown && HitTest(rect, e)) e.Use();
            return ctx.rect;
        }

        public static void DragWindow(Rect position)
        {
            WindowCtx w = s_Window;
            if (w == null) return;
            int id = NextId();
            Event e = Event.current;
            switch (e.GetTypeForControl(id))
            {
                case EventType.MouseDown: if (HitTest(position, e)) { GUIUtility.hotControl = id; e.Use(); } break;
                case EventType.MouseDrag: if (GUIUtility.hotControl == id) { w.rect.position += e.delta; e.Use(); } break;
                case EventType.MouseUp: if (GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; e.Use(); } break;
            }
        }

        // ---- focus by name ----
        public static void SetNextControlName(string name) => s_NextName = name;

        public static string GetNameOfFocusedControl()
        {
            if (GUIUtility.keyboardControl != 0)
                foreach (var kv in names) if (kv.Value == GUIUtility.keyboardControl) return kv.Key;
            return "";
        }

        public static void FocusControl(string name) =>
            GUIUtility.keyboardControl = name != null && names.TryGetValue(name, out int id) ? id : 0;
    }

    public static class GUIUtility
    {
        static readonly Dictionary<Type, MethodInfo> s_OnGUI = new Dictionary<Type, MethodInfo>();
        static readonly Dictionary<MonoBehaviour, int> s_Slots = new Dictionary<MonoBehaviour, int>();

        public static int hotControl { get; set; }
        public static int keyboardControl { get; set; }
        /// <summary>
        /// In this stub this is a plain string that starts empty, whereas Unity reads and writes
        /// the system clipboard through it.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";
        /// <summary>
        /// This stub ignores both arguments and returns the next number of the pass, whereas Unity
        /// uses the focus type to decide which controls can take keyboard focus.
        /// </summary>
        public static int GetControlID(FocusType focus, Rect position) => GUI.NextId();

        public static void ScaleAroundPivot(Vector2 scale, Vector2 pivotPoint)
        {
            Vector3 pivot = pivotPoint + GUI.ClipOffset;
            GUI.matrix = Matrix4x4.TRS(pivot, Quaternion.identity, new Vector3(scale.x, scale.y, 1f)) * Matrix4x4.TRS(-pivot, Quaternion.identity, Vector3.one) * GUI.matrix;
        }

        // Stand-in-only (called by EngineLoop each frame): for every input event of the frame and then for Repaint,
        // each behaviour's OnGUI runs a Layout pass and then the event pass.
        public static void RunOnGUIPasses(List<MonoBehaviour> behaviours)
        {
            var events = new List<Event>(Event.pending);
            Event.pending.Clear();
            foreach (Event e in events) Pass(behaviours, e);
            GUI.record.Clear();
            Pass(behaviours, new Event(EventType.Repaint, EngineInput.GuiMouse));
            EngineScreen.glSummary = GL.Summary();
            Event.current = null;
        }

        static void Pass(List<MonoBehaviour> behaviours, Event e)
        {
            for (int i = 0; i < behaviours.Count; i++)
            {
                MonoBehaviour b = behaviours[i];
                if (b == null) continue;
                Type t = b.GetType();
                if (!s_OnGUI.TryGetValue(t, out MethodInfo m)) s_OnGUI[t] = m = FindOnGUI(t);
                if (m == null) continue;
                if (!s_Slots.TryGetValue(b, out int slot)) s_Slots[b] = slot = s_Slots.Count + 1;
                Invoke(b, m, new Event(e) { type = EventType.Layout }, slot);
                Invoke(b, m, e, slot);
            }
            if (e.rawType == EventType.MouseUp) hotControl = 0;
        }

        static MethodInfo FindOnGUI(Type t)
        {
            for (; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod("OnGUI", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) return m;
            }
            return null;
        }

        static void Invoke(MonoBehaviour b, MethodInfo m, Event e, int slot)
        {
            Event.current = e;
            GUI.BeginPass(slot * 1000000);
            GUILayoutUtility.BeginPass(e.type == EventType.Layout);
            try { m.Invoke(b, null); }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
            finally { GUILayoutUtility.EndPass(); GUI.BeginPass(0); }
        }

        internal static void Reset()
        {
            hotControl = keyboardControl = 0;
            systemCopyBuffer = "";
            s_Slots.Clear();
            GUI.Reset();
            GUILayoutUtility.BeginPass(true);
            EngineScreen.glSummary = "";
        }
    }
}
