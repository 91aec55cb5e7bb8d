/*
 * Runs a small text editor in Unity's immediate-mode GUI on top of an UktasTextBuffer. Draw is
 * called for every GUI event. It reserves a layout rect and takes a keyboard control id. On input
 * events it routes mouse and key presses through HandleEvent and HandleKey into buffer edits and
 * scroll changes. Only on Repaint does it clamp the scroll, bring the caret into view and call
 * Paint. All caret, hit-test and paint positions come from the character width and line height
 * that EnsureStyle measures. Save, find and go-to keys only raise the public flags, which this
 * class never clears.
 */
using UnityEngine;

namespace UltrakillTAS;

/// <summary>
/// A small code editor drawn with immediate-mode GUI. It owns a text buffer and draws the selection,
/// caret, line numbers and every colored token itself. There is no line wrapping, and a fixed character
/// width keeps caret placement and hit testing to simple multiplications.
/// </summary>
public sealed class UktasEditorView
{
    public readonly UktasTextBuffer Buffer = new UktasTextBuffer();
    /// <summary>
    /// Set by Ctrl+S, Ctrl+F and Ctrl+G; nothing in this class resets them.
    /// </summary>
    public bool   SaveRequested;
    public bool   FindRequested;
    public bool   GoToRequested;
    public int    ErrorLine = -1;
    public int    FontSize  = 14;
    public Font   Font;

    /// <summary>
    /// _controlId stays 0 until the first Draw, so this is false before then.
    /// </summary>
    public bool HasFocus => _controlId != 0 && GUIUtility.keyboardControl == _controlId;

    /// <summary>
    /// The request is deferred because the control id only exists inside Draw; keyboardControl is
    /// assigned on the next non-Layout event.
    /// </summary>
    public void Focus() => _wantFocus = true;
    public void GoToLine(int line)
    {
	// Puts the caret at column 0 without extending a selection, the same flag a plain unshifted
	// click passes; scrolling happens at the next Repaint.
	Buffer.SetCaret(line, 0, false);
	_reveal = true;
    }

    public void ScrollToCaret() => _reveal = true;

    public string StatusText()
    {
	// Buffer positions are zero-based, so one is added for display.
	string s = $"Ln {Buffer.CaretLine + 1}, Col {Buffer.CaretCol + 1}   |   {Buffer.LineCount} lines";
	if (Buffer.HasSelection)
	    s += $"   |   {Buffer.GetSelectedText().Length} selected";
	return s;
    }

    /// <summary>
    /// SbWidth is the scrollbar thickness, TextPad the gap between gutter and text, and LineGap the
    /// extra pixels added to each measured line height.
    /// </summary>
    const float SbWidth   = 14f;
    const float TextPad   = 8f;
    const float LineGap   = 3f;

    // Styles need a live GUI context, hence built on demand (tracking skin and font).
    GUIStyle _textStyle;
    GUIStyle _numberStyle;
    GUISkin  _styleSkin;
    Font     _styleFont;
    int      _styleSize;

    float  _scrollX;
    float  _scrollY;
    /// <summary>
    /// Fallback metrics used until EnsureStyle measures the real font.
    /// </summary>
    float  _charW    = 8f;
    float  _lineH    = 18f;
    /// <summary>
    /// Height of the text area at the last Repaint, used to size PageUp and PageDown.
    /// </summary>
    float  _viewH    = 300f;
    int    _controlId;
    bool   _wantFocus;
    bool   _reveal;
    bool   _dragging;
    /// <summary>
    /// Real time of the last input, which keeps the caret solid while typing.
    /// </summary>
    float  _lastInput;
    readonly GUIContent _measure = new GUIContent();

