using System.Reflection;
using Object = UnityEngine.Object;

namespace UltrakillTAS
{
    /// <summary>
    /// The Unity objects a list field held at capture, in order. Items never holds null.
    /// </summary>
    public sealed class ListRefState
    {
        public FieldInfo Field;
        public Object[] Items = new Object[0];
    }
}
