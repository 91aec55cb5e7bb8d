// Stand-in for Unity's ColorUtility (UnityEngine): parses HTML colour strings ("#RGB", "#RGBA", "#RRGGBB", "#RRGGBBAA" and the named colours).
using System.Globalization;

namespace UnityEngine
{
    /// <summary>
    /// Only parsing is here, while Unity's ColorUtility also has ToHtmlStringRGB and
    /// ToHtmlStringRGBA.
    /// </summary>
    public static class ColorUtility
    {
        private static readonly string[] Names = { "red", "#FF0000", "cyan", "#00FFFF", "blue", "#0000FF", "darkblue", "#0000A0", "lightblue", "#ADD8E6", "purple", "#800080",
            "yellow", "#FFFF00", "lime", "#00FF00", "fuchsia", "#FF00FF", "white", "#FFFFFF", "silver", "#C0C0C0", "grey", "#808080", "black", "#000000",
            "orange", "#FFA500", "brown", "#A52A2A", "maroon", "#800000", "green", "#008000", "olive", "#808000", "navy", "#000080", "teal", "#008080", "aqua", "#00FFFF", "magenta", "#FF00FF" };

        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = new Color(0f, 0f, 0f, 1f);
            if (string.IsNullOrEmpty(htmlString)) return false;
            string s = htmlString;
            if (s[0] != '#')
            {
                int n = System.Array.IndexOf(Names, s.ToLowerInvariant());
                if (n < 0 || n % 2 != 0) return false;
                s = Names[n + 1];
            }
            s = s.Substring(1);
            if (s.Length == 3 || s.Length == 4) s = string.Concat(System.Array.ConvertAll(s.ToCharArray(), c => new string(c, 2)));
            if ((s.Length != 6 && s.Length != 8) || !uint.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v)) return false;
            if (s.Length == 6) v = (v << 8) | 0xFF;
            color = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
            return true;
        }
    }
}
