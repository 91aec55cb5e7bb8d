using System;
using System.Collections.Generic;
using System.Text;

namespace UltrakillTAS
{
    /// <summary>
    /// UKTAS script text buffer: the model the code editor panel draws and edits.
    ///
    /// Lines are plain strings; newlines are not stored. Indentation is spaces only, with a fixed
    /// tab width of <see cref="TabSize"/>. Every position (caret, anchor, edit start) is clamped to
    /// the buffer, so a position always names a real index and column <c>col</c> points at the
    /// character just after it — which keeps <see cref="GetLine"/> arguments valid without checks.
    ///
    /// All mutation goes through a single replace primitive that records an undo entry at once.
    /// Consecutive single characters typed (and runs of deletes) are merged into one entry when they
    /// are contiguous and recent, matching how editors coalesce typing into undo steps.
    /// </summary>
    public sealed class UktasTextBuffer
    {
        /// <summary>Width of a literal tab, and the step used to round column targets up to.</summary>
        public const int TabSize = 4;

        /// <summary>Maximum number of entries kept on the undo stack.</summary>
        private const int MaxUndo = 500;

        /// <summary>Window within which consecutive typing/deletion actions merge into one undo step, in milliseconds.</summary>
        private const int MergeWindowMs = 1200;

        /// <summary>Longest text an undo entry may accumulate before merging stops, so a held key cannot build unbounded entries.</summary>
        private const int MaxMergedLength = 80;

        /// <summary>An undo entry that does not merge with anything.</summary>
        private const int KindNone = 0;

        /// <summary>Typed characters, to be merged with the next contiguous one.</summary>
        private const int KindTyping = 1;

        /// <summary>Characters removed before the caret without an intervening move.</summary>
        private const int KindBackspace = 2;

        /// <summary>Characters removed after the caret without an intervening move.</summary>
        private const int KindDelete = 3;

        /// <summary>One reversible mutation, including the caret and selection on each side of it.</summary>
        private sealed class UndoEntry
        {
            /// <summary>
            /// Line and Col mark the edit's start, valid both before and after it. Removed is the
            /// text that was there and Inserted is what replaced it.
            /// </summary>
            public int Line;
            public int Col;
            public string Removed = string.Empty;
            public string Inserted = string.Empty;
            public int BeforeCaretLine;
            public int BeforeCaretCol;
            public int BeforeAnchorLine;
            public int BeforeAnchorCol;
            public int AfterCaretLine;
            public int AfterCaretCol;
            public int AfterAnchorLine;
            public int AfterAnchorCol;
            public int Kind;
            /// <summary>
            /// This holds the TickCount of the latest edit folded into the entry.
            /// </summary>
            public int Stamp;
        }

        /// <summary>
        /// _tokens runs parallel to _lines, with the same count and index, and a null slot means
        /// the line is not tokenized yet.
        /// </summary>
        private readonly List<string> _lines = new List<string>(1024);
        private readonly List<SyntaxSpan[]> _tokens = new List<SyntaxSpan[]>(1024);
        private readonly List<UndoEntry> _undo = new List<UndoEntry>();
        private readonly List<UndoEntry> _redo = new List<UndoEntry>();

        private int _caretLine;
        private int _caretCol;
        private int _anchorLine;
        private int _anchorCol;
        /// <summary>
        /// -1 means no remembered column, and the caret column is used instead.
        /// </summary>
        private int _wantCol = -1;
        private int _version;
        /// <summary>
        /// This is meaningful only through FramesLine, which rescans whenever it is dirty.
        /// </summary>
        private int _framesLine = -1;
        private bool _framesDirty = true;
        private int _maxLength;
        private bool _maxLengthDirty = true;

        /// <summary>Creates an empty buffer holding a single empty line.</summary>
        public UktasTextBuffer()
        {
            Reset(string.Empty);
        }

        /// <summary>Number of lines; always at least 1, because the buffer never holds zero lines.</summary>
        public int LineCount
        {
            get { return _lines.Count; }
        }

        /// <summary>Caret row, 0-based.</summary>
        public int CaretLine
        {
            get { return _caretLine; }
        }

        /// <summary>Caret column, 0-based; the caret sits just before the character at this index.</summary>
        public int CaretCol
        {
            get { return _caretCol; }
        }

        /// <summary>Anchor row of the selection; equals the caret when there is no selection.</summary>
        public int AnchorLine
        {
            get { return _anchorLine; }
        }

        /// <summary>Anchor column of the selection; equals the caret when there is no selection.</summary>
        public int AnchorCol
        {
            get { return _anchorCol; }
        }

        /// <summary>True when the anchor and the caret differ.</summary>
        public bool HasSelection
        {
            get { return _caretLine != _anchorLine || _caretCol != _anchorCol; }
        }

        /// <summary>True when the text changed since the last load or save.</summary>
        public bool Modified { get; private set; }

        /// <summary>True when there is something to undo.</summary>
        public bool CanUndo
        {
            get { return _undo.Count > 0; }
        }

        /// <summary>True when there is something to redo.</summary>
        public bool CanRedo
        {
            get { return _redo.Count > 0; }
        }

        /// <summary>Increases on every text change, and only then, so a view can cache per-line rendering against it.</summary>
        public int Version
        {
            get { return _version; }
        }

        /// <summary>The text of line <paramref name="index"/>, without its newline.</summary>
        public string GetLine(int index)
        {
            return _lines[index];
        }

        /// <summary>Length of the longest line, for sizing a horizontal scrollbar; never smaller than the longest line actually visible.</summary>
        public int MaxLineLength
        {
            get
            {
                if (_maxLengthDirty)
                {
                    int max = 0;
                    // This full scan runs only on the first read after a change.
                    for (int i = 0; i < _lines.Count; i++)
                        if (_lines[i].Length > max) max = _lines[i].Length;
                    _maxLength = max;
                    _maxLengthDirty = false;
                }

                return _maxLength;
            }
        }

