using System;
using System.Collections.Generic;
using System.Globalization;

namespace UltrakillTAS
{
    /// <summary>
    /// One angle command on a framebulk, stored textually so save/load round-trips bit-exact.
    /// Unchanged = '-', the current angle is kept. Delta = 'd+x'/'d-x', adds the offset to the
    /// current angle. Otherwise absolute.
    /// </summary>
    public sealed class AngleToken
    {
        /// <summary>The token as written, '90.0', 'd+1.5', 'd-0.5' or '-'. Kept verbatim.</summary>
        public string Raw = "-";
        public bool IsDelta;
        public bool Unchanged;
        public double Value;

        public double Resolve(double current)
        {
            if (Unchanged)
                return current;
            // Unchanged takes precedence over both other forms. With current 90, "d-0.5" resolves
            // to 89.5.
            return IsDelta ? current + Value : Value;
        }

        public AngleToken Clone()
        {
            return new AngleToken { Raw = Raw, IsDelta = IsDelta, Unchanged = Unchanged, Value = Value };
        }

        public static AngleToken Absolute(double value)
        {
            return new AngleToken { Raw = Format(value), IsDelta = false, Unchanged = false, Value = value };
        }

        public static AngleToken Delta(double value)
        {
            // A negative value supplies its own minus, so -0.5 gives "d-0.5" and 1.5 gives
            // "d+1.5".
            return new AngleToken { Raw = "d" + (value >= 0.0 ? "+" : string.Empty) + Format(value), IsDelta = true, Unchanged = false, Value = value };
        }

        public static AngleToken Keep()
        {
            return new AngleToken { Raw = "-", IsDelta = false, Unchanged = true, Value = 0.0 };
        }

        public static AngleToken Parse(string token, string label, int lineNumber, string sourceLine)
        {
            if (string.IsNullOrEmpty(token))
                throw new TasParseException(lineNumber, sourceLine, "missing " + label + " angle");
            string text = token.Trim();
            // A null or empty token throws, but whitespace-only text trims to empty and means
            // keep.
            if (text == "-" || text == "." || text.Length == 0)
                return Keep();

            bool delta = false;
            // 'd' is a delta prefix only before a sign, digit or '.'; "-5" alone is an absolute
            // angle.
            if (text.Length > 1 && (text[0] == 'd' || text[0] == 'D') &&
                (text[1] == '+' || text[1] == '-' || char.IsDigit(text[1]) || text[1] == '.'))
            {
                delta = true;
                text = text.Substring(1);
            }
            if (text.Length > 0 && text[0] == '+')
                text = text.Substring(1);

            double value;
            // NumberStyles.Float with the invariant culture accepts "NaN" and "Infinity", so they
            // are rejected here.
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ||
                double.IsNaN(value) || double.IsInfinity(value))
                throw new TasParseException(lineNumber, sourceLine,
                    "invalid " + label + " angle '" + token + "' (expected e.g. 90.0, d+1.5, d-0.5, or -)");
            return new AngleToken
            {
                Raw = (delta ? "d" + (value >= 0.0 ? "+" : string.Empty) : string.Empty) + Format(value),
                IsDelta = delta,
                Unchanged = false,
                Value = value,
            };
        }

        public static string Format(double value)
        {
            // At least one and at most seven decimals: 90 gives "90.0", 1.23456789 gives
            // "1.2345679".
            return value.ToString("0.0######", CultureInfo.InvariantCulture);
        }

        public override string ToString()
        {
            return Raw;
        }
    }

    /// <summary>Configuration that is global to the whole TAS, not to one frame.</summary>
    public sealed class TasProperties
    {
        /// <summary>The tick length used when the script does not declare one.</summary>
        public const double DefaultHostFrametime = 0.008;

        public int Version = 1;
        /// <summary>The tick length of the whole script in seconds.</summary>
        public double HostFrametime = DefaultHostFrametime;
        public int Seed;
        public string Demo = string.Empty;
        public string SaveName = string.Empty;
        public string Author = string.Empty;
        public string Description = string.Empty;
        public string LoadLevelName = string.Empty;
        public string LoadCommand = string.Empty;
        public TasStartType StartType;
        public int LoadStateSlot;
        public bool WaitForPlayerControl = true;
        public TasStartFist StartFist = TasStartFist.Unchanged;
        public TasDifficulty Difficulty = TasDifficulty.Unchanged;
        public List<string> Weapons;
        /// <summary>
        /// Optional explicit loadout keyed by weapon category. HasLoadout is false when it is null or empty.
        /// </summary>
        public Dictionary<string, string> Loadout;
        public bool HasLoadout { get { return Loadout != null && Loadout.Count > 0; } }
        /// <summary>Unknown property keys, preserved verbatim.</summary>
        public List<KeyValuePair<string, string>> Extras = new List<KeyValuePair<string, string>>();

        /// <summary>
        /// The tick length to use: the override when one is given, otherwise the script's own HostFrametime.
        /// </summary>
        public double GetFrametime(bool hasOverride, double overrideValue)
        {
            // A given override always wins, even over a script-declared HostFrametime.
            return hasOverride ? overrideValue : HostFrametime;
        }
    }
}
