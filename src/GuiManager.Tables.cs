/*
 * Static lookup tables and small data types for the tool's GUI: tab names, playback and start
 * options, recording choices, the button rows of the input matrix, shortcut help text, overlay
 * settings, the colour palette, collider markers, cube wireframe indices and bitmap font glyph
 * metrics. Several option sets are split over parallel arrays (labels, stored values and tooltips)
 * that line up by index, so adding, removing or reordering one entry means doing the same at the
 * same position in each partner array. Everything here is static and readonly apart from the HUD
 * alpha field, so the tables are shared by every GuiManager.
 */
using System;
using System.IO;
using Object = UnityEngine.Object;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.InputSystem.UI;
using UnityEngine.InputSystem;

namespace UltrakillTAS
{
    public sealed partial class GuiManager
    {
        /// <summary>
        /// Each of the ten tab labels pairs by index with the tooltip at the same position in
        /// TabTips, so "Optimizer" at index 9 gets the brute-force search text.
        /// </summary>
        private static readonly string[] TabLabels = { "General", "Script Editor", "Frame Editor", "Startup", "Keybinds", "Overlays", "Branches", "Recording", "Diagnostics", "Optimizer" };
        private static readonly string[] TabTips = new[]
        {
            "Transport, clock, startup behaviour and the script file: everything needed to play a run.",
            "Write and edit .uktas scripts as plain text with colours and Notepad++ style shortcuts.",
            "Edit the framebulk lines around the current tick, one input column at a time.",
            "What happens when you press Play: which level to load, weapons, autoload.",
            "Rebind the hotkeys used by the tool.",
            "HUD panel, speedometer, hitboxes, freecam and the PAUSED label.",
            "Keep several routes in one .uktasproj file and switch between them.",
            "Render the run to a video with motion blur (needs ffmpeg).",
            "Engine report for bug reports: what the tool sees in the game right now.",
            "Brute-force search for a better framebulk segment between two ticks."
        };
        /// <summary>
        /// Six speed multipliers in rising order, with normal speed 1.0 at index 3, so three slower
        /// and two faster choices sit around it.
        /// </summary>
        private static readonly double[] PlaybackSpeeds = { 0.1, 0.25, 0.5, 1.0, 2.0, 4.0 };
        /// <summary>
        /// Display names for the start modes; index i here, in StartValues and in StartTips all
        /// describe the same mode.
        /// </summary>
        private static readonly string[] StartLabels = { "Script header", "Current state", "Restart level", "Load level", "Load savestate", "Main menu" };
        /// <summary>
        /// The short strings kept for each start mode, for example index 3 "Load level" maps to
        /// "level"; "script" defers to the start_type in the script header, as its tooltip says.
        /// </summary>
        private static readonly string[] StartValues = { "script", "current", "restart", "level", "state", "menu" };
        private static readonly string[] StartTips = new[]
        {
            "Use the start_type written in the script's header.",
            "Start from wherever the game is right now.",
            "Restart the current mission before frame 1.",
            "Load the level named below before frame 1.",
            "Restore a savestate slot before frame 1.",
            "Go to the title screen first (for scripts that click through the menus)."
        };
        /// <summary>
        /// Sample counts offered on the Recording tab, which renders with motion blur.
        /// </summary>
        private static readonly int[] RecordSampleOptions = { 1, 4, 8, 16, 32 };
        /// <summary>
        /// Frame rates offered for the rendered video.
        /// </summary>
        private static readonly int[] RecordFpsOptions = { 30, 60, 120 };

        /// <summary>
        /// One clickable cell in the input matrix, tying a short caption to the TasButtons value it
        /// stands for plus its layout width and whether a visual gap comes before it.
        /// </summary>
        private struct MatrixCell
        {
            /// <summary>
            /// GapBefore splits a row into groups; in RowMove the gaps fall before JUMP, F1 and
            /// STATS, giving movement keys, movement actions, attacks and stats.
            /// </summary>
            public string Label; public TasButtons Mask; public float Width; public bool GapBefore;
            public MatrixCell(string label, TasButtons mask, float width, bool gap) { Label = label; Mask = mask; Width = width; GapBefore = gap; }
        }

