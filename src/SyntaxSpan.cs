namespace UltrakillTAS;

/// <summary>
/// One colored run of characters within a line.
/// </summary>
public struct SyntaxSpan
{
    public int    Start;
    public int    Length;
    public byte   Kind;
    public string Text;

    public SyntaxSpan(int start, int length, byte kind)
    {
	Start  = start;
	Length = length;
	Kind   = kind;
	// Text stays null until Tokenize copies the span's substring in.
	Text   = null;
    }
}
