using System;
using System.Collections.Generic;

namespace UltrakillTAS;

/// <summary>
/// Splits script lines into colored spans. Each span carries one of the kind constants below, which
/// index the editor's color table.
/// </summary>
public static class UktasSyntax
{
    /// <summary>
    /// Each value indexes the editor's color table, so the order here must match that table.
    /// </summary>
    public const byte Plain      = 0;
    //"#" and "//" comments
    public const byte Comment    = 1;
    //Numbers
    public const byte Number     = 2;
    //Known header keys
    public const byte HeaderKey  = 3;
    //Known header values
    public const byte Value      = 4;

    public const byte Command    = 5; //The command word
    public const byte Special    = 6; //Special keywords
    public const byte Modifier   = 7; //Modifier keywords
    public const byte Pipe       = 8; //The "|" and ";" separators
    public const byte Dim        = 9; //"-" and empty fields
    public const byte Autofunc   = 10; //The autofunc column of a framebulk
    public const byte Move       = 11; //The move column
    public const byte Action     = 12; //The action column

    /// <summary>
    /// This must equal the number of entries in the color table.
    /// </summary>
    public const int KindCount   = 13;

    static HashSet<string> Set(params string[] items)
    {
	// All keyword lookups ignore case.
	return new HashSet<string>(items, StringComparer.OrdinalIgnoreCase);
    }

    static readonly HashSet<string> HeaderKeys = Set(
	"version", "seed", "rng_seed", "random_seed", "host_frametime", "frametime",
	"default_frametime", "ft", "demo", "save", "savestate", "start_type", "starttype",
	"start", "load", "load_level", "loadlevel", "load_command", "loadcommand",
	"wait_for_control", "wait_for_player_control", "wait_for_player", "waitforcontrol",
	"fist", "start_fist", "difficulty", "weapons", "loadout",
	"author", "description", "desc",
	"record_video", "record_fps", "blend_samples", "shutter_angle");

    static readonly HashSet<string> Values = Set(
	"none", "current", "restart_mission", "main_menu", "load_level", "load_state",
	"true", "false", "harmless", "lenient", "standard", "violent", "brutal", "knuckleblaster",
	"parry");

    static readonly HashSet<string> SpecialWords = Set(
	"save", "seed", "target_yaw", "norefresh", "ff", "fff", "change", "look_at", "yaw", "pitch",
	"to", "over", "bake_start", "bake_end", "record_video", "record_video_stop");

    static readonly HashSet<string> Modifiers = Set(
	"once", "left", "right", "middle", "lmb", "rmb", "mmb");

    /// <summary>
    /// Index of the first "//" or "#" in the line, or -1 if there is none.
    /// </summary>
    public static int CommentStart(string line)
    {
	if (line == null)
	    return -1;
	int slash = -1;
	// The loop stops one short of the end, because "//" needs two characters.
	for (int i = 0; i < line.Length - 1; i++)
	{
	    if (line[i] == '/' && line[i + 1] == '/')
	    {
		slash = i;
		break;
	    }
	}
	// The earlier marker wins. A "#" anywhere, even inside a value, starts a comment.
	int hash = line.IndexOf('#');
	if (hash >= 0 && (slash < 0 || hash < slash))
	    slash = hash;
	return slash;
    }

