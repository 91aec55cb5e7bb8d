using System;
using System.Collections.Generic;
using UnityEngine;

namespace UltrakillTAS
{
    /// <summary>
    /// A plain text buffer for .uktas scripts: a list of lines plus an insertion caret (line / column)
    /// and an optional selection when the anchor differs. Everything the editor needs - typing,
    /// Enter, Backspace / Delete, Tab, the Home / End family, arrows with selection, clipboard text,
    /// Undo / Redo, Find / Replace, Select All - so the script can be written without an external
    /// editor. The text view wraps lines that are not comments at their ';' so every phase stays
    /// readable on screen, while the real line numbers shown in the gutter keep pointing at the
    /// actual script lines.
    /// </summary>
    public sealed class UktasTextBuffer
    {
        /// <summary>
        /// Never empty: the constructor, Clear, Load, Restore and ClampSelection all leave at least
        /// one line, so Lines[CaretLine] is a valid index once the caret is clamped.
        /// </summary>
        public List<string> Lines = new List<string>();
        public int CaretLine;
        public int CaretColumn;
        public int AnchorLine;
        public int AnchorColumn;
        public bool Modified;
        /// <summary>
        /// Bumped by every edit and by every caret or selection change, not only by text changes.
        /// The editor tab uses it to notice activity and to restart its syntax-check delay.
        /// </summary>
        public int Version;

        /// <summary>
        /// Each entry holds a full copy of all lines, so one undo step costs memory in proportion
        /// to the whole script.
        /// </summary>
        private readonly Stack<UndoState> _undoStack = new Stack<UndoState>();
        private readonly Stack<UndoState> _redoStack = new Stack<UndoState>();
        /// <summary>
        /// True while a run of edits shares one undo entry. Caret moves, selection changes and
        /// Restore clear it, so the next edit after any of them opens a new entry.
        /// </summary>
        private bool _inEdit;
        private int _editCaretLine;
        private int _editCaretColumn;

        private struct UndoState
        {
            public string[] Lines;
            public int CaretLine;
            public int CaretColumn;
            public int AnchorLine;
            public int AnchorColumn;
        }

        public UktasTextBuffer()
        {
            Lines.Add(string.Empty);
        }

        public bool HasSelection
        {
            // The anchor stays where a selection began and the caret moves; equal positions mean
            // there is no selection.
            get { return CaretLine != AnchorLine || CaretColumn != AnchorColumn; }
        }

        public int LineCount
        {
            get { return Lines.Count; }
        }

        public void Clear()
        {
            Lines.Clear();
            Lines.Add(string.Empty);
            CaretLine = CaretColumn = AnchorLine = AnchorColumn = 0;
            Modified = false;
            _undoStack.Clear();
            _redoStack.Clear();
            _inEdit = false;
            ++Version;
        }

        public void Load(string fileText)
        {
            Lines.Clear();
            // Null loads as a single empty line. "\r\n" is replaced before a lone '\r', so a
            // Windows line break becomes one '\n', not two.
            string text = fileText ?? string.Empty;
            // Keep a trailing empty line so the caret can sit on a fresh last line of the file.
            string[] split = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            foreach (string line in split)
            {
                Lines.Add(line);
            }
            // Loading resets the caret, the selection and both histories, so Undo cannot step back
            // into the previous file.
            CaretLine = CaretColumn = AnchorLine = AnchorColumn = 0;
            Modified = false;
            _undoStack.Clear();
            _redoStack.Clear();
            _inEdit = false;
            ++Version;
        }

        public string GetText()
        {
            // Always joined with '\n', so a file loaded with "\r\n" breaks is written back with
            // '\n' only. A trailing empty line from Load restores the final newline.
            return string.Join("\n", Lines);
        }

        public string GetSelectedText()
        {
            // Start always comes before end, whichever way the selection was made. With no
            // selection this returns an empty string.
            GetSelection(out int startLine, out int startColumn, out int endLine, out int endColumn);
            if (startLine == endLine)
            {
                return Lines[startLine].Substring(startColumn, endColumn - startColumn);
            }
            var builder = new System.Text.StringBuilder();
            builder.Append(Lines[startLine].Substring(startColumn));
            for (int line = startLine + 1; line < endLine; ++line)
            {
                builder.Append('\n').Append(Lines[line]);
            }
            builder.Append('\n').Append(Lines[endLine].Substring(0, endColumn));
            return builder.ToString();
        }

        // ------------------------------------------------------------------ undo / redo