        /// <summary>
        /// Row of the first <c>#frames</c> line, or <c>-1</c> before the script has declared its length.
        /// Rows at or past it tokenize as <see cref="SyntaxRole.Frame"/> instead of a command verb.
        /// </summary>
        public int FramesLine
        {
            get
            {
                if (_framesDirty)
                {
                    int found = -1;
                    for (int i = 0; i < _lines.Count; i++)
                    {
                        if (UktasSyntax.IsFramesLine(_lines[i]))
                        {
                            found = i;
                            break;
                        }
                    }

                    // A row's tokens depend on which side of the #frames row it sits, so moving
                    // that row invalidates the whole cache. If the row is unchanged, the cache is
                    // kept.
                    if (found != _framesLine)
                    {
                        _framesLine = found;
                        for (int i = 0; i < _tokens.Count; i++)
                            _tokens[i] = null;
                    }

                    _framesDirty = false;
                }

                return _framesLine;
            }
        }

        /// <summary>Token spans of line <paramref name="line"/>, computed on first use and cached until the line changes.</summary>
        public SyntaxSpan[] GetTokens(int line)
        {
            // FramesLine is read first because refreshing it can null every cached token row.
            // Reading the cache first could return spans built for the old #frames row.
            int frames = FramesLine;
            SyntaxSpan[] tokens = _tokens[line];
            if (tokens == null)
            {
                // Only rows strictly after the #frames row get the frame flag; the #frames row
                // itself tokenizes as an ordinary line.
                tokens = UktasSyntax.Tokenize(_lines[line], frames >= 0 && line > frames);
                _tokens[line] = tokens;
            }

            return tokens;
        }

        /// <summary>
        /// Replaces the whole text and clears undo history and the modified flag.
        /// CR LF and bare CR become LF, and tabs become <see cref="TabSize"/> spaces.
        /// </summary>
        public void SetText(string text)
        {
            Reset(text);
            Modified = false;
        }

        /// <summary>Rebuilds the line store and clears history; does not touch the modified flag.</summary>
        private void Reset(string text)
        {
            // CR LF must be replaced before lone CR. In the other order "a\r\nb" would become
            // "a\n\nb", with an extra blank line. Tabs become four spaces wherever they stand, not
            // spaces up to the next tab stop.
            string normalized = (text ?? string.Empty)
                .Replace("\r\n", "\n").Replace('\r', '\n')
                .Replace("\t", new string(' ', TabSize));

            _lines.Clear();
            _tokens.Clear();
            // Split always yields at least one element, so empty text gives one empty line and a
            // trailing newline gives a trailing empty line. "a\n" becomes ["a", ""], which GetText
            // joins back to "a\n".
            _lines.AddRange(normalized.Split('\n'));
            for (int i = 0; i < _lines.Count; i++)
                _tokens.Add(null);

            _undo.Clear();
            _redo.Clear();
            _caretLine = _caretCol = _anchorLine = _anchorCol = 0;
            _wantCol = -1;
            _framesDirty = true;
            _maxLengthDirty = true;
            _version++;
        }

        /// <summary>The whole text with lines joined by <paramref name="newline"/>.</summary>
        public string GetText(string newline)
        {
            return string.Join(newline, _lines.ToArray());
        }

        /// <summary>Marks the current state as saved without touching history.</summary>
        public void MarkSaved()
        {
            Modified = false;
        }

        /// <summary>
        /// The selection as an ordered range, caret before anchor when the caret is earlier.
        /// Returns false when it is empty.
        /// </summary>
        public bool GetSelection(out int startLine, out int startCol, out int endLine, out int endCol)
        {
            // The out values are filled even when there is no selection, and then both ends are
            // the caret. Paste, NewLine and Tab rely on this to get the insertion point without
            // checking the result.
            if (_caretLine < _anchorLine || (_caretLine == _anchorLine && _caretCol <= _anchorCol))
            {
                startLine = _caretLine;
                startCol = _caretCol;
                endLine = _anchorLine;
                endCol = _anchorCol;
            }
            else
            {
                startLine = _anchorLine;
                startCol = _anchorCol;
                endLine = _caretLine;
                endCol = _caretCol;
            }

            return HasSelection;
        }

        /// <summary>
        /// Moves the caret, clamping the position to the buffer. The anchor follows unless
        /// <paramref name="extend"/> is set, which grows or shrinks the selection instead.
        /// </summary>
        public void SetCaret(int line, int col, bool extend)
        {
            line = Clamp(line, 0, _lines.Count - 1);
            col = Clamp(col, 0, _lines[line].Length);
            _caretLine = line;
            _caretCol = col;
            if (!extend)
            {
                _anchorLine = line;
                _anchorCol = col;
            }

            // Any explicit move forgets the vertical column; only MoveVertical sets it again.
            _wantCol = -1;
        }

        /// <summary>Places both ends of the selection explicitly, for example when restoring one.</summary>
        public void SetSelection(int anchorLine, int anchorCol, int caretLine, int caretCol)
        {
            anchorLine = Clamp(anchorLine, 0, _lines.Count - 1);
            anchorCol = Clamp(anchorCol, 0, _lines[anchorLine].Length);
            caretLine = Clamp(caretLine, 0, _lines.Count - 1);
            caretCol = Clamp(caretCol, 0, _lines[caretLine].Length);
            _anchorLine = anchorLine;
            _anchorCol = anchorCol;
            _caretLine = caretLine;
            _caretCol = caretCol;
            _wantCol = -1;
        }

        /// <summary>Selects the whole buffer, leaving the caret at the end.</summary>
        public void SelectAll()
        {
            _anchorLine = 0;
            _anchorCol = 0;
            _caretLine = _lines.Count - 1;
            _caretCol = _lines[_caretLine].Length;
            _wantCol = -1;
        }

