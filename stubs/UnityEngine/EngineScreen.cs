// Stand-in-only API (not Unity): the "screen" as text - what the last Repaint pass drew, and the frame's GL counts.
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public static class EngineScreen
    {
        internal static string glSummary = "";

        // "button [x,y,w,h] Play #RRGGBBAA" per drawn item (textures name their texture), then the GL line.
        public static List<string> Lines()
        {
            var lines = new List<string>(GUI.record.Count + 1);
            var sb = new StringBuilder();
            foreach (GUI.DrawRecord r in GUI.record)
            {
                sb.Clear().Append(r.kind).Append(" [").Append(Mathf.RoundToInt(r.rect.x)).Append(',').Append(Mathf.RoundToInt(r.rect.y))
                    .Append(',').Append(Mathf.RoundToInt(r.rect.width)).Append(',').Append(Mathf.RoundToInt(r.rect.height)).Append("] ");
                if (r.text.Length > 0) sb.Append(r.text.Replace("\n", "\\n")).Append(' ');
                if (r.texture != null) sb.Append('(').Append(r.texture).Append(") ");
                sb.Append('#').Append(Hex(r.color.r)).Append(Hex(r.color.g)).Append(Hex(r.color.b)).Append(Hex(r.color.a));
                lines.Add(sb.ToString());
            }
            if (glSummary.Length > 0) lines.Add(glSummary);
            return lines;
        }

        static string Hex(float v) => Mathf.RoundToInt(Mathf.Clamp01(v) * 255f).ToString("X2");

        static bool IsControl(string kind) => kind == "button" || kind == "toggle" || kind == "textfield" || kind == "textarea" || kind == "slider";

        // A control showing exactly the text, then controls containing it, then any drawn text; the last drawn match wins.
        public static bool TryFindControl(string text, out Rect rect)
        {
            List<GUI.DrawRecord> rec = GUI.record;
            for (int pass = 0; pass < 3; pass++)
                for (int i = rec.Count - 1; i >= 0; i--)
                    if ((pass == 2 || IsControl(rec[i].kind)) && (pass == 0 ? rec[i].text == text : rec[i].text.IndexOf(text, System.StringComparison.Ordinal) >= 0))
                    {
                        rect = rec[i].rect;
                        return true;
                    }
            rect = default;
            return false;
        }
    }
}