    public static bool IsFramesLine(string line)
    {
	if (line == null)
	    return false;
	int c = CommentStart(line);
	string code = c >= 0 ? line.Substring(0, c) : line;
	// Only the word "frames" qualifies, ignoring case, surrounding whitespace and a trailing
	// comment.
	return string.Equals(code.Trim(), "frames", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The colored spans of one line, with Text filled in. Lines after the "frames" line are read as
    /// framebulks or special commands, lines before it as header entries.
    /// </summary>
    public static SyntaxSpan[] Tokenize(string line, bool afterFrames)
    {
	if (string.IsNullOrEmpty(line))
	    return Array.Empty<SyntaxSpan>();

	var spans = new List<SyntaxSpan>(16);
	int comment = CommentStart(line);
	int end = comment >= 0 ? comment : line.Length;

	if (end > 0)
	{
	    // The frames line is checked first, so it is colored as a header key on either side.
	    if (IsFramesLine(line))
		Add(spans, 0, end, HeaderKey);
	    else if (afterFrames && line.IndexOf('|', 0, end) >= 0)
		Framebulk(spans, line, end);
	    else if (afterFrames)
		Words(spans, line, 0, end, ModeSpecial);
	    else
		Header(spans, line, end);
	}

	if (comment >= 0)
	    Add(spans, comment, line.Length - comment, Comment);

	var result = spans.ToArray();
	// Text is filled after merging, so each substring covers the whole merged run.
	for (int i = 0; i < result.Length; i++)
	    result[i].Text = line.Substring(result[i].Start, result[i].Length);
	return result;
    }

    static void Add(List<SyntaxSpan> spans, int start, int length, byte kind)
    {
	if (length <= 0)
	    return;
	int last = spans.Count - 1;
	// Only touching spans of the same kind merge. This turns Field's per-character adds into one
	// span per run, and relies on callers adding spans left to right.
	if (last >= 0 && spans[last].Kind == kind && spans[last].Start + spans[last].Length == start)
	{
	    var merged = spans[last];
	    merged.Length += length;
	    spans[last] = merged;
	    return;
	}
	spans.Add(new SyntaxSpan(start, length, kind));
    }

    static void Framebulk(List<SyntaxSpan> spans, string line, int end)
    {
	int field = 0;
	int from = 0;
	// Only the first seven pipes separate fields 0 to 6. Everything after the seventh pipe is
	// field 7, the commands, where "|" is ordinary text. Reaching end flushes the last field
	// without adding a pipe span.
	for (int i = 0; i <= end; i++)
	{
	    if (i == end || (line[i] == '|' && field < 7))
	    {
		if (field == 7)
		    Commands(spans, line, from, i);
		else
		    Field(spans, line, from, i, field);
		if (i < end)
		    Add(spans, i, 1, Pipe);
		field++;
		from = i + 1;
	    }
	}
    }

    static void Field(List<SyntaxSpan> spans, string line, int start, int end, int field)
    {
	// Fields 3 to 6 are numeric. Field 7 never reaches this method.
	if (field >= 3)
	{
	    // Numeric fields: dim when empty or "-", a number otherwise.
	    string text = line.Substring(start, end - start).Trim();
	    Add(spans, start, end - start, text == "-" || text.Length == 0 ? Dim : Number);
	    return;
	}

	// Field 0 is the autofunc column, field 1 the move column, and field 2 the action column.
	byte last = field == 1 ? Move : field == 0 ? Autofunc : Action;
	byte prev = Dim;
	for (int i = start; i < end; i++)
	{
	    char c = line[i];
	    // Whitespace takes the previous character's kind, so it merges into the run before it.
	    // Leading whitespace is dim.
	    byte kind = c == '-' ? Dim : c == ' ' || c == '\t' ? prev : last;
	    Add(spans, i, 1, kind);
	    prev = kind;
	}
    }

    static void Commands(List<SyntaxSpan> spans, string line, int start, int end)
    {
	int segment = start;
	for (int i = start; i <= end; i++)
	{
	    // ";" separates commands and is colored like a pipe.
	    if (i == end || line[i] == ';')
	    {
		OneCommand(spans, line, segment, i);
		if (i < end)
		    Add(spans, i, 1, Pipe);
		segment = i + 1;
	    }
	}
    }

    static void OneCommand(List<SyntaxSpan> spans, string line, int start, int end)
    {
	int i = start;
	while (i < end && char.IsWhiteSpace(line[i]))
	    i++;
	if (i >= end)
	    return;

	// Optional "once:" prefix before the command word.
	if (end - i >= 5 && string.Compare(line, i, "once:", 0, 5, StringComparison.OrdinalIgnoreCase) == 0)
	{
	    Add(spans, i, 5, Modifier);
	    i += 5;
	    while (i < end && char.IsWhiteSpace(line[i]))
		i++;
	    if (i >= end)
		return;
	}

	int word = i;
	while (i < end && !char.IsWhiteSpace(line[i]))
	    i++;
	Add(spans, word, i - word, Command);
	Words(spans, line, i, end, ModeArgs);
    }

    static void Header(List<SyntaxSpan> spans, string line, int end)
    {
	int i = 0;
	while (i < end && char.IsWhiteSpace(line[i]))
	    i++;
	int keyStart = i;
	// A key ends at whitespace, ":" or "=". For example, "seed=5" gives the key "seed".
	while (i < end && !char.IsWhiteSpace(line[i]) && line[i] != ':' && line[i] != '=')
	    i++;
	string key = line.Substring(keyStart, i - keyStart);
	Add(spans, keyStart, i - keyStart, HeaderKeys.Contains(key) ? HeaderKey : Plain);

	int sepEnd = i;
	// The separator run may mix whitespace, ":" and "=".
	while (sepEnd < end && (char.IsWhiteSpace(line[sepEnd]) || line[sepEnd] == ':' || line[sepEnd] == '='))
	    sepEnd++;
	Add(spans, i, sepEnd - i, Plain);

	if (sepEnd >= end)
	    return;
	// The value of a load command key is colored as a command list.
	if (key.Equals("load_command", StringComparison.OrdinalIgnoreCase)
	 || key.Equals("loadcommand", StringComparison.OrdinalIgnoreCase))
	{
	    Commands(spans, line, sepEnd, end);
	    return;
	}
	Words(spans, line, sepEnd, end, ModeHeader);
    }

    /// <summary>
    /// Colors the whitespace-separated words of a range. In header mode known values are colored; in
    /// special mode a special keyword counts as the first word or as a secondary keyword (yaw, pitch, to,
    /// over), and modifiers are colored too; in argument mode modifiers and true/false are colored.
    /// Numbers are colored in every mode.
    /// </summary>
    static void Words(List<SyntaxSpan> spans, string line, int start, int end, int mode)
    {
	int index = 0;
	for (int i = start; i < end;)
	{
	    while (i < end && char.IsWhiteSpace(line[i]))
		i++;
	    if (i >= end)
		break;
	    int word = i;
	    while (i < end && !char.IsWhiteSpace(line[i]))
		i++;
	    int length = i - word;
	    string text = line.Substring(word, length);

	    byte kind = Plain;
	    // The number check comes first, so a numeric word is never colored as a keyword.
	    if (IsNumber(text))
		kind = Number;
	    else if (mode == ModeSpecial && SpecialWords.Contains(text) && (index == 0 || IsSecondaryKeyword(text)))
		kind = Special;
	    else if (mode == ModeHeader && Values.Contains(text))
		kind = Value;
	    else if (mode == ModeArgs && Modifiers.Contains(text))
		kind = Modifier;
	    else if (mode == ModeArgs && (text.Equals("true", StringComparison.OrdinalIgnoreCase) || text.Equals("false", StringComparison.OrdinalIgnoreCase)))
		kind = Value;
	    else if (mode == ModeSpecial && Modifiers.Contains(text))
		kind = Modifier;
	    Add(spans, word, length, kind);
	    index++;
	}
    }

    static bool IsSecondaryKeyword(string word)
    {
	return word.Equals("yaw", StringComparison.OrdinalIgnoreCase)
	    || word.Equals("pitch", StringComparison.OrdinalIgnoreCase)
	    || word.Equals("to", StringComparison.OrdinalIgnoreCase)
	    || word.Equals("over", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Any mix of digits, ".", "+" and "-" with at least one digit counts. So "1-2" is a number,
    /// while "-" alone is not.
    /// </summary>
    static bool IsNumber(string word)
    {
	bool digit = false;
	for (int i = 0; i < word.Length; i++)
	{
	    char c = word[i];
	    if (c >= '0' && c <= '9')
		digit = true;
	    else if (c != '.' && c != '+' && c != '-')
		return false;
	}
	return digit;
    }

    const int ModeHeader  = 0;
    const int ModeSpecial = 1;
    const int ModeArgs    = 2;
}