        /// <summary>
        /// Selects a whole line including its newline while a selection already covers whole lines,
        /// so repeated use grows the selection downward line by line.
        /// </summary>
        public void SelectLineExtend()
        {
            int s1, c1, e1, e2;
            // A whole-line selection starts and ends at column 0 and spans more than one row. Each
            // call moves the end one row down; at the last row it stops at the end of the text,
            // since no newline is left to take.
            if (GetSelection(out s1, out c1, out e1, out e2) && c1 == 0 && e2 == 0 && e1 > s1)
            {
                if (e1 + 1 < _lines.Count)
                    SetSelection(s1, 0, e1 + 1, 0);
                else
                    SetSelection(s1, 0, e1, _lines[e1].Length);
                return;
            }

            SelectLine(_caretLine);
        }

        /// <summary>
        /// Inserts an empty, indentation-matched line above (<paramref name="above"/> true) or below
        /// the caret and moves the caret onto it.
        /// </summary>
        public void InsertBlankLine(bool above)
        {
            int line = _caretLine;
            string source = _lines[line];
            int indent = 0;
            while (indent < source.Length && source[indent] == ' ') indent++;
            string blank = new string(' ', indent);

            if (above)
            {
                // The blank line and its newline go in at column 0, pushing the current line down.
                // Replace leaves the caret after that newline, so SetCaret moves it back onto the
                // new line.
                Replace(line, 0, line, 0, blank + "\n", KindNone);
                SetCaret(line, indent, false);
            }
            else
            {
                Replace(line, source.Length, line, source.Length, "\n" + blank, KindNone);
                SetCaret(line + 1, indent, false);
            }

            // This records the final caret so Redo puts it on the new line.
            SyncLastUndoAfter();
        }

        /// <summary>Selects <paramref name="line"/> entirely, including the part joining it to the line below.</summary>
        public void SelectLine(int line)
        {
            line = Clamp(line, 0, _lines.Count - 1);
            _anchorLine = line;
            _anchorCol = 0;
            // The last line has no newline to include, so the selection runs to the end of its
            // text.
            if (line + 1 < _lines.Count)
            {
                _caretLine = line + 1;
                _caretCol = 0;
            }
            else
            {
                _caretLine = line;
                _caretCol = _lines[line].Length;
            }

            _wantCol = -1;
        }

        /// <summary>
        /// Selects the word, or the contiguous run of identifier / punctuation characters, under the position.
        /// </summary>
        public void SelectWordAt(int line, int col)
        {
            line = Clamp(line, 0, _lines.Count - 1);
            string text = _lines[line];
            col = Clamp(col, 0, text.Length);

            int start = col;
            int end = col;
            if (text.Length > 0)
            {
                // At the end of a line the character before the position is probed, so clicking
                // past the text selects the last run. A run of spaces is selected like a word, and
                // on an empty line the selection stays empty.
                int probe = col < text.Length ? col : col - 1;
                int cls = CharClass(text[probe]);
                start = probe;
                end = probe + 1;
                while (start > 0 && CharClass(text[start - 1]) == cls) start--;
                while (end < text.Length && CharClass(text[end]) == cls) end++;
            }

            _anchorLine = line;
            _anchorCol = start;
            _caretLine = line;
            _caretCol = end;
            _wantCol = -1;
        }

        /// <summary>Text of the current selection with lines joined by <c>\n</c>; empty when there is none.</summary>
        public string GetSelectedText()
        {
            int sl, sc, el, ec;
            if (!GetSelection(out sl, out sc, out el, out ec)) return string.Empty;
            return RangeText(sl, sc, el, ec);
        }

        /// <summary>
        /// Moves the caret one step left, or to the start of the previous word when
        /// <paramref name="word"/> is set. Crossing a line boundary wraps to the end of that line.
        /// </summary>
        public void MoveLeft(bool extend, bool word)
        {
            if (!extend && HasSelection)
            {
                int sl, sc, el, ec;
                GetSelection(out sl, out sc, out el, out ec);
                SetCaret(sl, sc, false);
                return;
            }

            int line = _caretLine;
            int col = _caretCol;
            if (col == 0)
            {
                if (line > 0)
                {
                    line--;
                    col = _lines[line].Length;
                }
            }
            else if (word)
            {
                col = WordLeft(_lines[line], col);
            }
            else
            {
                col--;
            }

            SetCaret(line, col, extend);
        }

        /// <summary>Mirror of <see cref="MoveLeft"/>, crossing line boundaries forward.</summary>
        public void MoveRight(bool extend, bool word)
        {
            if (!extend && HasSelection)
            {
                int sl, sc, el, ec;
                GetSelection(out sl, out sc, out el, out ec);
                SetCaret(el, ec, false);
                return;
            }

            int line = _caretLine;
            int col = _caretCol;
            if (col >= _lines[line].Length)
            {
                if (line + 1 < _lines.Count)
                {
                    line++;
                    col = 0;
                }
            }
            else if (word)
            {
                col = WordRight(_lines[line], col);
            }
            else
            {
                col++;
            }

            SetCaret(line, col, extend);
        }

        /// <summary>
        /// Moves the caret up or down by whole lines (negative is up), keeping the remembered column
        /// horizontal so passing through short lines does not lose it.
        /// </summary>
        public void MoveVertical(int lines, bool extend)
        {
            // The remembered column survives short lines. Moving down from col 10 onto a
            // 3-character line gives col 3, and the next long enough line down gets col 10 again.
            int want = _wantCol >= 0 ? _wantCol : _caretCol;

            int line = _caretLine + lines;
            int col;
            // Moving above the first line goes to its start and below the last line to its end,
            // ignoring the remembered column.
            if (line < 0)
            {
                line = 0;
                col = 0;
            }
            else if (line >= _lines.Count)
            {
                line = _lines.Count - 1;
                col = _lines[line].Length;
            }
            else
            {
                col = Math.Min(want, _lines[line].Length);
            }

            SetCaret(line, col, extend);
            // This is set after SetCaret because SetCaret clears it.
            _wantCol = want;
        }