        /// <summary>Start one undoable edit; safe to call repeatedly - only the first call of a
        /// run matters, so a fast typing burst becomes one undo step.</summary>
        public void BeginEdit()
        {
            // Only the first call of a run records a snapshot and clears the redo stack; later
            // calls only bump Version.
            if (!_inEdit)
            {
                _inEdit = true;
                _editCaretLine = CaretLine;
                _editCaretColumn = CaretColumn;
                // The snapshot is taken before the change, so Undo returns to the text as it was
                // when the run began.
                _undoStack.Push(CaptureUndo(_editCaretLine, _editCaretColumn));
                _redoStack.Clear();
                if (_undoStack.Count > 128)
                {
                    // Keep the history bounded; dropping the oldest states loses nothing that matters.
                    var kept = new UndoState[128];
                    UndoState[] all = _undoStack.ToArray(); // Top first -> oldest is last.
                    Array.Copy(all, 0, kept, 0, kept.Length);
                    _undoStack.Clear();
                    for (int index = kept.Length - 1; index >= 0; --index)
                    {
                        _undoStack.Push(kept[index]);
                    }
                }
            }
            ++Version;
        }

        private UndoState CaptureUndo(int caretLine, int caretColumn)
        {
            return new UndoState
            {
                Lines = Lines.ToArray(),
                CaretLine = caretLine,
                CaretColumn = caretColumn,
                AnchorLine = AnchorLine,
                AnchorColumn = AnchorColumn,
            };
        }

        private void Restore(UndoState state)
        {
            Lines.Clear();
            Lines.AddRange(state.Lines);
            // A snapshot with no lines is restored as one empty line, which keeps the never-empty
            // rule.
            if (Lines.Count == 0)
            {
                Lines.Add(string.Empty);
            }
            CaretLine = state.CaretLine;
            CaretColumn = state.CaretColumn;
            AnchorLine = state.AnchorLine;
            AnchorColumn = state.AnchorColumn;
            ClampSelection();
            // Restoring ends the current edit run, so typing after Undo starts a fresh undo entry.
            _inEdit = false;
            ++Version;
        }

        public void Undo()
        {
            if (_undoStack.Count == 0)
            {
                return;
            }
            // The present state goes onto the redo stack before restoring, so Redo can bring it
            // back. Redo mirrors this onto the undo stack.
            _redoStack.Push(CaptureUndo(CaretLine, CaretColumn));
            Restore(_undoStack.Pop());
        }

        public void Redo()
        {
            if (_redoStack.Count == 0)
            {
                return;
            }
            _undoStack.Push(CaptureUndo(CaretLine, CaretColumn));
            Restore(_redoStack.Pop());
        }

        // ------------------------------------------------------------------ editing

        public void InsertText(string text)
        {
            if (text == null)
            {
                return;
            }
            // Line breaks are normalised the same way as in Load, with "\r\n" first so it counts
            // as one break.
            text = text.Replace("\r\n", "\n").Replace('\r', '\n');
            if (text.Length == 0)
            {
                return;
            }
            // Any selection is deleted inside the same edit run, so one Undo brings back the
            // replaced text and removes the insertion.
            BeginEdit();
            if (HasSelection)
            {
                DeleteSelection();
            }
            string[] pieces = text.Split('\n');
            string line = Lines[CaretLine];
            string before = line.Substring(0, CaretColumn);
            string after = line.Substring(CaretColumn);
            // Example: inserting "ab\ncd" at column 2 of "xyz" leaves "xyab" and a new line "cdz",
            // with the caret one line down at column 2.
            if (pieces.Length == 1)
            {
                Lines[CaretLine] = before + pieces[0] + after;
                CaretColumn += pieces[0].Length;
            }
            else
            {
                Lines[CaretLine] = before + pieces[0];
                var extra = new List<string>();
                for (int index = 1; index < pieces.Length - 1; ++index)
                {
                    extra.Add(pieces[index]);
                }
                extra.Add(pieces[pieces.Length - 1] + after);
                Lines.InsertRange(CaretLine + 1, extra);
                CaretLine += pieces.Length - 1;
                CaretColumn = pieces[pieces.Length - 1].Length;
            }
            AnchorLine = CaretLine;
            AnchorColumn = CaretColumn;
            Modified = true;
            ++Version;
        }

        public void NewLine()
        {
            BeginEdit();
            if (HasSelection)
            {
                DeleteSelection();
            }
            string line = Lines[CaretLine];
            Lines[CaretLine] = line.Substring(0, CaretColumn);
            Lines.Insert(CaretLine + 1, line.Substring(CaretColumn));
            ++CaretLine;
            CaretColumn = 0;
            AnchorLine = CaretLine;
            AnchorColumn = CaretColumn;
            Modified = true;
            ++Version;
        }