    static readonly Color BackColor          = new Color32(27, 31, 39, 255);
    static readonly Color GutterColor         = new Color32(22, 25, 32, 255);
    static readonly Color GutterLineColor     = new Color32(45, 51, 64, 255);
    static readonly Color CurrentLineColor    = new Color32(35, 41, 54, 255);
    static readonly Color SelectionColor      = new Color32(97, 175, 239, 90);
    static readonly Color CaretColor          = new Color32(255, 196, 77, 255);
    static readonly Color LineNumberColor     = new Color32(88, 97, 116, 255);
    static readonly Color LineNumberActiveColor = new Color32(200, 207, 220, 255);
    static readonly Color ErrorBackColor      = new Color32(90, 32, 36, 120);
    static readonly Color ErrorColor          = new Color32(255, 102, 102, 255);

    /// <summary>
    /// Indexed directly by SyntaxSpan.Kind, so the order must match the kind constants 0 to 12 in
    /// UktasSyntax.
    /// </summary>
    static readonly Color[] KindColors =
    {
	new Color32(216, 222, 233, 255),  //Plain
	new Color32(107, 118, 140, 255),  //Comment
	new Color32(209, 154, 102, 255),  //Number
	new Color32(86, 182, 194, 255),   //HeaderKey
	new Color32(229, 192, 123, 255),  //Value
	new Color32(97, 175, 239, 255),   //Command
	new Color32(224, 108, 117, 255),  //Special
	new Color32(152, 195, 121, 255),  //Modifier
	new Color32(120, 132, 158, 255),  //Pipe
	new Color32(62, 71, 90, 255),     //Dim
	new Color32(198, 120, 221, 255),  //Autofunc
	new Color32(152, 195, 121, 255),  //Move
	new Color32(240, 150, 100, 255),  //Action
    };

    void EnsureStyle()
    {
	// Styles are rebuilt when the skin, font object or size changes; skin and font are compared by
	// reference.
	if (_textStyle != null && ReferenceEquals(_styleSkin, GUI.skin) && ReferenceEquals(_styleFont, Font) && _styleSize == FontSize)
	    return;
	_styleSkin = GUI.skin;
	_styleFont = Font;
	_styleSize = FontSize;

	_textStyle = new GUIStyle(GUI.skin.label);
	_textStyle.padding  = new RectOffset(0, 0, 0, 0);
	_textStyle.margin   = new RectOffset(0, 0, 0, 0);
	_textStyle.wordWrap = false;
	_textStyle.richText = false;
	_textStyle.clipping = TextClipping.Overflow;
	_textStyle.alignment = TextAnchor.UpperLeft;
	_textStyle.fontStyle = FontStyle.Normal;
	_textStyle.font      = Font;
	_textStyle.fontSize  = FontSize;
	_textStyle.normal.textColor = Color.white;

	_numberStyle = new GUIStyle(_textStyle);
	_numberStyle.alignment = TextAnchor.UpperRight;

	// Forty wide glyphs are measured and divided to average out rounding: 320 px gives 8 px per
	// character. A result of 1 or less falls back to 8.
	_measure.text = new string('M', 40);
	float w = _textStyle.CalcSize(_measure).x / 40f;
	_charW = w > 1f ? w : 8f;
	_measure.text = "Mg|";
	// "Mg|" covers both ascenders and descenders; a height of 15.2 becomes 16 + 3 = 19.
	_lineH = Mathf.Ceil(_textStyle.CalcSize(_measure).y) + LineGap;
    }

    static void Fill(Rect rect, Color color)
    {
	Color old = GUI.color;
	GUI.color = color;
	GUI.DrawTexture(rect, Texture2D.whiteTexture);
	GUI.color = old;
    }

    float GutterWidth()
    {
	// Room for at least three digits plus padding: 1234 lines gives 4 * 8 = 32, rounded up, + 22 =
	// 54 px.
	return Mathf.Ceil(Mathf.Max(3, Buffer.LineCount.ToString().Length) * _charW) + 22f;
    }