        /// <summary>
        /// Moves to just after the line's indentation; a further press goes to column 0. With
        /// <paramref name="document"/> set it jumps to the very start of the buffer instead.
        /// </summary>
        public void MoveHome(bool extend, bool document)
        {
            if (document)
            {
                SetCaret(0, 0, extend);
                return;
            }

            string text = _lines[_caretLine];
            int first = 0;
            while (first < text.Length && text[first] == ' ') first++;
            // On an unindented line first is 0, so the caret always goes to column 0.
            SetCaret(_caretLine, _caretCol == first ? 0 : first, extend);
        }

        /// <summary>Moves to the end of the line, or of the last line with <paramref name="document"/>.</summary>
        public void MoveEnd(bool extend, bool document)
        {
            if (document)
            {
                SetCaret(_lines.Count - 1, _lines[_lines.Count - 1].Length, extend);
                return;
            }

            SetCaret(_caretLine, _lines[_caretLine].Length, extend);
        }

        /// <summary>Inserts one character at the caret, replacing the selection, with undo merging into a typing run.</summary>
        public void TypeChar(char c)
        {
            if (c == '\t')
            {
                Tab(false);
                return;
            }

            // Characters below space, including newlines, are dropped; line breaks come through
            // NewLine.
            if (c < ' ') return;

            string text = c.ToString();
            int sl, sc, el, ec;
            // Overwriting a selection is an undo step of its own, and a typing run can start only
            // with the next character.
            if (GetSelection(out sl, out sc, out el, out ec))
                Replace(sl, sc, el, ec, text, KindNone);
            else
                Replace(_caretLine, _caretCol, _caretLine, _caretCol, text, KindTyping);
        }

        /// <summary>Inserts pasted text at the caret, replacing the selection, normalizing newlines and tabs; no effect on empty input.</summary>
        public void Paste(string text)
        {
            if (string.IsNullOrEmpty(text)) return;

            string normalized = text.Replace("\r\n", "\n").Replace('\r', '\n')
                .Replace("\t", new string(' ', TabSize));

            int sl, sc, el, ec;
            // With no selection both ends are the caret, so the text goes in there.
            GetSelection(out sl, out sc, out el, out ec);
            Replace(sl, sc, el, ec, normalized, KindNone);
        }

        /// <summary>Deletes the selection, else one character or one word before the caret, merging plain deletions with the previous backspace.</summary>
        public void Backspace(bool word)
        {
            int sl, sc, el, ec;
            if (GetSelection(out sl, out sc, out el, out ec))
            {
                Replace(sl, sc, el, ec, string.Empty, KindNone);
                return;
            }

            if (_caretCol > 0)
            {
                int col = word ? WordLeft(_lines[_caretLine], _caretCol) : _caretCol - 1;
                // Word deletions are separate undo steps; only single-character backspaces merge.
                Replace(_caretLine, col, _caretLine, _caretCol, string.Empty, word ? KindNone : KindBackspace);
            }
            else if (_caretLine > 0)
            {
                // At column 0 the newline before the line is removed, joining it to the previous
                // line. At the very start of the buffer nothing happens.
                Replace(_caretLine - 1, _lines[_caretLine - 1].Length, _caretLine, 0, string.Empty, KindNone);
            }
        }

        /// <summary>Deletes the selection, else one character or one word after the caret, merging plain deletions with the previous forward delete.</summary>
        public void Delete(bool word)
        {
            int sl, sc, el, ec;
            if (GetSelection(out sl, out sc, out el, out ec))
            {
                Replace(sl, sc, el, ec, string.Empty, KindNone);
                return;
            }

            string text = _lines[_caretLine];
            if (_caretCol < text.Length)
            {
                int col = word ? WordRight(text, _caretCol) : _caretCol + 1;
                Replace(_caretLine, _caretCol, _caretLine, col, string.Empty, word ? KindNone : KindDelete);
            }
            else if (_caretLine + 1 < _lines.Count)
            {
                // At the end of a line its newline is removed, pulling the next line up.
                Replace(_caretLine, text.Length, _caretLine + 1, 0, string.Empty, KindNone);
            }
        }

        /// <summary>
        /// Splits the line at the caret, replacing the selection, carrying over the line's leading
        /// indentation up to the caret.
        /// </summary>
        public void NewLine()
        {
            string text = _lines[_caretLine];
            int indent = 0;
            while (indent < text.Length && indent < _caretCol && text[indent] == ' ') indent++;

            int sl, sc, el, ec;
            GetSelection(out sl, out sc, out el, out ec);
            Replace(sl, sc, el, ec, "\n" + new string(' ', indent), KindNone);
        }

        /// <summary>
        /// Tab key: indents the spanned lines when more than one line is selected, otherwise inserts
        /// spaces up to the next column that is a multiple of <see cref="TabSize"/>, replacing the selection.
        /// </summary>
        public void Tab(bool shift)
        {
            int sl, sc, el, ec;
            bool selected = GetSelection(out sl, out sc, out el, out ec);
            // A selection that ends at column 0 does not count the line it ends on.
            bool multiLine = selected && LastSelectedLine(sl, el, ec) > sl;

            if (shift)
            {
                Outdent();
            }
            else if (multiLine)
            {
                Indent();
            }
            else
            {
                int col = selected ? sc : _caretCol;
                // This always inserts 1 to TabSize spaces: at col 6 two spaces reach col 8, and at
                // col 8 a full four reach col 12. With a selection the column is its start.
                Replace(sl, sc, el, ec, new string(' ', TabSize - col % TabSize), KindNone);
            }
        }

        /// <summary>Adds <c>// </c> at the front of every line the selection touches.</summary>
        public void CommentLines()
        {
            TransformLines(CommentOne);
        }

        /// <summary>Removes one <c>//</c> or <c>#</c> comment mark, with the space after it, where present.</summary>
        public void UncommentLines()
        {
            TransformLines(UncommentOne);
        }

        /// <summary>Indents every spanned line one tab width.</summary>
        private void Indent()
        {
            TransformLines(IndentOne);
        }

        /// <summary>Removes up to one tab width of leading spaces from every spanned line.</summary>
        private void Outdent()
        {
            TransformLines(OutdentOne);
        }