        /// <summary>
        /// First matrix row, with 12 cells: WASD at width 18, wider cells for longer captions such
        /// as SLIDE at 38 and PUNCH at 40.
        /// </summary>
        private static readonly MatrixCell[] RowMove =
        {
            new MatrixCell("W", TasButtons.Forward, 18, false),
            new MatrixCell("A", TasButtons.Left, 18, false),
            new MatrixCell("S", TasButtons.Back, 18, false),
            new MatrixCell("D", TasButtons.Right, 18, false),
            new MatrixCell("JUMP", TasButtons.Jump, 34, true),
            new MatrixCell("SLIDE", TasButtons.Slide, 38, false),
            new MatrixCell("DASH", TasButtons.Dash, 34, false),
            new MatrixCell("F1", TasButtons.Fire1, 22, true),
            new MatrixCell("F2", TasButtons.Fire2, 22, false),
            new MatrixCell("PUNCH", TasButtons.Punch, 40, false),
            new MatrixCell("WHIP", TasButtons.Whiplash, 34, false),
            new MatrixCell("STATS", TasButtons.Stats, 38, true)
        };

        /// <summary>
        /// Second matrix row, with 17 cells: six weapon slots, then gap-separated groups for fist
        /// changes, wheel and last-weapon switching, and variation selection.
        /// </summary>
        private static readonly MatrixCell[] RowWeapons =
        {
            new MatrixCell("1", TasButtons.Slot1, 18, false),
            new MatrixCell("2", TasButtons.Slot2, 18, false),
            new MatrixCell("3", TasButtons.Slot3, 18, false),
            new MatrixCell("4", TasButtons.Slot4, 18, false),
            new MatrixCell("5", TasButtons.Slot5, 18, false),
            new MatrixCell("6", TasButtons.Slot6, 18, false),
            new MatrixCell("FIST", TasButtons.FistChange, 30, true),
            new MatrixCell("FEED", TasButtons.FistFeedbacker, 30, false),
            new MatrixCell("KNUK", TasButtons.FistKnuckleblaster, 30, false),
            new MatrixCell("WHL+", TasButtons.WeaponNext, 32, true),
            new MatrixCell("WHL-", TasButtons.WeaponPrev, 32, false),
            new MatrixCell("LAST", TasButtons.WeaponLast, 32, false),
            new MatrixCell("VAR<", TasButtons.VariationPrev, 32, true),
            new MatrixCell("VAR>", TasButtons.VariationNext, 32, false),
            new MatrixCell("V1", TasButtons.Variant1, 20, false),
            new MatrixCell("V2", TasButtons.Variant2, 20, false),
            new MatrixCell("V3", TasButtons.Variant3, 20, false)
        };
        /// <summary>
        /// A titled block of shortcut help; each row comes from Shortcut with the key text and its
        /// description.
        /// </summary>
        private sealed class ShortcutGroup
        {
            public readonly string Name;
            /// <summary>
            /// Each inner array is one help row built by Shortcut.
            /// </summary>
            public readonly string[][] Rows;
            /// <summary>
            /// The callers pass one string[][] built with new[] { ... }; because that argument
            /// already has the params array type, C# uses it as Rows directly instead of wrapping
            /// it in another array.
            /// </summary>
            public ShortcutGroup(string name, params string[][] rows) { Name = name; Rows = rows; }
        }
        /// <summary>
        /// Seven help groups in display order (File, Edit, Navigate, Select, Comment, Indent,
        /// Other); this is text only, so changing a key binding in the editor means updating its
        /// row here to keep the help accurate.
        /// </summary>
        private static readonly ShortcutGroup[] ShortcutGroups = new[]
        {
            new ShortcutGroup("File", new[] { Shortcut("Ctrl+S", "Save the file (asks before overwriting)") }),
            new ShortcutGroup("Edit",
                new[] { Shortcut("Ctrl+Z", "Undo"), Shortcut("Ctrl+Y  /  Ctrl+Shift+Z", "Redo"),
                    Shortcut("Ctrl+X", "Cut selection (the whole line if nothing is selected)"), Shortcut("Ctrl+C", "Copy selection (the whole line if nothing is selected)"), Shortcut("Ctrl+V", "Paste"),
                    Shortcut("Ctrl+D", "Duplicate the selection, or the current line"),
                    Shortcut("Ctrl+Shift+L", "Delete the current line(s)"), Shortcut("Alt+Up  /  Alt+Down", "Move the current line(s) up or down"), Shortcut("Ctrl+Shift+Up  /  Down", "Move the current line(s) up or down (same as Alt+Up / Alt+Down)"), Shortcut("Ctrl+Enter", "Insert an empty line below and move to it"), Shortcut("Ctrl+Shift+Enter", "Insert an empty line above and move to it"),
                    Shortcut("Enter", "New line, keeps the indentation"), Shortcut("Backspace  /  Delete", "Delete a character (hold Ctrl for a whole word)") }),
            new ShortcutGroup("Navigate",
                new[] { Shortcut("Arrow keys", "Move the caret"), Shortcut("Ctrl+Left  /  Ctrl+Right", "Jump by word"), Shortcut("Home  /  End", "Start (first text, then column 1) / end of the line"), Shortcut("Ctrl+Home  /  Ctrl+End", "Start / end of the file"),
                    Shortcut("PageUp  /  PageDown", "Move one screen up / down"), Shortcut("Ctrl+G", "Go to line (type 12, or 12:5 for line and column)"),
                    Shortcut("Ctrl+F", "Find in file: Enter = next, Shift+Enter = previous, Esc = close the bar") }),
            new ShortcutGroup("Select",
                new[] { Shortcut("Shift + move keys", "Extend the selection"),
                    Shortcut("Ctrl+A", "Select everything"), Shortcut("Ctrl+L", "Select the current line (again: add the next line)"),
                    Shortcut("Double-click  /  Triple-click", "Select a word / a whole line") }),
            new ShortcutGroup("Comment",
                new[] { Shortcut("Ctrl+K", "Comment the selected line(s) with //"), Shortcut("Ctrl+Shift+K", "Uncomment the selected line(s)") }),
            new ShortcutGroup("Indent",
                new[] { Shortcut("Tab", "Indent the selected lines, or insert spaces up to the next stop"), Shortcut("Shift+Tab", "Outdent the selected lines") }),
            new ShortcutGroup("Other",
                new[] { Shortcut("Esc", "Close this window (or the Find / Go to bar); the text is never touched"),
                    Shortcut("Mouse wheel  /  Shift+wheel", "Scroll vertically / horizontally"), Shortcut("A-  /  A+ buttons", "Smaller / larger text") })
        };

