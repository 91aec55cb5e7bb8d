namespace UltrakillTAS
{
    /// <summary>
    /// One Invoke call on a component: the method name and its delay in seconds. A Delay of 0
    /// means no delay is known.
    /// </summary>
    public sealed class InvokeInfo
    {
        public string Name = string.Empty;
        public float Delay;
    }
}