        /// <summary>Prefixes a comment mark unless the line is blank.</summary>
        private static string CommentOne(string line)
        {
            // The mark goes at column 0, before any indentation, and UncommentOne looks for it
            // after the indentation. So "    x" becomes "//     x" and then "    x" again.
            return line.Trim().Length == 0 ? line : "// " + line;
        }

        /// <summary>Strips one comment mark and a single following space (empty lines are left alone).</summary>
        private static string UncommentOne(string line)
        {
            int indent = 0;
            while (indent < line.Length && line[indent] == ' ') indent++;

            int mark = 0;
            if (string.CompareOrdinal(line, indent, "//", 0, 2) == 0) mark = 2;
            else if (indent < line.Length && line[indent] == '#') mark = 1;
            if (mark == 0) return line;

            int remove = mark;
            // Only one space after the mark is removed, so any further spaces stay.
            if (indent + remove < line.Length && line[indent + remove] == ' ') remove++;
            return line.Substring(0, indent) + line.Substring(indent + remove);
        }

        /// <summary>Prefixes one tab width of spaces.</summary>
        private static string IndentOne(string line)
        {
            // Empty lines stay empty, but lines holding only spaces are still indented.
            return line.Length == 0 ? line : new string(' ', TabSize) + line;
        }

        /// <summary>Removes a single leading tab width, or fewer when that is all there is.</summary>
        private static string OutdentOne(string line)
        {
            int strip = 0;
            while (strip < TabSize && strip < line.Length && line[strip] == ' ') strip++;
            return line.Substring(strip);
        }

        /// <summary>
        /// Last line a selection covers; a selection ending at column 0 stops above that line, so a
        /// down-selection of whole lines is not extended by the line below.
        /// </summary>
        private static int LastSelectedLine(int startLine, int endLine, int endCol)
        {
            return endLine > startLine && endCol == 0 ? endLine - 1 : endLine;
        }

        /// <summary>
        /// Runs <paramref name="transform"/> over every line the selection spans, replacing that
        /// range as one edit, and re-selects it. A selection ending at column 0 leaves the final
        /// line incomplete and is left out. Lines the transform does not change count for nothing,
        /// so an edit that turns out to change no text neither moves the caret nor adds an undo step.
        /// </summary>
        private void TransformLines(Func<string, string> transform)
        {
            int sl, sc, el, ec;
            bool selected = GetSelection(out sl, out sc, out el, out ec);
            int first = sl;
            int last = selected ? LastSelectedLine(sl, el, ec) : sl;

            StringBuilder before = new StringBuilder();
            StringBuilder after = new StringBuilder();
            for (int i = first; i <= last; i++)
            {
                string line = _lines[i];
                if (i > first) { before.Append('\n'); after.Append('\n'); }
                before.Append(line);
                after.Append(transform(line));
            }

            string oldText = before.ToString();
            string newText = after.ToString();
            if (oldText == newText) return;

            int caretCol = _caretCol;
            int caretLine = _caretLine;
            // Delta is taken before Replace, while the caret line still holds its old text.
            // Commenting adds 3, so caret col 5 becomes 8; outdenting 4 at caret col 2 gives -2,
            // which is clamped to 0.
            int delta = transform(_lines[caretLine]).Length - _lines[caretLine].Length;
            // The transforms never add or remove newlines, so the span keeps its line count and
            // first..last still name the same rows afterwards.
            Replace(first, 0, last, _lines[last].Length, newText, KindNone);
            if (selected)
                SetSelection(first, 0, last, _lines[last].Length);
            else
                SetCaret(caretLine, Math.Max(0, caretCol + delta), false);
            // This records the re-selected lines or the moved caret as the after-state, so Redo
            // restores them instead of a caret at the end of the block.
            SyncLastUndoAfter();
        }

        /// <summary>
        /// Inserts a copy of the selection right after it, or, with no selection, a copy of the
        /// current line below it with the caret moved onto the copy at the same column.
        /// </summary>
        public void Duplicate()
        {
            int sl, sc, el, ec;
            if (GetSelection(out sl, out sc, out el, out ec))
            {
                string selectedText = RangeText(sl, sc, el, ec);
                // The copy goes in at the selection end, and Replace then leaves the caret after
                // the copy with nothing selected.
                Replace(el, ec, el, ec, selectedText, KindNone);
                return;
            }

            string text = _lines[_caretLine];
            int caretCol = _caretCol;
            int caretLine = _caretLine;
            Replace(caretLine, text.Length, caretLine, text.Length, "\n" + text, KindNone);
            // The copy has the same length as the original, so the old column is valid on it.
            SetCaret(caretLine + 1, caretCol, false);
            SyncLastUndoAfter();
        }

        /// <summary>First and last line the selection covers, or the caret line when there is none.</summary>
        private void LineSpan(out int first, out int last)
        {
            int sl, sc, el, ec;
            bool selected = GetSelection(out sl, out sc, out el, out ec);
            first = sl;
            last = selected ? LastSelectedLine(sl, el, ec) : sl;
        }

        /// <summary>
        /// Moves the spanned lines one line up (negative <paramref name="direction"/>) or down,
        /// keeping the selection on them; returns false when they already touch that end of the buffer.
        /// </summary>
        public bool MoveLines(int direction)
        {
            int first, last;
            LineSpan(out first, out last);
            // At the buffer edge nothing changes and no undo entry is made.
            if (direction < 0 ? first == 0 : last == _lines.Count - 1) return false;

            int anchorLine = _anchorLine;
            int anchorCol = _anchorCol;
            int caretLine = _caretLine;
            int caretCol = _caretCol;
            int from = direction < 0 ? first - 1 : first;
            int to = direction < 0 ? last : last + 1;

            StringBuilder sb = new StringBuilder();
            if (direction < 0)
            {
                for (int i = first; i <= last; i++)
                    sb.Append(_lines[i]).Append('\n');
                sb.Append(_lines[first - 1]);
            }
            else
            {
                sb.Append(_lines[last + 1]).Append('\n');
                for (int i = first; i <= last; i++)
                {
                    sb.Append(_lines[i]);
                    if (i < last) sb.Append('\n');
                }
            }

            Replace(from, 0, to, _lines[to].Length, sb.ToString(), KindNone);
            // Every row moves exactly one line and keeps its text, so both ends shift by direction
            // with their columns unchanged.
            SetSelection(anchorLine + direction, anchorCol, caretLine + direction, caretCol);
            SyncLastUndoAfter();
            return true;
        }