        public void Backspace()
        {
            BeginEdit();
            if (HasSelection)
            {
                DeleteSelection();
                return;
            }
            if (CaretColumn > 0)
            {
                string line = Lines[CaretLine];
                Lines[CaretLine] = line.Substring(0, CaretColumn - 1) + line.Substring(CaretColumn);
                --CaretColumn;
            }
            else if (CaretLine > 0)
            {
                string current = Lines[CaretLine];
                CaretColumn = Lines[CaretLine - 1].Length;
                Lines[CaretLine - 1] += current;
                Lines.RemoveAt(CaretLine);
                --CaretLine;
            }
            AnchorLine = CaretLine;
            AnchorColumn = CaretColumn;
            Modified = true;
            ++Version;
        }

        public void Delete()
        {
            BeginEdit();
            if (HasSelection)
            {
                DeleteSelection();
                return;
            }
            // With no selection the anchor already equals the caret, and the caret does not move
            // here, so neither needs updating.
            string line = Lines[CaretLine];
            if (CaretColumn < line.Length)
            {
                Lines[CaretLine] = line.Substring(0, CaretColumn) + line.Substring(CaretColumn + 1);
            }
            else if (CaretLine < Lines.Count - 1)
            {
                // At the end of a line the next line is pulled up; on the last line nothing
                // changes.
                Lines[CaretLine] = line + Lines[CaretLine + 1];
                Lines.RemoveAt(CaretLine + 1);
            }
            Modified = true;
            ++Version;
        }

        /// <summary>Removes one "tab stop" (up to four spaces, or a tab) before the caret.</summary>
        public void BackspaceWord()
        {
            BeginEdit();
            if (HasSelection)
            {
                DeleteSelection();
                return;
            }
            // At column 0 this falls back to a plain Backspace, which joins the line with the one
            // above.
            if (CaretColumn == 0)
            {
                Backspace();
                return;
            }
            string line = Lines[CaretLine];
            int remove = 1;
            // Four spaces right before the caret go as one unit; anything else removes a single
            // character. Example: with the caret at column 6 of six spaces and "x", columns 2..5
            // are removed.
            if (CaretColumn >= 4 && line.Substring(CaretColumn - 4, 4) == "    ")
            {
                remove = 4;
            }
            Lines[CaretLine] = line.Substring(0, CaretColumn - remove) + line.Substring(CaretColumn);
            CaretColumn -= remove;
            AnchorLine = CaretLine;
            AnchorColumn = CaretColumn;
            Modified = true;
            ++Version;
        }

        /// <summary>Inserts four spaces, or indents every selected line separately.</summary>
        public void IndentSelection()
        {
            BeginEdit();
            const string Indent = "    ";
            if (!HasSelection)
            {
                // Without a selection the four spaces go in at the caret, not at the start of the
                // line.
                InsertText(Indent);
                return;
            }
            GetSelection(out int startLine, out int startColumn, out int endLine, out int endColumn);
            for (int line = startLine; line <= endLine; ++line)
            {
                Lines[line] = Indent + Lines[line];
            }
            // Caret and anchor both lie on indented lines, so both shift by four columns and the
            // selection keeps covering the same text.
            CaretColumn += Indent.Length;
            AnchorColumn += Indent.Length;
            Modified = true;
            ++Version;
        }

        /// <summary>Removes up to four leading spaces (or a leading tab) from every selected line.</summary>
        public void OutdentSelection()
        {
            BeginEdit();
            // With no selection, start and end are both the caret line, so only that line is
            // outdented.
            GetSelection(out int startLine, out int startColumn, out int endLine, out int endColumn);
            for (int line = startLine; line <= endLine; ++line)
            {
                string current = Lines[line];
                int remove = 0;
                // Counts up to four leading spaces. A leading tab is removed only when there are
                // no leading spaces.
                while (remove < 4 && remove < current.Length && current[remove] == ' ')
                {
                    ++remove;
                }
                if (remove == 0 && current.Length > 0 && current[0] == '\t')
                {
                    remove = 1;
                }
                if (remove > 0)
                {
                    Lines[line] = current.Substring(remove);
                    if (line == CaretLine)
                    {
                        // Caret and anchor move left by the amount removed from their own line,
                        // never below column 0.
                        CaretColumn = System.Math.Max(0, CaretColumn - remove);
                    }
                    if (line == AnchorLine)
                    {
                        AnchorColumn = System.Math.Max(0, AnchorColumn - remove);
                    }
                }
            }
            Modified = true;
            ++Version;
        }

        // ------------------------------------------------------------------ wrapping

