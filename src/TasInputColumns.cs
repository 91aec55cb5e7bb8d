/*
 * Converts the three text input columns of a framebulk to and from flag values: autofunction
 * letters into TasAutofuncs, and movement and action keys into one shared TasButtons value. Each
 * Parse method skips '-', '.' and spaces and ORs in one flag per recognised token. It throws
 * TasParseException, carrying the line number and source text it was given, on anything else. Each
 * Format method writes characters that its Parse method reads back to the same flags, apart from
 * extra weapon slots. The compact form joins the movement and action columns with '|' for
 * single-token editing.
 */
using System;
using System.Globalization;
using System.Text;

namespace UltrakillTAS
{
    /// <summary>Thrown for every malformed input, carrying the source line that explains it.</summary>
    public sealed class TasParseException : Exception
    {
        public int LineNumber { get; private set; }
        public string SourceLine { get; private set; }

        public TasParseException(int lineNumber, string sourceLine, string message)
            : base("Line " + lineNumber.ToString(CultureInfo.InvariantCulture) + ": " + message)
        {
            LineNumber = lineNumber;
            // A null source line is stored as empty.
            SourceLine = sourceLine ?? string.Empty;
        }
    }

    /// <summary>
    /// Parsing and formatting of the three input columns of a framebulk: autofunctions, movement keys
    /// and action keys.
    /// </summary>
    public static class TasInputColumns
    {
        // ---------------------------------------------------------------- autofunctions
        public const string NeutralAutofuncs = "----------";
        /// <summary>
        /// Ten columns hold eight autofunctions, so formatting always leaves the first and last
        /// columns as '-'.
        /// </summary>
        public const int AutofuncWidth = 10;

        // Letters of the autofunctions, in the order of AutofuncFlags.
        private static readonly char[] AutofuncOrder = { 'j', 's', 'd', 'c', 'g', 'w', 't', 'e' };

        /// <summary>
        /// Entry i of this array, of AutofuncOrder and of AutofuncSlots all describe the same
        /// autofunction, so the three must be reordered together.
        /// </summary>
        private static readonly TasAutofuncs[] AutofuncFlags =
        {
            TasAutofuncs.AutoJump, TasAutofuncs.AutoSlide, TasAutofuncs.AutoDash, TasAutofuncs.CoinAim,
            TasAutofuncs.GroundSlam, TasAutofuncs.WhipAssist, TasAutofuncs.CoinThrow, TasAutofuncs.Deadcoin
        };

        // Column position of each autofunction when formatting.
        private static readonly int[] AutofuncSlots = { 1, 2, 3, 4, 5, 6, 7, 8 };

        /// <summary>
        /// Null or empty text gives None. The lineNumber and sourceLine arguments are used only for
        /// the exception. For example, "-j---g----" and "GJ" both give AutoJump|GroundSlam.
        /// </summary>
        public static TasAutofuncs ParseAutofuncs(string text, int lineNumber, string sourceLine)
        {
            var result = TasAutofuncs.None;
            if (string.IsNullOrEmpty(text))
                return result;
            string trimmed = text.Trim();
            for (int i = 0; i < trimmed.Length; ++i)
            {
                // Matching is case-insensitive, and order and repeats don't matter; separators are
                // skipped.
                char c = char.ToLowerInvariant(trimmed[i]);
                if (c == '-' || c == '.' || c == ' ')
                    continue;
                // The error quotes the character as it was typed, before lowercasing, so "Z" is
                // reported as 'Z'.
                int index = Array.IndexOf(AutofuncOrder, c);
                if (index < 0)
                    throw new TasParseException(lineNumber, sourceLine,
                        "unknown autofunc '" + trimmed[i] + "' in field 1 (valid: j s d c g w t e, - for inactive)");
                result |= AutofuncFlags[index];
            }
            return result;
        }

        /// <summary>
        /// Starts from all '-' and writes each set flag's letter at its slot: AutoJump|GroundSlam
        /// gives "-j---g----". Flags not listed in AutofuncFlags are never written.
        /// </summary>
        public static string FormatAutofuncs(TasAutofuncs value)
        {
            var chars = new char[AutofuncWidth];
            for (int i = 0; i < chars.Length; ++i)
                chars[i] = '-';
            for (int i = 0; i < AutofuncOrder.Length; ++i)
            {
                if ((value & AutofuncFlags[i]) != 0)
                    chars[AutofuncSlots[i]] = AutofuncOrder[i];
            }
            return new string(chars);
        }