        // ---- Overlays --------------------------------------------------------

        private static float _hudAlpha = 1f;
        /// <summary>
        /// Standard .NET fixed-point formats whose index equals the number of decimals; 12.3456
        /// formatted with "F2" gives "12.35", and with "F0" gives "12".
        /// </summary>
        private static readonly string[] DecimalFormats = new[] { "F0", "F1", "F2", "F3" };
        /// <summary>
        /// Stored corner names for the info panel, lined up by index with CornerLabels and
        /// CornerTips.
        /// </summary>
        private static readonly string[] CornerValues = new[] { "topleft", "topright", "bottomleft", "bottomright" };
        private static readonly string[] CornerLabels = new[] { "Top left", "Top right", "Bottom left", "Bottom right" };
        private static readonly string[] CornerTips = new[]
        {
            "Anchor the info panel to the top left corner.",
            "Anchor the info panel to the top right corner.",
            "Anchor the info panel to the bottom left corner.",
            "Anchor the info panel to the bottom right corner."
        };
        /// <summary>
        /// Stored speedometer modes; index 0 "horizontal" matches the label "Horizontal (XZ)" and
        /// its tip about speed along the ground plane.
        /// </summary>
        private static readonly string[] SpeedoModeValues = new[] { "horizontal", "total", "vertical" };
        private static readonly string[] SpeedoModeLabels = new[] { "Horizontal (XZ)", "Total (3D)", "Vertical (Y)" };
        private static readonly string[] SpeedoModeTips = new[]
        {
            "Speed along the ground plane only. What most speedrun tools show.",
            "Full 3D speed, including falling and rising.",
            "Only the up / down speed."
        };

        // ---- Colour palette (ULTRAKILL menus) -------------------------------

