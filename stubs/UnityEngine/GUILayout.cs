// Stand-in for Unity's automatic IMGUI layout (UnityEngine.GUILayout, GUILayoutUtility, GUILayoutOption): the Layout
// pass records entries and groups, sizes them (width first, then height with word wrap) and the next pass of the same
// calls gets the same rects back in order.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GUILayoutOption
    {
        // Even values act on the width, odd ones on the height.
        internal enum Type { fixedWidth, fixedHeight, minWidth, minHeight, maxWidth, maxHeight, stretchWidth, stretchHeight }
        internal readonly Type type;
        internal readonly float value;
        internal GUILayoutOption(Type type, float value) { this.type = type; this.value = value; }
    }

    internal class LayoutEntry
    {
        static readonly RectOffset Zero = new RectOffset();
        public readonly float[] min = new float[2], max = new float[2], cap = { float.MaxValue, float.MaxValue };
        public readonly int[] stretch = new int[2];
        public Rect rect;
        public GUIStyle style = GUIStyle.none;
        public GUIContent content;
        public GUILayoutOption[] options;
        public bool noMargin;

        RectOffset Margin => noMargin ? Zero : style.margin;
        public float Lo(int a) => a == 0 ? Margin.left : Margin.top;
        public float Hi(int a) => a == 0 ? Margin.right : Margin.bottom;

        public bool HasFixed(int a)
        {
            if (options != null) foreach (GUILayoutOption o in options) if ((int)o.type == a) return true;
            return false;
        }

        // Style fixed sizes, then the layout options, override the measured size on axis a (0 = x, 1 = y).
        public void Apply(int a)
        {
            float fix = a == 0 ? style.fixedWidth : style.fixedHeight;
            if (fix > 0f) { min[a] = max[a] = fix; stretch[a] = 0; }
            if (options == null) return;
            foreach (GUILayoutOption o in options)
            {
                if (((int)o.type & 1) != a) continue;
                float v = o.value;
                switch ((int)o.type >> 1)
                {
                    case 0: min[a] = max[a] = cap[a] = v; stretch[a] = 0; break;
                    case 1: min[a] = v; max[a] = Mathf.Max(max[a], v); break;
                    case 2: max[a] = cap[a] = v; min[a] = Mathf.Min(min[a], v); break;
                    case 3: stretch[a] = v != 0f ? 1 : 0; break;
                }
            }
        }

        public virtual void Calc(int a)
        {
            if (a == 1 && content != null && style.wordWrap) { min[1] = max[1] = style.CalcHeight(content, rect.width); Apply(1); }
        }

        public virtual void Set(int a, float pos, float len)
        {
            if (a == 0) { rect.x = pos; rect.width = len; } else { rect.y = pos; rect.height = len; }
        }
    }

    internal class LayoutGroup : LayoutEntry
    {
        public bool vertical;
        public readonly List<LayoutEntry> items = new List<LayoutEntry>();
        public int cursor;

        public override void Calc(int a)
        {
            bool along = (a == 1) == vertical;
            float mn = 0f, mx = 0f, prev = 0f;
            int st = 0;
            for (int i = 0; i < items.Count; i++)
            {
                LayoutEntry c = items[i];
                c.Calc(a);
                if (c.stretch[a] > 0) st = 1;
                if (along)
                {
                    float gap = i == 0 ? c.Lo(a) : Mathf.Max(prev, c.Lo(a));
                    mn += gap + c.min[a];
                    mx += gap + c.max[a];
                    prev = c.Hi(a);
                }
                else
                {
                    mn = Mathf.Max(mn, c.Lo(a) + c.min[a] + c.Hi(a));
                    mx = Mathf.Max(mx, c.Lo(a) + c.max[a] + c.Hi(a));
                }
            }
            float pad = a == 0 ? style.padding.horizontal : style.padding.vertical;
            min[a] = mn + prev + pad;
            max[a] = mx + prev + pad;
            stretch[a] = st;
            Apply(a);
        }

        // Along the group: minimum sizes, then towards the maximum sizes, then extra space to the stretching
        // entries by weight (FlexibleSpace weighs 10000). Across: stretching entries fill, others keep their size.
        public override void Set(int a, float pos, float len)
        {
            base.Set(a, pos, len);
            float lo = a == 0 ? style.padding.left : style.padding.top;
            pos += lo;
            len -= lo + (a == 0 ? style.padding.right : style.padding.bottom);
            if ((a == 1) != vertical)
            {
                foreach (LayoutEntry c in items)
                {
                    float avail = len - c.Lo(a) - c.Hi(a);
                    float s = c.stretch[a] > 0 ? Mathf.Min(avail, c.cap[a]) : Mathf.Clamp(avail, c.min[a], c.max[a]);
                    c.Set(a, pos + c.Lo(a), Mathf.Max(s, c.min[a]));
                }
                return;
            }
            float gaps = 0f, sumMin = 0f, sumMax = 0f, prev = 0f;
            int weights = 0;
            for (int i = 0; i < items.Count; i++)
            {
                LayoutEntry c = items[i];
                gaps += i == 0 ? c.Lo(a) : Mathf.Max(prev, c.Lo(a));
                prev = c.Hi(a);
                sumMin += c.min[a];
                sumMax += c.max[a];
                weights += c.stretch[a];
            }
            float space = len - gaps - prev;
            float k = space <= sumMin ? 0f : space >= sumMax ? 1f : (space - sumMin) / (sumMax - sumMin);
            float extra = Mathf.Max(0f, space - sumMax), cur = pos;
            prev = 0f;
            for (int i = 0; i < items.Count; i++)
            {
                LayoutEntry c = items[i];
                cur += i == 0 ? c.Lo(a) : Mathf.Max(prev, c.Lo(a));
                float s = c.min[a] + (c.max[a] - c.min[a]) * k;
                if (c.stretch[a] > 0 && weights > 0) s = Mathf.Min(s + extra * c.stretch[a] / weights, Mathf.Max(c.cap[a], c.min[a]));
                c.Set(a, cur, s);
                cur += s;
                prev = c.Hi(a);
            }
        }
    }

    // A scroll view: its content is laid out on its own, in content coordinates, at least as large as the view.
    internal sealed class LayoutScroll : LayoutEntry
    {
        public readonly LayoutGroup content = new LayoutGroup { vertical = true };
        public GUIStyle hBar, vBar;

        float Bar(int a)
        {
            GUIStyle s = a == 0 ? vBar : hBar;
            if (s == GUIStyle.none || a == 1 && content.rect.width <= rect.width - Bar(0)) return 0f;
            float f = a == 0 ? s.fixedWidth : s.fixedHeight;
            return f > 0f ? f : 15f;
        }

        public override void Calc(int a)
        {
            content.Calc(a);
            min[a] = Mathf.Min(content.min[a] + Bar(a), a == 0 ? 60f : 40f);
            max[a] = content.max[a] + Bar(a);
            stretch[a] = a == 0 ? 1 : 0;
            Apply(a);
        }

        public override void Set(int a, float pos, float len)
        {
            base.Set(a, pos, len);
            float view = len - Bar(a);
            content.Set(a, 0f, a == 0 ? Mathf.Max(content.min[0], view) : Mathf.Max(content.max[1], view));
        }
    }

    public static class GUILayoutUtility
    {
        internal static bool layout;
        internal static readonly Dictionary<int, LayoutGroup> windows = new Dictionary<int, LayoutGroup>();
        static readonly Stack<LayoutGroup> s_Stack = new Stack<LayoutGroup>();
        static readonly Stack<LayoutScroll> s_Scrolls = new Stack<LayoutScroll>();
        static LayoutGroup s_Root = new LayoutGroup { vertical = true }, s_Top = s_Root;
        static readonly Rect Dummy = new Rect(0f, 0f, 1f, 1f);
        static Rect s_Last = Dummy;

        internal static void BeginPass(bool isLayout)
        {
            layout = isLayout;
            s_Stack.Clear();
            s_Scrolls.Clear();
            s_Last = Dummy;
            if (isLayout) { s_Root = new LayoutGroup { vertical = true }; windows.Clear(); }
            s_Root.cursor = 0;
            s_Top = s_Root;
        }

        // After a Layout pass the top-level entries are laid out on the screen.
        internal static void EndPass()
        {
            if (!layout) return;
            s_Root.Calc(0);
            s_Root.Set(0, 0f, Screen.width);
            s_Root.Calc(1);
            s_Root.Set(1, 0f, Screen.height);
        }

        internal static LayoutEntry Next()
        {
            LayoutGroup g = s_Top;
            // When a later pass asks for more entries than the Layout pass recorded, this stub
            // gives back a fresh entry at (0,0,1,1). BeginGroup and BeginScroll likewise replace
            // an entry of the wrong kind. Unity instead throws an ArgumentException when layout
            // and the following pass do not match.
            return g.cursor < g.items.Count ? g.items[g.cursor++] : new LayoutEntry { rect = Dummy };
        }

        static Rect Take(LayoutEntry e)
        {
            if (layout) { s_Top.items.Add(e); return Dummy; }
            return s_Last = e.rect;
        }

        internal static Rect Leaf(GUIContent content, GUIStyle style, GUILayoutOption[] options)
        {
            if (!layout) return s_Last = Next().rect;
            var e = new LayoutEntry { style = style, options = options };
            style.CalcMinMaxWidth(content, out e.min[0], out e.max[0]);
            e.min[1] = e.max[1] = style.CalcSize(content).y;
            if (style.wordWrap) e.content = new GUIContent(content);
            e.stretch[0] = style.stretchWidth ? 1 : 0;
            e.stretch[1] = style.stretchHeight ? 1 : 0;
            e.Apply(0);
            e.Apply(1);
            return Take(e);
        }

        internal static void Space(float pixels, bool flexible)
        {
            if (!layout) { s_Last = Next().rect; return; }
            int a = s_Top.vertical ? 1 : 0;
            var e = new LayoutEntry { noMargin = true };
            if (flexible) e.stretch[a] = 10000; else e.min[a] = e.max[a] = pixels;
            Take(e);
        }

        internal static LayoutGroup BeginGroup(bool vertical, GUIStyle style, GUILayoutOption[] options)
        {
            LayoutGroup g;
            if (layout) s_Top.items.Add(g = new LayoutGroup { vertical = vertical, style = style ?? GUIStyle.none, options = options });
            else g = Next() as LayoutGroup ?? new LayoutGroup { vertical = vertical };
            if (!layout && style != null && style.normal.background != null) GUI.Record("box", g.rect, "", style.normal.textColor, style.normal.background);
            Push(g);
            return g;
        }

        internal static void EndGroup()
        {
            LayoutGroup g = s_Top;
            Pop();
            s_Last = layout ? Dummy : g.rect;
        }

        internal static void Push(LayoutGroup g) { s_Stack.Push(s_Top); s_Top = g; g.cursor = 0; }
        internal static void Pop() { if (s_Stack.Count > 0) s_Top = s_Stack.Pop(); }

        internal static LayoutScroll BeginScroll(GUIStyle hBar, GUIStyle vBar, GUILayoutOption[] options)
        {
            LayoutScroll s;
            if (layout) s_Top.items.Add(s = new LayoutScroll { hBar = hBar, vBar = vBar, options = options, style = GUI.skin.scrollView });
            else s = Next() as LayoutScroll ?? new LayoutScroll { hBar = hBar, vBar = vBar };
            s_Scrolls.Push(s);
            Push(s.content);
            return s;
        }

        internal static void EndScroll()
        {
            Pop();
            if (s_Scrolls.Count > 0) s_Last = layout ? Dummy : s_Scrolls.Pop().rect;
        }

        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => Leaf(content, style, options);

        public static Rect GetLastRect() => s_Last;
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption(GUILayoutOption.Type.fixedWidth, width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(GUILayoutOption.Type.fixedHeight, height);
        public static GUILayoutOption MinHeight(float minHeight) => new GUILayoutOption(GUILayoutOption.Type.minHeight, minHeight);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption(GUILayoutOption.Type.stretchWidth, expand ? 1f : 0f);
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption(GUILayoutOption.Type.stretchHeight, expand ? 1f : 0f);

        public static void Label(string text, params GUILayoutOption[] options) => Label(GUIContent.Temp(text), GUI.skin.label, options);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Label(GUIContent.Temp(text), style, options);
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.Label(GUILayoutUtility.Leaf(content, style, options), content, style);

        public static void Box(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.Box(GUILayoutUtility.Leaf(content, style, options), content, style);

        public static bool Button(string text, params GUILayoutOption[] options) => Button(GUIContent.Temp(text), GUI.skin.button, options);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => Button(GUIContent.Temp(text), style, options);
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.Button(GUILayoutUtility.Leaf(content, style, options), content, style);

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => Toggle(value, GUIContent.Temp(text), GUI.skin.toggle, options);
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) => Toggle(value, GUIContent.Temp(text), style, options);
        public static bool Toggle(bool value, GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.Toggle(GUILayoutUtility.Leaf(content, style, options), value, content, style);

        public static string TextField(string text, params GUILayoutOption[] options) => TextField(text, -1, GUI.skin.textField, options);
        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options) =>
            GUI.TextField(GUILayoutUtility.Leaf(GUIContent.Temp(text), style, options), text, maxLength, style);
        public static string TextArea(string text, params GUILayoutOption[] options) => TextArea(text, -1, GUI.skin.textArea, options);
        public static string TextArea(string text, GUIStyle style, params GUILayoutOption[] options) => TextArea(text, -1, style, options);
        public static string TextArea(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options) =>
            GUI.TextArea(GUILayoutUtility.Leaf(GUIContent.Temp(text), style, options), text, maxLength, style);

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) =>
            HorizontalSlider(value, leftValue, rightValue, GUI.skin.horizontalSlider, GUI.skin.horizontalSliderThumb, options);
        public static float HorizontalSlider(float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb, params GUILayoutOption[] options) =>
            GUI.HorizontalSlider(GUILayoutUtility.Leaf(GUIContent.Temp("mmmm"), slider, options), value, leftValue, rightValue, slider, thumb);

        public static void Space(float pixels) => GUILayoutUtility.Space(pixels, false);
        public static void FlexibleSpace() => GUILayoutUtility.Space(0f, true);

        public static void BeginHorizontal(params GUILayoutOption[] options) => GUILayoutUtility.BeginGroup(false, GUIStyle.none, options);
        public static void EndHorizontal() => GUILayoutUtility.EndGroup();
        public static void BeginVertical(params GUILayoutOption[] options) => GUILayoutUtility.BeginGroup(true, GUIStyle.none, options);
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => GUILayoutUtility.BeginGroup(true, style, options);
        public static void EndVertical() => GUILayoutUtility.EndGroup();

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) =>
            BeginScrollView(scrollPosition, false, false, GUI.skin.horizontalScrollbar, GUI.skin.verticalScrollbar, options);

        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical,
            GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, params GUILayoutOption[] options)
        {
            LayoutScroll s = GUILayoutUtility.BeginScroll(horizontalScrollbar, verticalScrollbar, options);
            return GUI.BeginScrollView(s.rect, scrollPosition, new Rect(0f, 0f, s.content.rect.width, s.content.rect.height),
                alwaysShowHorizontal, alwaysShowVertical, horizontalScrollbar, verticalScrollbar);
        }

        public static void EndScrollView()
        {
            GUILayoutUtility.EndScroll();
            GUI.EndScrollView(true);
        }

        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options) =>
            Window(id, screenRect, func, new GUIContent(text), GUI.skin.window, options);

        // The window is sized to its content (never below screenRect's size, or exactly to Width/Height options).
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            bool layout = GUILayoutUtility.layout;
            LayoutGroup g;
            if (layout) GUILayoutUtility.windows[id] = g = new LayoutGroup { vertical = true, style = style, options = options };
            else if (!GUILayoutUtility.windows.TryGetValue(id, out g)) g = new LayoutGroup { vertical = true, rect = screenRect };
            Rect r = layout ? screenRect : new Rect(screenRect.x, screenRect.y, g.rect.width, g.rect.height);
            GUILayoutUtility.Push(g);
            try { r = GUI.DoWindow(id, r, func, content, style); }
            finally { GUILayoutUtility.Pop(); }
            if (!layout) return r;
            g.Calc(0);
            g.Set(0, 0f, g.HasFixed(0) ? g.min[0] : Mathf.Max(screenRect.width, g.min[0]));
            g.Calc(1);
            g.Set(1, 0f, g.HasFixed(1) ? g.min[1] : Mathf.Max(screenRect.height, g.min[1]));
            return new Rect(r.x, r.y, g.rect.width, g.rect.height);
        }
    }
}