        // ---------------------------------------------------------------- movement keys
        public const string NeutralMovement = "------";
        public const int MovementWidth = 6;

        /// <summary>
        /// Null or empty text gives None. "FD" and "f---d-" both give Forward|Dash.
        /// </summary>
        public static TasButtons ParseMovement(string text, int lineNumber, string sourceLine)
        {
            var result = TasButtons.None;
            if (string.IsNullOrEmpty(text))
                return result;
            string trimmed = text.Trim();
            for (int i = 0; i < trimmed.Length; ++i)
            {
                // Movement letters are case-insensitive, unlike action keys.
                switch (char.ToLowerInvariant(trimmed[i]))
                {
                    case ' ':
                    case '-':
                    case '.':
                        break;
                    case 'f': result |= TasButtons.Forward; break;
                    case 'l': result |= TasButtons.Left; break;
                    case 'r': result |= TasButtons.Right; break;
                    case 'b': result |= TasButtons.Back; break;
                    case 'd': result |= TasButtons.Dash; break;
                    case 's': result |= TasButtons.Slide; break;
                    default:
                        throw new TasParseException(lineNumber, sourceLine,
                            "unknown movement key '" + trimmed[i] + "' in field 2 (valid: f l r b d s, - for neutral)");
                }
            }
            return result;
        }

        /// <summary>
        /// Forward|Dash gives "f---d-", and None gives the same text as NeutralMovement.
        /// </summary>
        public static string FormatMovement(TasButtons value)
        {
            // Each key has a fixed position in "flrbds", so parsing the output returns the same
            // flags.
            var chars = NeutralMovement.ToCharArray();
            if ((value & TasButtons.Forward) != 0) chars[0] = 'f';
            if ((value & TasButtons.Left) != 0) chars[1] = 'l';
            if ((value & TasButtons.Right) != 0) chars[2] = 'r';
            if ((value & TasButtons.Back) != 0) chars[3] = 'b';
            if ((value & TasButtons.Dash) != 0) chars[4] = 'd';
            if ((value & TasButtons.Slide) != 0) chars[5] = 's';
            return new string(chars);
        }

        // ---------------------------------------------------------------- action keys
        // Two-character tokens consume their argument explicitly, so 'w' and 'y' stay unambiguous.
        public const string NeutralActions = "------";
        public const int ActionWidth = 6;