        private static readonly Color ColAccent = new Color32(255, 140, 60, 255);
        /// <summary>
        /// Accent, button and danger colours each come as a base, hover and pressed triplet, with
        /// hover lighter and pressed darker than the base.
        /// </summary>
        private static readonly Color ColAccentHover = new Color32(255, 163, 98, 255);
        private static readonly Color ColAccentPressed = new Color32(214, 108, 36, 255);
        /// <summary>
        /// Color32 channels run 0 to 255 and convert implicitly to Color's 0 to 1 range, so alpha
        /// 250 makes the window about 98% opaque, while every other colour here is fully opaque.
        /// </summary>
        private static readonly Color ColWindow = new Color32(22, 25, 31, 250);
        private static readonly Color ColHeader = new Color32(31, 35, 45, 255);
        private static readonly Color ColWindowBorder = new Color32(58, 66, 84, 255);
        private static readonly Color ColCard = new Color32(30, 34, 43, 255);
        private static readonly Color ColCardBorder = new Color32(46, 53, 67, 255);
        private static readonly Color ColButton = new Color32(46, 53, 68, 255);
        private static readonly Color ColButtonHover = new Color32(60, 69, 88, 255);
        private static readonly Color ColButtonPressed = new Color32(76, 88, 112, 255);
        /// <summary>
        /// Darker than the card and window shades, so input fields read as recessed.
        /// </summary>
        private static readonly Color ColField = new Color32(17, 20, 26, 255);
        private static readonly Color ColFieldBorder = new Color32(55, 63, 80, 255);
        /// <summary>
        /// Red set for destructive actions, kept apart from ColError, which is a lighter red.
        /// </summary>
        private static readonly Color ColDanger = new Color32(176, 58, 58, 255);
        private static readonly Color ColDangerHover = new Color32(206, 76, 76, 255);
        private static readonly Color ColDangerPressed = new Color32(146, 44, 44, 255);
        private static readonly Color ColText = new Color32(226, 231, 240, 255);
        private static readonly Color ColMuted = new Color32(146, 156, 175, 255);
        private static readonly Color ColError = new Color32(255, 125, 118, 255);
        private static readonly Color ColGood = new Color32(130, 214, 140, 255);

        // ---- Markers ---------------------------------------------------------

        private sealed class HitboxMarker
        {
            /// <summary>
            /// The collider this marker stands for.
            /// </summary>
            public Collider Collider;
            /// <summary>
            /// Flags the marker of the player's own collider so it can be told apart from the rest.
            /// </summary>
            public bool IsPlayer;
        }

        private sealed class TriggerMarker
        {
            /// <summary>
            /// The component the trigger collider was found with.
            /// </summary>
            public Component Owner;
            public Collider Collider;
            /// <summary>
            /// Starts empty rather than null, so a marker made without a label still holds a
            /// string.
            /// </summary>
            public string Label = string.Empty;
        }

        /// <summary>
        /// Ten component type names held as plain strings, so the compiler does not check that any
        /// of them exists.
        /// </summary>
        private static readonly string[] TriggerExtraTypeNames =
        {
            "ObjectActivator", "ActivateArena", "CheckPoint", "DoorOpener",
            "HurtZone", "DeathZone", "OutOfBounds", "PlayerActivator", "FinalPit", "SecretMissionPit"
        };

        /// <summary>
        /// Lowercase camera names, kept as strings.
        /// </summary>
        private static readonly string[] OverlayCameraNames = { "cam", "camera" };

        // edge and face lists for the wireframe cubes
        private static readonly int[] BoxEdges =
        {
            0,1, 2,3, 4,5, 6,7,
            0,2, 1,3, 4,6, 5,7,
            0,4, 1,5, 2,6, 3,7
        };

        /// <summary>
        /// Cube corners are numbered 0 to 7 with bit 0, bit 1 and bit 2 choosing the side on each
        /// of the three axes. Every BoxEdges pair differs in exactly one bit, which gives the 12
        /// edges. BoxFaces holds 6 quads of 4 corners, each quad sharing one fixed bit and listed
        /// in walking order: 0,2,6,4 all have bit 0 clear and step 0 to 2 to 6 to 4 along edges.
        /// </summary>
        private static readonly int[] BoxFaces =
        {
            0,2,6,4, 1,3,7,5,
            0,1,5,4, 2,3,7,6,
            0,1,3,2, 4,5,7,6
        };

        // ---- Bitmap font: atlas glyphs ---------------------------------------

        private struct AtlasGlyph
        {
            /// <summary>
            /// usable marks whether the glyph can be drawn; texCoords is the glyph's rectangle
            /// inside texture.
            /// </summary>
            public bool usable; public Texture texture; public Rect texCoords;
            /// <summary>
            /// Glyph metrics: bearingX and bearingY offset the glyph from the pen position, advance
            /// moves the pen on to the next glyph, and scale is stored alongside them.
            /// </summary>
            public float width, height, bearingX, bearingY, advance, scale;
        }
    }
}