    public void Draw(float minHeight)
    {
	EnsureStyle();
	Event e = Event.current;

	Rect outer = GUILayoutUtility.GetRect(GUIContent.none, GUIStyle.none, GUILayout.MinHeight(minHeight), GUILayout.ExpandHeight(true), GUILayout.ExpandWidth(true));
	// Control ids stay stable only if this is requested in the same order on every event.
	_controlId = GUIUtility.GetControlID(FocusType.Keyboard, outer);

	// The text area leaves SbWidth on the right and bottom for the scrollbars and never shrinks
	// below 10 px.
	Rect  textRect = new Rect(outer.x, outer.y, Mathf.Max(10f, outer.width - SbWidth), Mathf.Max(10f, outer.height - SbWidth));
	Rect  vRect    = new Rect(outer.xMax - SbWidth, outer.y, SbWidth, textRect.height);
	Rect  hRect    = new Rect(outer.x, outer.yMax - SbWidth, textRect.width, SbWidth);

	float gutter    = GutterWidth();
	// Two extra lines let the last line scroll up from the bottom edge; the width gets 60 px of
	// slack.
	float contentH  = Buffer.LineCount * _lineH + _lineH * 2f;
	float contentW  = Buffer.MaxLineLength * _charW + 60f;
	float viewW     = textRect.width - gutter - TextPad;

	// Focus is not set during Layout so it lands on the id used for input.
	if (_wantFocus && e.type != EventType.Layout)
	{
	    _wantFocus = false;
	    GUIUtility.keyboardControl = _controlId;
	}

	// Input is handled on every event except Layout and Repaint.
	if (e.type != EventType.Layout && e.type != EventType.Repaint)
	    HandleEvent(e, textRect, outer, gutter);

	float thumbY = Mathf.Min(textRect.height, Mathf.Max(1f, contentH));
	float thumbX = Mathf.Min(viewW, Mathf.Max(1f, contentW));

	float newY = GUI.VerticalScrollbar(vRect, _scrollY, thumbY, 0f, Mathf.Max(contentH, textRect.height));
	float newX = GUI.HorizontalScrollbar(hRect, _scrollX, thumbX, 0f, Mathf.Max(contentW, viewW));
	// Scrollbar results are adopted only on input events, so Layout and Repaint passes cannot
	// overwrite scrolling done elsewhere.
	if (e.type != EventType.Layout && e.type != EventType.Repaint)
	{
	    _scrollY = newY;
	    _scrollX = newX;
	}

	// Everything below runs only on Repaint.
	if (e.type != EventType.Repaint)
	    return;

	_viewH = textRect.height;
	if (_reveal)
	{
	    _reveal = false;
	    Reveal(viewW, textRect.height);
	}
	// Scroll wheel only clamps at zero; the upper bound is applied here.
	_scrollY = Mathf.Clamp(_scrollY, 0f, Mathf.Max(0f, contentH - textRect.height));
	_scrollX = Mathf.Clamp(_scrollX, 0f, Mathf.Max(0f, contentW - viewW));

	Paint(textRect, gutter);
    }

    // Scroll just enough to bring the caret back in view.
    void Reveal(float viewW, float viewH)
    {
	float y = Buffer.CaretLine * _lineH;
	if (y < _scrollY)
	    _scrollY = y;
	else if (y + _lineH > _scrollY + viewH)
	    _scrollY = y + _lineH - viewH;

	// Horizontal reveal leaves 40 px of margin so nearby text stays visible.
	float x = Buffer.CaretCol * _charW;
	if (x < _scrollX)
	    _scrollX = Mathf.Max(0f, x - 40f);
	else if (x + _charW > _scrollX + viewW)
	    _scrollX = x + _charW - viewW + 40f;
    }