        /// <summary>
        /// Only 'w', 'G' and 'y' read the character after them as an argument. "j1---w3" gives
        /// Jump|Fire1|Slot3.
        /// </summary>
        public static TasButtons ParseActions(string text, int lineNumber, string sourceLine)
        {
            var result = TasButtons.None;
            if (string.IsNullOrEmpty(text))
                return result;
            string trimmed = text.Trim();
            // sawWeapon is needed because a weaponSlot of 0 means both "no w seen" and "w without
            // a digit", and only the second must throw.
            bool sawWeapon = false;
            int weaponSlot = 0;
            for (int i = 0; i < trimmed.Length; ++i)
            {
                char c = trimmed[i];
                if (c == '-' || c == '.' || c == ' ')
                    continue;
                // Action keys are case-sensitive: uppercase letters are menu and other keys
                // distinct from their lowercase forms.
                switch (c)
                {
                    case 'j': result |= TasButtons.Jump; break;
                    case '1': result |= TasButtons.Fire1; break;
                    case '2': result |= TasButtons.Fire2; break;
                    case 'p': result |= TasButtons.Punch; break;
                    case 'v': result |= TasButtons.Whiplash; break;
                    case 'W':
                    case 'w':
                        sawWeapon = true;
                        // Each 'w' resets the slot and consumes one following digit, so only the
                        // last 'w' counts. "w3w5" selects slot 5, and a bare 'w' fails after the
                        // loop.
                        weaponSlot = 0;
                        // Only one digit is read, so "w12" selects slot 1, and the '2' is then
                        // parsed on its own as Fire2.
                        if (i + 1 < trimmed.Length && char.IsDigit(trimmed[i + 1]))
                        {
                            weaponSlot = trimmed[i + 1] - '0';
                            ++i;
                        }
                        break;
                    case 'U': result |= TasButtons.MenuUp; break;
                    case 'D': result |= TasButtons.MenuDown; break;
                    case 'L': result |= TasButtons.MenuLeft; break;
                    case 'R': result |= TasButtons.MenuRight; break;
                    case 'C': result |= TasButtons.MenuConfirm; break;
                    case 'B': result |= TasButtons.MenuCancel; break;
                    case 'E': result |= TasButtons.MenuPause; break;
                    case 'x': result |= TasButtons.FistChange; break;
                    case 'F': result |= TasButtons.FistFeedbacker; break;
                    case 'K': result |= TasButtons.FistKnuckleblaster; break;
                    case 'N': result |= TasButtons.WeaponNext; break;
                    case 'P': result |= TasButtons.WeaponPrev; break;
                    case 'T': result |= TasButtons.WeaponLast; break;
                    case '>': result |= TasButtons.VariationNext; break;
                    case '<': result |= TasButtons.VariationPrev; break;
                    case 'S': result |= TasButtons.Stats; break;
                    case 'G':
                    {
                        // Missing or out-of-range digits throw. The digit is consumed with ++i
                        // below.
                        int digit = (i + 1 < trimmed.Length && char.IsDigit(trimmed[i + 1])) ? trimmed[i + 1] - '0' : 0;
                        if (digit < 1 || digit > 2)
                            throw new TasParseException(lineNumber, sourceLine,
                                "token 'G' in field 3 needs a shotgun swap mode 1-2 (G1 = swap after each shot, G2 = same-tick swap)");
                        result |= digit == 1 ? TasButtons.ShotgunSwap1 : TasButtons.ShotgunSwap2;
                        // Skipping the digit matters: without it, the '1' of "G1" would also be
                        // read as Fire1.
                        ++i;
                        break;
                    }
                    case 'y':
                    {
                        // "y2" gives Variant2, while "y" alone or "y4" throws. The ++i below keeps
                        // the '2' from also being read as Fire2.
                        int digit = (i + 1 < trimmed.Length && char.IsDigit(trimmed[i + 1])) ? trimmed[i + 1] - '0' : 0;
                        if (digit < 1 || digit > 3)
                            throw new TasParseException(lineNumber, sourceLine,
                                "token 'y' in field 3 needs a variation number 1-3 (e.g. y2)");
                        result |= digit == 1 ? TasButtons.Variant1 : (digit == 2 ? TasButtons.Variant2 : TasButtons.Variant3);
                        ++i;
                        break;
                    }
                    default:
                        throw new TasParseException(lineNumber, sourceLine,
                            "unknown action key '" + c + "' in field 3 (valid: j 1 2 p v w[N] x F K N P T < > y[1-3] S G[1-2], uppercase U D L R C B E for menus, - for neutral)");
                }
            }
            if (sawWeapon)
            {
                // Only the last 'w' token is validated here; slot digits 0 and 7-9 are rejected.
                if (weaponSlot >= 1 && weaponSlot <= 6)
                    result |= SlotFlag(weaponSlot);
                else
                    throw new TasParseException(lineNumber, sourceLine,
                        "weapon token 'w' in field 3 needs a slot number 1-6 (e.g. -----w3)");
            }
            return result;
        }