        /// <summary>
        /// Splits a logical line into wrapped segments for the text view. Comments (';' at the
        /// start) and blank lines are never wrapped; other lines break at the last ';' that would
        /// fit, which is exactly where the engine splits a script command.
        /// </summary>
        public static List<int> WrapPoints(string line, int width)
        {
            var points = new List<int>();
            // No wrapping for widths under 16, for lines that already fit, or for comment lines
            // (first non-blank character ';'). The result is then just [0].
            if (width < 16 || line.Length <= width || line.TrimStart().StartsWith(";", StringComparison.Ordinal))
            {
                points.Add(0);
                return points;
            }
            int start = 0;
            points.Add(0);
            // The loop condition guarantees that more than width characters remain after start, so
            // windowEnd is a valid index.
            while (line.Length - start > width)
            {
                int windowEnd = start + width;
                int cut = -1;
                // The search stops 8 columns into the window (width is at least 16 here), so every
                // cut moves start forward by at least 9 and the loop always ends.
                for (int index = windowEnd; index >= start + Math.Min(8, width / 2); --index)
                {
                    if (line[index] == ';')
                    {
                        cut = index;
                        break;
                    }
                }
                if (cut < 0)
                {
                    cut = windowEnd; // no ';' nearby: hard wrap
                }
                else
                {
                    ++cut; // the wrapped line starts right after the ';'
                }
                // Example: width 20 and a 50-character line with ';' at columns 15 and 33 give
                // points 0, 16, 34. A ';' exactly at windowEnd makes that segment width+1
                // characters long.
                points.Add(cut);
                start = cut;
            }
            return points;
        }

        // ------------------------------------------------------------------ caret / selection

        public void GetSelection(out int startLine, out int startColumn, out int endLine, out int endColumn)
        {
            // True when the caret is at or before the anchor, that is, when the selection was made
            // backwards or is empty.
            bool snaps = (CaretLine < AnchorLine) || (CaretLine == AnchorLine && CaretColumn <= AnchorColumn);
            startLine = snaps ? CaretLine : AnchorLine;
            startColumn = snaps ? CaretColumn : AnchorColumn;
            endLine = snaps ? AnchorLine : CaretLine;
            endColumn = snaps ? AnchorColumn : CaretColumn;
        }

        public void Select(int startLine, int startColumn, int endLine, int endColumn)
        {
            // The anchor takes the start and the caret takes the end, so after Find the caret sits
            // at the end of the match.
            AnchorLine = startLine;
            AnchorColumn = startColumn;
            CaretLine = endLine;
            CaretColumn = endColumn;
            // Out-of-range values are clamped, so callers may pass line or column numbers past the
            // end.
            ClampSelection();
            _inEdit = false;
            ++Version;
        }

        public void SelectAll()
        {
            Select(0, 0, Lines.Count - 1, Lines[Lines.Count - 1].Length);
        }

        public void SetCaret(int line, int column, bool extendSelection)
        {
            CaretLine = line;
            CaretColumn = column;
            // Without extendSelection the anchor follows the caret, and any selection is dropped.
            if (!extendSelection)
            {
                AnchorLine = line;
                AnchorColumn = column;
            }
            ClampSelection();
            _inEdit = false;
            ++Version;
        }

        private void DeleteSelection()
        {
            GetSelection(out int startLine, out int startColumn, out int endLine, out int endColumn);
            if (startLine == endLine)
            {
                string line = Lines[startLine];
                Lines[startLine] = line.Substring(0, startColumn) + line.Substring(endColumn);
            }
            else
            {
                // The head of the start line and the tail of the end line are joined. Then every
                // line after the start, up to and including the end line, is removed.
                Lines[startLine] = Lines[startLine].Substring(0, startColumn) + Lines[endLine].Substring(endColumn);
                Lines.RemoveRange(startLine + 1, endLine - startLine);
            }
            CaretLine = AnchorLine = startLine;
            CaretColumn = AnchorColumn = startColumn;
        }

        public void ClampSelection()
        {
            if (Lines.Count == 0)
            {
                Lines.Add(string.Empty);
            }
            // Lines are clamped before columns, so each column bound comes from a line that
            // exists.
            CaretLine = Mathf.Clamp(CaretLine, 0, Lines.Count - 1);
            AnchorLine = Mathf.Clamp(AnchorLine, 0, Lines.Count - 1);
            CaretColumn = Mathf.Clamp(CaretColumn, 0, Lines[CaretLine].Length);
            AnchorColumn = Mathf.Clamp(AnchorColumn, 0, Lines[AnchorLine].Length);
        }

        // ------------------------------------------------------------------ Find

