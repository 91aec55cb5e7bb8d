namespace UltrakillTAS
{
    /// <summary>
    /// Text starts empty, so a new message never holds a null string.
    /// </summary>
    public sealed class TasMessage
    {
        public string Text = string.Empty;
        public bool IsError;
        public float Time;
    }
}