        /// <summary>
        /// The positional part always holds six characters, but the whole text can be longer than
        /// ActionWidth. Extras follow in a fixed order, and each is a token ParseActions accepts,
        /// so MenuConfirm|Variant2 gives "------Cy2", which parses back to the same flags.
        /// </summary>
        public static string FormatActions(TasButtons value)
        {
            var sb = new StringBuilder(8);
            // The first six characters are positional ("j12pvw"), followed by an optional slot
            // digit and variable extras. Jump, Fire1 and Slot3 give "j1---w3".
            sb.Append((value & TasButtons.Jump) != 0 ? 'j' : '-');
            sb.Append((value & TasButtons.Fire1) != 0 ? '1' : '-');
            sb.Append((value & TasButtons.Fire2) != 0 ? '2' : '-');
            sb.Append((value & TasButtons.Punch) != 0 ? 'p' : '-');
            sb.Append((value & TasButtons.Whiplash) != 0 ? 'v' : '-');
            // Only the lowest pressed slot is written; any higher slot flags are dropped from the
            // text.
            int slot = WeaponSlotOf(value);
            sb.Append(slot > 0 ? 'w' : '-');
            // Slot2|Slot5 writes "w2", so reparsing the text gives Slot2 only.
            if (slot > 0)
                sb.Append((char)('0' + slot));
            if ((value & TasButtons.MenuUp) != 0) sb.Append('U');
            if ((value & TasButtons.MenuDown) != 0) sb.Append('D');
            if ((value & TasButtons.MenuLeft) != 0) sb.Append('L');
            if ((value & TasButtons.MenuRight) != 0) sb.Append('R');
            if ((value & TasButtons.MenuConfirm) != 0) sb.Append('C');
            if ((value & TasButtons.MenuCancel) != 0) sb.Append('B');
            if ((value & TasButtons.MenuPause) != 0) sb.Append('E');
            if ((value & TasButtons.FistChange) != 0) sb.Append('x');
            if ((value & TasButtons.FistFeedbacker) != 0) sb.Append('F');
            if ((value & TasButtons.FistKnuckleblaster) != 0) sb.Append('K');
            if ((value & TasButtons.WeaponNext) != 0) sb.Append('N');
            if ((value & TasButtons.WeaponPrev) != 0) sb.Append('P');
            if ((value & TasButtons.WeaponLast) != 0) sb.Append('T');
            if ((value & TasButtons.VariationPrev) != 0) sb.Append('<');
            if ((value & TasButtons.VariationNext) != 0) sb.Append('>');
            if ((value & TasButtons.Variant1) != 0) sb.Append("y1");
            if ((value & TasButtons.Variant2) != 0) sb.Append("y2");
            if ((value & TasButtons.Variant3) != 0) sb.Append("y3");
            if ((value & TasButtons.Stats) != 0) sb.Append('S');
            if ((value & TasButtons.ShotgunSwap1) != 0) sb.Append("G1");
            if ((value & TasButtons.ShotgunSwap2) != 0) sb.Append("G2");
            return sb.ToString();
        }

        /// <summary>Slot number 1-6 of the lowest weapon flag, 0 when no weapon is pressed.</summary>
        public static int WeaponSlotOf(TasButtons value)
        {
            if ((value & TasButtons.Slot1) != 0) return 1;
            if ((value & TasButtons.Slot2) != 0) return 2;
            if ((value & TasButtons.Slot3) != 0) return 3;
            if ((value & TasButtons.Slot4) != 0) return 4;
            if ((value & TasButtons.Slot5) != 0) return 5;
            if ((value & TasButtons.Slot6) != 0) return 6;
            return 0;
        }

        /// <summary>
        /// Any number outside 1-6 gives None rather than throwing, so callers check the range
        /// first, as ParseActions does.
        /// </summary>
        public static TasButtons SlotFlag(int slot)
        {
            switch (slot)
            {
                case 1: return TasButtons.Slot1;
                case 2: return TasButtons.Slot2;
                case 3: return TasButtons.Slot3;
                case 4: return TasButtons.Slot4;
                case 5: return TasButtons.Slot5;
                case 6: return TasButtons.Slot6;
                default: return TasButtons.None;
            }
        }

        // ---------------------------------------------------------------- compact editing form
        // The single-token editing form: movement and action columns separated by '|'.
        public static string FormatCompact(TasButtons value)
        {
            // Forward|Jump|Slot3 gives "f-----|j----w3".
            return FormatMovement(value) + "|" + FormatActions(value);
        }

        /// <summary>
        /// Null or empty text gives None.
        /// </summary>
        public static TasButtons ParseCompact(string text, int lineNumber, string sourceLine)
        {
            // Empty or null text means no buttons.
            if (string.IsNullOrEmpty(text))
                return TasButtons.None;
            // Only the first '|' splits the text. A second '|' goes to ParseActions, which throws
            // on it as an unknown action key.
            int pipe = text.IndexOf('|');
            if (pipe < 0)
            {
                // Without a pipe, the first MovementWidth characters are the movement column.
                string joined = text.Trim();
                // Without a pipe the split is purely positional: "f---d-j1" gives movement
                // "f---d-" and actions "j1", and "fd" is all movement with empty actions. However,
                // "fj" puts 'j' in the movement column, where it throws.
                int split = Math.Min(MovementWidth, joined.Length);
                return ParseMovement(joined.Substring(0, split), lineNumber, sourceLine)
                     | ParseActions(joined.Substring(split), lineNumber, sourceLine);
            }
            // No trim happens here, because each parser trims its own part.
            return ParseMovement(text.Substring(0, pipe), lineNumber, sourceLine)
                 | ParseActions(text.Substring(pipe + 1), lineNumber, sourceLine);
        }
    }
}