        /// <summary>Removes the spanned lines entirely, keeping the caret column where the line allows it.</summary>
        public void DeleteLines()
        {
            int first, last;
            LineSpan(out first, out last);
            int caretCol = _caretCol;
            int version = _version;

            // Normally this removes through the start of the next line. For trailing lines it
            // removes the newline before them instead. With no line on either side it clears the
            // text and keeps one empty line.
            if (last + 1 < _lines.Count)
                Replace(first, 0, last + 1, 0, string.Empty, KindNone);
            else if (first > 0)
                Replace(first - 1, _lines[first - 1].Length, last, _lines[last].Length, string.Empty, KindNone);
            else
                Replace(0, 0, last, _lines[last].Length, string.Empty, KindNone);

            // The buffer shrank, so first may now lie past the end.
            int line = Math.Min(first, _lines.Count - 1);
            SetCaret(line, Math.Min(caretCol, _lines[line].Length), false);
            // Replace records nothing when the span is already empty, as when deleting the only
            // line while it is empty. Syncing then would overwrite the after-state of an older,
            // unrelated undo entry.
            if (_version != version)
                SyncLastUndoAfter();
        }

        /// <summary>
        /// Selects the next (or previous) occurrence of <paramref name="needle"/>, wrapping around the
        /// buffer. With <paramref name="stayOnCurrent"/> a forward search may match at the selection
        /// itself. Returns false for an empty or multi-line needle, or when nothing matches.
        /// </summary>
        public bool Find(string needle, bool forward, bool matchCase, bool stayOnCurrent)
        {
            if (string.IsNullOrEmpty(needle) || needle.IndexOf('\n') >= 0) return false;

            StringComparison comparison = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            int sl, sc, el, ec;
            GetSelection(out sl, out sc, out el, out ec);
            int count = _lines.Count;

            if (forward)
            {
                // Starting at the selection end steps past the current match. With stayOnCurrent
                // the search starts at the selection start, so that match can be found again.
                int line = stayOnCurrent ? sl : el;
                int col = stayOnCurrent ? sc : ec;
                // count + 1 passes visit the starting line twice, first from col and again from 0
                // after wrapping, so matches before the start column on that line are found last.
                for (int i = 0; i <= count; i++)
                {
                    string text = _lines[line];
                    int found = col <= text.Length ? text.IndexOf(needle, col, comparison) : -1;
                    if (found >= 0)
                    {
                        SetSelection(line, found, line, found + needle.Length);
                        return true;
                    }

                    line = (line + 1) % count;
                    col = 0;
                }
            }
            else
            {
                int line = sl;
                int col = sc;
                for (int i = 0; i <= count; i++)
                {
                    string text = _lines[line];
                    // Only the text before col is searched, so a backward match must end at or
                    // before the start of the selection.
                    int found = (col < text.Length ? text.Substring(0, col) : text).LastIndexOf(needle, comparison);
                    if (found >= 0)
                    {
                        SetSelection(line, found, line, found + needle.Length);
                        return true;
                    }

                    line = (line + count - 1) % count;
                    // Once the search moves to another line, that whole line is searched.
                    col = _lines[line].Length;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the selection, or the whole current line including its newline when there is no
        /// selection. With <paramref name="cut"/> they are also removed from this buffer, so a cut
        /// with no selection takes the line away rather than blanking it.
        /// </summary>
        public string CopyText(bool cut)
        {
            int sl, sc, el, ec;
            if (GetSelection(out sl, out sc, out el, out ec))
            {
                string text = RangeText(sl, sc, el, ec);
                if (cut) Replace(sl, sc, el, ec, string.Empty, KindNone);
                return text;
            }

            int line = _caretLine;
            // The result ends with a newline even on the last line, so pasting it inserts a whole
            // line.
            string whole = _lines[line] + "\n";
            if (cut)
            {
                // These are the same three cases as DeleteLines, so the buffer never drops to zero
                // lines.
                if (line + 1 < _lines.Count)
                    Replace(line, 0, line + 1, 0, string.Empty, KindNone);
                else if (line > 0)
                    Replace(line - 1, _lines[line - 1].Length, line, _lines[line].Length, string.Empty, KindNone);
                else
                    Replace(0, 0, 0, _lines[0].Length, string.Empty, KindNone);
            }

            return whole;
        }

        /// <summary>Undoes the most recent mutation, restoring text, caret and selection; returns false when the stack is empty.</summary>
        public bool Undo()
        {
            if (_undo.Count == 0) return false;

            UndoEntry entry = _undo[_undo.Count - 1];
            _undo.RemoveAt(_undo.Count - 1);

            int endLine, endCol;
            // entry.Line and Col are the edit's start in both the old and the new text, so the
            // inserted text begins there and EndOf finds where it stops.
            EndOf(entry.Line, entry.Col, entry.Inserted, out endLine, out endCol);
            int unusedLine, unusedCol;
            // ApplyRaw bypasses Replace, so undoing records no new entry and leaves the redo stack
            // to this method.
            ApplyRaw(entry.Line, entry.Col, endLine, endCol, entry.Removed, out unusedLine, out unusedCol);

            SetSelection(entry.BeforeAnchorLine, entry.BeforeAnchorCol,
                entry.BeforeCaretLine, entry.BeforeCaretCol);

            // Clearing the kind keeps an entry that moves between stacks from merging with the
            // next keystroke, because PushUndo only merges onto a top entry of the same non-None
            // kind.
            entry.Kind = KindNone;
            _redo.Add(entry);
            Modified = true;
            return true;
        }

        /// <summary>Re-applies the most recently undone mutation, restoring text, caret and selection; returns false when the stack is empty.</summary>
        public bool Redo()
        {
            if (_redo.Count == 0) return false;

            UndoEntry entry = _redo[_redo.Count - 1];
            _redo.RemoveAt(_redo.Count - 1);

            int endLine, endCol;
            // The removed text is measured from the same start, as it stands after the undo
            // restored it.
            EndOf(entry.Line, entry.Col, entry.Removed, out endLine, out endCol);
            int unusedLine, unusedCol;
            ApplyRaw(entry.Line, entry.Col, endLine, endCol, entry.Inserted, out unusedLine, out unusedCol);

            SetSelection(entry.AfterAnchorLine, entry.AfterAnchorCol,
                entry.AfterCaretLine, entry.AfterCaretCol);

            // A redone entry returns to the undo stack with no kind, so typing right after a redo
            // starts a new undo step instead of extending the old one.
            entry.Kind = KindNone;
            _undo.Add(entry);
            Modified = true;
            return true;
        }

        /// <summary>Re-reads the newest undo entry's after-caret after a follow-up transform, so undo lands where the edit does.</summary>
        private void SyncLastUndoAfter()
        {
            // This rewrites whichever entry is on top, so it belongs only after a Replace that
            // actually recorded one.
            if (_undo.Count == 0) return;
            UndoEntry entry = _undo[_undo.Count - 1];
            entry.AfterCaretLine = _caretLine;
            entry.AfterCaretCol = _caretCol;
            entry.AfterAnchorLine = _anchorLine;
            entry.AfterAnchorCol = _anchorCol;
        }

        /// <summary>
        /// The single mutation path. Replaces the text between the two points with
        /// <paramref name="text"/>, collapses the selection onto the end of the insertion, and
        /// records one undo entry merged with the previous one when <paramref name="kind"/> matches
        /// and the last edit is under the merge window old, no longer than that, and contiguous.
        /// </summary>
        private void Replace(int l1, int c1, int l2, int c2, string text, int kind)
        {
            // Callers may pass the two points in either order. After this swap (l1, c1) is never
            // after (l2, c2), which RangeText and ApplyRaw require.
            if (l1 > l2 || (l1 == l2 && c1 > c2))
            {
                int tl1 = l1, tc1 = c1;
                l1 = l2; c1 = c2; l2 = tl1; c2 = tc1;
            }

            // This is captured before ApplyRaw because afterwards the range holds the new text.
            string removed = RangeText(l1, c1, l2, c2);
            // An edit that neither removes nor inserts returns before anything changes: no undo
            // entry, no Version bump, redo history kept and Modified untouched.
            if (removed.Length == 0 && text.Length == 0) return;

            UndoEntry entry = new UndoEntry();
            entry.Line = l1;
            entry.Col = c1;
            entry.Removed = removed;
            entry.Inserted = text;
            entry.BeforeCaretLine = _caretLine;
            entry.BeforeCaretCol = _caretCol;
            entry.BeforeAnchorLine = _anchorLine;
            entry.BeforeAnchorCol = _anchorCol;
            entry.Kind = kind;
            // TickCount counts milliseconds and wraps. The difference taken in PushUndo stays
            // correct across the wrap under C#'s default unchecked arithmetic.
            entry.Stamp = Environment.TickCount;

            int endLine, endCol;
            ApplyRaw(l1, c1, l2, c2, text, out endLine, out endCol);

            _caretLine = _anchorLine = endLine;
            _caretCol = _anchorCol = endCol;
            _wantCol = -1;
            entry.AfterCaretLine = entry.AfterAnchorLine = endLine;
            entry.AfterCaretCol = entry.AfterAnchorCol = endCol;

            PushUndo(entry);
            // Any real edit, whether merged or not, discards redo history.
            _redo.Clear();
            Modified = true;
        }

        /// <summary>Adds <paramref name="entry"/> as a new undo step, or folds it into the previous one when its kind and the merge window allow it.</summary>
        private void PushUndo(UndoEntry entry)
        {
            if (entry.Kind != KindNone && _undo.Count > 0)
            {
                UndoEntry top = _undo[_undo.Count - 1];
                // Merging needs the same kind on top. Entries of KindNone never merge in either
                // direction.
                if (top.Kind == entry.Kind && entry.Stamp - top.Stamp < MergeWindowMs && TryMerge(top, entry))
                    return;
            }

            _undo.Add(entry);
            // At MaxUndo entries the oldest step is dropped, so the earliest edits can no longer
            // be undone.
            if (_undo.Count > MaxUndo) _undo.RemoveAt(0);
        }

        /// <summary>Folds <paramref name="entry"/> into <paramref name="top"/> when the two edits form one contiguous typing run, delete run, or backspace run; returns false otherwise.</summary>
        private static bool TryMerge(UndoEntry top, UndoEntry entry)
        {
            if (entry.Kind == KindTyping)
            {
                // Only extend a pure typing run on one line, and keep merged chunks bounded.
                if (top.Removed.Length != 0 || top.Inserted.IndexOf('\n') >= 0
                    || top.Inserted.Length >= MaxMergedLength) return false;
                // The new character must start where the run's insertion ends. A run at col 4
                // holding "ab" accepts the next character only at col 6, giving "abc".
                if (entry.Line != top.Line || entry.Col != top.Col + top.Inserted.Length) return false;
                top.Inserted += entry.Inserted;
            }
            else if (entry.Kind == KindBackspace)
            {
                // Holding backspace keeps stepping leftwards over the same erased text.
                if (top.Inserted.Length != 0 || entry.Removed.IndexOf('\n') >= 0
                    || top.Removed.Length >= MaxMergedLength) return false;
                // Each backspace ends where the previous one started. A run at col 5 holding "c"
                // takes a removal of "b" at col 4 (4 + 1 = 5), then starts at col 4 and holds
                // "bc".
                if (entry.Line != top.Line || entry.Col + entry.Removed.Length != top.Col) return false;
                top.Col = entry.Col;
                top.Removed = entry.Removed + top.Removed;
            }
            else if (entry.Kind == KindDelete)
            {
                if (top.Inserted.Length != 0 || entry.Removed.IndexOf('\n') >= 0
                    || top.Removed.Length >= MaxMergedLength) return false;
                // Forward delete leaves the caret in place, so every deletion in the run starts at
                // the same column: removing "x" and then "y" at col 3 gives "xy" at col 3.
                if (entry.Line != top.Line || entry.Col != top.Col) return false;
                top.Removed += entry.Removed;
            }
            else
            {
                return false;
            }

            // Only the after-state moves forward. The before-caret and selection stay those of the
            // first edit in the run, so one undo returns the caret to where the run began.
            top.AfterCaretLine = entry.AfterCaretLine;
            top.AfterCaretCol = entry.AfterCaretCol;
            top.AfterAnchorLine = entry.AfterAnchorLine;
            top.AfterAnchorCol = entry.AfterAnchorCol;
            // The merge window is measured from the latest keystroke, so steady typing keeps
            // merging until the merged text reaches MaxMergedLength.
            top.Stamp = entry.Stamp;
            return true;
        }

        /// <summary>The text in the given range, with lines joined by <c>\n</c>.</summary>
        private string RangeText(int l1, int c1, int l2, int c2)
        {
            // For example, over "abcd", "ef", "gh", the range (0, 2)–(2, 1) gives "cd\nef\ng".
            if (l1 == l2)
                return _lines[l1].Substring(c1, c2 - c1);

            StringBuilder sb = new StringBuilder();
            sb.Append(_lines[l1], c1, _lines[l1].Length - c1);
            for (int i = l1 + 1; i < l2; i++)
            {
                sb.Append('\n');
                sb.Append(_lines[i]);
            }

            sb.Append('\n');
            sb.Append(_lines[l2], 0, c2);
            return sb.ToString();
        }

        /// <summary>The position just after inserting <paramref name="text"/> at the given point.</summary>
        private static void EndOf(int line, int col, string text, out int endLine, out int endCol)
        {
            int newlines = 0;
            int lastNewline = -1;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '\n')
                {
                    newlines++;
                    lastNewline = i;
                }
            }

            if (newlines == 0)
            {
                endLine = line;
                endCol = col + text.Length;
            }
            else
            {
                endLine = line + newlines;
                // This counts the characters after the last newline. "ab\ncd" at (2, 5) ends at
                // (3, 2), while "xy" at (2, 5) ends at (2, 7).
                endCol = text.Length - lastNewline - 1;
            }
        }

        /// <summary>
        /// Replaces the raw text between the two points with <paramref name="text"/>, reporting where
        /// the insertion ends. Positions must be ordered; no selection or undo bookkeeping happens here.
        /// </summary>
        private void ApplyRaw(int l1, int c1, int l2, int c2, string text,
            out int endLine, out int endCol)
        {
            string head = _lines[l1].Substring(0, c1);
            string tail = _lines[l2].Substring(c2);

            // Split returns at least one piece, so empty text still leaves split[0] to receive
            // both head and tail, which joins the two lines of a multi-line removal.
            string[] split = text.Split('\n');
            split[0] = head + split[0];
            endLine = l1 + split.Length - 1;
            // endCol is read before the tail is appended, so it is the column just past the
            // inserted text: inserting "ab\ncd" at (2, 5) ends at (3, 2).
            endCol = split[split.Length - 1].Length;
            split[split.Length - 1] = split[split.Length - 1] + tail;

            // The rows l1..l2 collapse into split.Length rows. The token list is cut and refilled
            // by the same counts so it stays parallel to _lines, with null in the new slots.
            _lines.RemoveRange(l1, (l2 - l1) + 1);
            _lines.InsertRange(l1, split);

            _tokens.RemoveRange(l1, (l2 - l1) + 1);
            _tokens.InsertRange(l1, new SyntaxSpan[split.Length][]);

            _version++;
            _framesDirty = true;
            _maxLengthDirty = true;
        }

        /// <summary>Clamps <paramref name="value"/> into <c>[min, max]</c>.</summary>
        private static int Clamp(int value, int min, int max)
        {
            return value < min ? min : (value > max ? max : value);
        }

        /// <summary>
        /// Classifies a character for word jumps: 0 for blanks, 1 for letters, digits and
        /// underscore, 2 for punctuation and operators. A run only continues within a class.
        /// </summary>
        private static int CharClass(char c)
        {
            if (c == ' ' || c == '\t') return 0;
            if (char.IsLetterOrDigit(c) || c == '_') return 1;
            return 2;
        }

        /// <summary>
        /// Start of the previous word from <paramref name="col"/>: skip blanks, then skip the run of
        /// its class. Ctrl+Backspace and Ctrl+Left share this stop.
        /// </summary>
        private static int WordLeft(string text, int col)
        {
            int i = col;
            while (i > 0 && CharClass(text[i - 1]) == 0) i--;
            if (i > 0)
            {
                int cls = CharClass(text[i - 1]);
                while (i > 0 && CharClass(text[i - 1]) == cls) i--;
            }

            return i;
        }

        /// <summary>
        /// End of the next word from <paramref name="col"/>: skip the rest of the current run, then
        /// the blanks after it. Ctrl+Delete and Ctrl+Right share this stop.
        /// </summary>
        private static int WordRight(string text, int col)
        {
            int i = col;
            // In "foo bar", from col 0 this skips "foo" and the space and stops at 4, the start of
            // "bar". From col 3 only the space is skipped, which also gives 4.
            if (i < text.Length && CharClass(text[i]) != 0)
            {
                int cls = CharClass(text[i]);
                while (i < text.Length && CharClass(text[i]) == cls) i++;
            }

            while (i < text.Length && CharClass(text[i]) == 0) i++;
            return i;
        }
    }
}