    // Line and column under a mouse position, clamped onto the text.
    void PositionAt(Vector2 mouse, Rect textRect, float gutter, out int line, out int col)
    {
	float y = mouse.y - textRect.y + _scrollY;
	// Line is floored but column is rounded, so a click past the middle of a character lands after
	// it: x = 27 at 8 px gives 3, x = 29 gives 4.
	line = Mathf.Clamp((int)Mathf.Floor(y / _lineH), 0, Buffer.LineCount - 1);
	float x = mouse.x - textRect.x - gutter - TextPad + _scrollX;
	col = Mathf.Clamp((int)Mathf.Round(x / _charW), 0, Buffer.GetLine(line).Length);
    }

    void HandleEvent(Event e, Rect textRect, Rect outer, float gutter)
    {
	switch (e.GetTypeForControl(_controlId))
	{
	    case EventType.MouseDown:
		if (e.button == 0 && textRect.Contains(e.mousePosition))
		{
		    GUIUtility.keyboardControl = _controlId;
		    GUIUtility.hotControl = _controlId;
		    PositionAt(e.mousePosition, textRect, gutter, out int line, out int col);
		    _dragging = false;
		    // Triple click selects the line and double click the word; only a single click, with
		    // Shift extending, starts a drag selection.
		    if (e.clickCount >= 3)
			Buffer.SelectLine(line);
		    else if (e.clickCount == 2)
			Buffer.SelectWordAt(line, col);
		    else
		    {
			Buffer.SetCaret(line, col, e.shift);
			_dragging = true;
		    }
		    Touch();
		    e.Use();
		}
		else if (GUIUtility.keyboardControl == _controlId && !outer.Contains(e.mousePosition))
		    GUIUtility.keyboardControl = 0;
		break;

	    case EventType.MouseDrag:
		// Drag only extends a selection begun by a single click inside this control.
		if (GUIUtility.hotControl == _controlId && _dragging)
		{
		    PositionAt(e.mousePosition, textRect, gutter, out int line, out int col);
		    Buffer.SetCaret(line, col, true);
		    Touch();
		    e.Use();
		}
		break;

	    case EventType.MouseUp:
		if (GUIUtility.hotControl == _controlId)
		{
		    GUIUtility.hotControl = 0;
		    _dragging = false;
		    e.Use();
		}
		break;

	    case EventType.ScrollWheel:
		if (outer.Contains(e.mousePosition))
		{
		    // Shift turns the wheel into horizontal scrolling of 3 characters per step; otherwise
		    // it scrolls 1.5 lines per step.
		    if (e.shift)
			_scrollX = Mathf.Max(0f, _scrollX + e.delta.y * _charW * 3f);
		    else
			_scrollY = Mathf.Max(0f, _scrollY + e.delta.y * _lineH * 1.5f);
		    e.Use();
		}
		break;

	    case EventType.KeyDown:
		// The event is consumed only if a handler used the key, so other controls still get
		// unhandled keys.
		if (GUIUtility.keyboardControl == _controlId && HandleKey(e))
		    e.Use();
		break;
	}
    }

    void Touch()
    {
	_reveal = true;
	_lastInput = TimeController.RealTime;
    }

    bool HandleKey(Event e)
    {
	// Command counts as Control so macOS shortcuts work.
	bool ctrl  = e.control || e.command;
	bool shift = e.shift;
	bool alt   = e.alt;
	KeyCode key = e.keyCode;
	bool used  = false;

	// Control and Alt chords are tried first. Anything they leave, including every Ctrl+Alt chord,
	// falls through to navigation, which receives ctrl as its word-wise flag.
	if (ctrl && !alt)
	    used = HandleControlKey(key, shift);
	else if (alt && !ctrl)
	    used = HandleAltKey(key);

	if (!used)
	    used = HandleNavigationKey(key, ctrl, shift);

	if (!used)
	{
	    char c = e.character;
	    // Only printable characters other than DEL are typed, and not while Control is held alone,
	    // so unhandled Ctrl chords insert nothing.
	    if (c >= ' ' && c != '\u007f' && (!ctrl || alt))
	    {
		Buffer.TypeChar(c);
		used = true;
	    }
	}

	if (used)
	    Touch();
	return used;
    }