        /// <summary>
        /// Searches for <paramref name="text"/>. <paramref name="forward"/> starts at the end of
        /// the current selection, backwards at its start; with <paramref name="stayOnCurrent"/>
        /// the search starts where the selection begins, so it can also match the selected text
        /// itself (used while typing the query). Selects the match and returns true when found.
        /// </summary>
        public bool Find(string text, bool forward, bool matchCase, bool stayOnCurrent)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }
            GetSelection(out int startLine, out int startColumn, out int endLine, out int endColumn);
            // Without matchCase, both the query and each line are lowercased with the invariant
            // culture. The selected length comes from the original query.
            string comparedQuery = matchCase ? text : text.ToLowerInvariant();
            int line, column;
            if (forward)
            {
                // A plain forward search starts after the selection, so the current match is
                // skipped. stayOnCurrent starts at its beginning, so the match can be found again
                // as the query grows.
                line = stayOnCurrent ? startLine : endLine;
                column = stayOnCurrent ? startColumn : endColumn;
            }
            else
            {
                line = stayOnCurrent ? endLine : startLine;
                column = stayOnCurrent ? endColumn : startColumn;
            }
            if (forward)
            {
                // Lines.Count + 1 passes: after wrapping round, the starting line is searched once
                // more from column 0. This finds matches that lie before the start column.
                for (int checkedLines = 0; checkedLines <= Lines.Count; ++checkedLines)
                {
                    string hay = matchCase ? Lines[line] : Lines[line].ToLowerInvariant();
                    int pos = hay.IndexOf(comparedQuery, Mathf.Clamp(column, 0, hay.Length), StringComparison.Ordinal);
                    if (pos >= 0)
                    {
                        Select(line, pos, line, pos + text.Length);
                        return true;
                    }
                    line = line + 1 < Lines.Count ? line + 1 : 0;
                    column = 0;
                }
            }
            else
            {
                for (int checkedLines = 0; checkedLines <= Lines.Count; ++checkedLines)
                {
                    string hay = matchCase ? Lines[line] : Lines[line].ToLowerInvariant();
                    // At column 0, from is -1, so that line is skipped and the search continues
                    // from the end of the line above, wrapping round to the last line.
                    int from = Mathf.Clamp(column, 0, hay.Length) - 1;
                    int pos = from >= 0 ? hay.LastIndexOf(comparedQuery, from, StringComparison.Ordinal) : -1;
                    if (pos >= 0)
                    {
                        Select(line, pos, line, pos + text.Length);
                        return true;
                    }
                    line = line - 1 >= 0 ? line - 1 : Lines.Count - 1;
                    column = Lines[line].Length;
                }
            }
            return false;
        }

        /// <summary>Replaces the selection when it currently holds <paramref name="text"/>.</summary>
        public bool ReplaceSelection(string text, string replacement, bool matchCase)
        {
            if (!HasSelection)
            {
                return false;
            }
            string at = GetSelectedText();
            // Without matchCase the selection is compared ignoring case, so a match found by Find
            // still counts as the query.
            bool same = matchCase ? at == text : string.Equals(at, text, StringComparison.OrdinalIgnoreCase);
            if (!same)
            {
                return false;
            }
            // An empty replacement only deletes, because InsertText ignores empty text.
            BeginEdit();
            DeleteSelection();
            Modified = true;
            InsertText(replacement ?? string.Empty);
            return true;
        }

        /// <summary>Replaces every match; returns how many were replaced.</summary>
        public int ReplaceAll(string text, string replacement, bool matchCase)
        {
            // The first Find starts after the current selection, and each later one starts after
            // the inserted replacement. Find wraps round the end of the text.
            if (string.IsNullOrEmpty(text) || !Find(text, true, matchCase, false))
            {
                return 0;
            }
            BeginEdit();
            int count = 0;
            int total = CountMatches(text, matchCase);
            do
            {
                _inEdit = true;
                DeleteSelection();
                InsertText(replacement ?? string.Empty);
                ++count;
            }
            while (count < total && Find(text, true, matchCase, false));
            _inEdit = false;
            Modified = true;
            return count;
        }

        private int CountMatches(string text, bool matchCase)
        {
            string comparedQuery = matchCase ? text : text.ToLowerInvariant();
            int total = 0;
            foreach (string line in Lines)
            {
                string hay = matchCase ? line : line.ToLowerInvariant();
                for (int pos = hay.IndexOf(comparedQuery, StringComparison.Ordinal); pos >= 0;
                     pos = hay.IndexOf(comparedQuery, pos + comparedQuery.Length, StringComparison.Ordinal))
                {
                    ++total;
                }
            }
            return total;
        }
    }
}