    bool HandleControlKey(KeyCode key, bool shift)
    {
	switch (key)
	{
	    case KeyCode.A: Buffer.SelectAll(); return true;
	    case KeyCode.C: GUIUtility.systemCopyBuffer = Buffer.CopyText(false); return true;
	    case KeyCode.X: GUIUtility.systemCopyBuffer = Buffer.CopyText(true); return true;
	    case KeyCode.V: Buffer.Paste(GUIUtility.systemCopyBuffer); return true;
	    // Ctrl+Z undoes; Ctrl+Shift+Z and Ctrl+Y redo.
	    case KeyCode.Z: if (shift) Buffer.Redo(); else Buffer.Undo(); return true;
	    case KeyCode.Y: Buffer.Redo(); return true;
	    case KeyCode.S: SaveRequested = true; return true;
	    case KeyCode.K: if (shift) Buffer.UncommentLines(); else Buffer.CommentLines(); return true;
	    case KeyCode.D: Buffer.Duplicate(); return true;
	    case KeyCode.L: if (shift) Buffer.DeleteLines(); else Buffer.SelectLineExtend(); return true;
	    case KeyCode.Return:
	    // Ctrl+Enter inserts a blank line, with shift passed through; plain Enter is handled as a
	    // newline in navigation.
	    case KeyCode.KeypadEnter: Buffer.InsertBlankLine(shift); return true;
	    case KeyCode.G: GoToRequested = true; return true;
	    case KeyCode.F: FindRequested = true; return true;
	    // Only with Shift do Ctrl+Up and Ctrl+Down move lines; without it they fall through to
	    // caret movement.
	    case KeyCode.UpArrow when shift: Buffer.MoveLines(-1); return true;
	    case KeyCode.DownArrow when shift: Buffer.MoveLines(1); return true;
	}
	return false;
    }

    bool HandleAltKey(KeyCode key)
    {
	switch (key)
	{
	    case KeyCode.UpArrow: Buffer.MoveLines(-1); return true;
	    case KeyCode.DownArrow: Buffer.MoveLines(1); return true;
	}
	return false;
    }

    bool HandleNavigationKey(KeyCode key, bool ctrl, bool shift)
    {
	// A page is the visible line count minus one, at least 1: 300 / 19 = 15 lines gives 14.
	int page = Mathf.Max(1, (int)(_viewH / _lineH) - 1);
	switch (key)
	{
	    case KeyCode.LeftArrow: Buffer.MoveLeft(shift, ctrl); return true;
	    case KeyCode.RightArrow: Buffer.MoveRight(shift, ctrl); return true;
	    case KeyCode.UpArrow: Buffer.MoveVertical(-1, shift); return true;
	    case KeyCode.DownArrow: Buffer.MoveVertical(1, shift); return true;
	    case KeyCode.PageUp: Buffer.MoveVertical(-page, shift); return true;
	    case KeyCode.PageDown: Buffer.MoveVertical(page, shift); return true;
	    case KeyCode.Home: Buffer.MoveHome(shift, ctrl); return true;
	    case KeyCode.End: Buffer.MoveEnd(shift, ctrl); return true;
	    case KeyCode.Backspace: Buffer.Backspace(ctrl); return true;
	    case KeyCode.Delete: Buffer.Delete(ctrl); return true;
	    case KeyCode.Return:
	    case KeyCode.KeypadEnter: Buffer.NewLine(); return true;
	    case KeyCode.Tab: Buffer.Tab(shift); return true;
	}
	return false;
    }

    // Text, selection and caret first, then the gutter on top.
    void Paint(Rect textRect, float gutter)
    {
	// The group makes all coordinates below relative to the text area and clips drawing to it.
	GUI.BeginGroup(textRect);
	float viewW = textRect.width;
	float viewH = textRect.height;

	Fill(new Rect(0, 0, viewW, viewH), BackColor);

	int total = Buffer.LineCount;
	int first = Mathf.Max(0, (int)(_scrollY / _lineH));
	// Only visible lines are drawn; last is clamped so a short buffer is not read past its end.
	int last  = Mathf.Min(total - 1, (int)((_scrollY + viewH) / _lineH));

	float x0 = gutter + TextPad - _scrollX;

	bool hasSel = Buffer.GetSelection(out int selL1, out int selC1, out int selL2, out int selC2);
	Color old = GUI.color;

	for (int line = first; line <= last; line++)
	{
	    float y   = line * _lineH - _scrollY;
	    string s  = Buffer.GetLine(line);

	    // The error background wins over the current-line highlight, which is shown only when
	    // nothing is selected.
	    if (line == ErrorLine)
		Fill(new Rect(gutter, y, viewW - gutter, _lineH), ErrorBackColor);
	    else if (!hasSel && line == Buffer.CaretLine)
		Fill(new Rect(gutter, y, viewW - gutter, _lineH), CurrentLineColor);

	    if (hasSel && line >= selL1 && line <= selL2)
	    {
		int a = line == selL1 ? selC1 : 0;
		int b = line == selL2 ? selC2 : s.Length + 1;
		if (b > a)
		    Fill(new Rect(x0 + a * _charW, y, (b - a) * _charW, _lineH), SelectionColor);
	    }

	    SyntaxSpan[] spans = Buffer.GetTokens(line);
	    for (int i = 0; i < spans.Length; i++)
	    {
		float px = x0 + spans[i].Start * _charW;
		float pw = spans[i].Length * _charW;
		if (px + pw < gutter || px > viewW)
		    continue; //Scrolled out of view.
		GUI.color = KindColors[spans[i].Kind];
		// The label rect is two characters wider than the span so glyphs at its edge are not
		// clipped.
		GUI.Label(new Rect(px, y, pw + _charW * 2f, _lineH), spans[i].Text, _textStyle);
	    }

	    if (line == ErrorLine)
		Fill(new Rect(x0, y + _lineH - 2f, Mathf.Max(s.Length, 1) * _charW, 1f), ErrorColor);
	}
	GUI.color = old;

	// Caret blinks, but stays solid right after input.
	if (HasFocus && Application.isFocused && Buffer.CaretLine >= first && Buffer.CaretLine <= last)
	{
	    float now = TimeController.RealTime;
	    // The caret stays solid for 0.6 s after input, then shows in every other half-second.
	    if (now - _lastInput < 0.6f || ((int)(now * 2f) & 1) == 0)
	    {
		float px = x0 + Buffer.CaretCol * _charW;
		float py = Buffer.CaretLine * _lineH - _scrollY;
		// A caret scrolled behind the gutter is not drawn.
		if (px >= gutter - 1f && px <= viewW)
		    Fill(new Rect(Mathf.Floor(px), py + 1f, 2f, _lineH - 2f), CaretColor);
	    }
	}

	// Gutter with line numbers.
	Fill(new Rect(0, 0, gutter, viewH), GutterColor);
	// Drawing the gutter last covers text that scrolls horizontally under it.
	Fill(new Rect(gutter - 1f, 0, 1f, viewH), GutterLineColor);
	for (int line = first; line <= last; line++)
	{
	    float y = line * _lineH - _scrollY;
	    bool current = line == Buffer.CaretLine;
	    GUI.color = line == ErrorLine ? ErrorColor : current ? LineNumberActiveColor : LineNumberColor;
	    // Numbers are right-aligned 10 px before the gutter edge.
	    GUI.Label(new Rect(0f, y, gutter - 10f, _lineH), (line + 1).ToString(), _numberStyle);
	}
	GUI.color = old;

	GUI.EndGroup();
    }
}
