// Stand-in for Unity's Application, Debug, Resources and serialization attributes (UnityEngine).
using System;
using System.IO;

namespace UnityEngine
{
    public enum LogType { Error, Warning, Log }

    public static class Application
    {
        public static event Action quitting;

        public static bool isPlaying => true;
        public static bool isFocused { get; internal set; } = true;
        public static int targetFrameRate { get; set; } = -1;
        /// <summary>
        /// A fixed string here, while Unity reports the version of the engine that is running.
        /// </summary>
        public static string unityVersion => "2019.4.40f1";

        internal static void RaiseQuitting() => quitting?.Invoke();
        internal static void Reset() { isFocused = true; targetFrameRate = -1; }
    }

    public static class Debug
    {
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => LogException(exception, null);
        public static void LogException(Exception exception, Object context)
        {
            string text = exception.GetType().Name + ": " + exception.Message;
            Console.Error.WriteLine(text + "\n" + exception.StackTrace);
        }

        static void Write(LogType type, object message)
        {
            string text = message == null ? "Null" : message.ToString();
            if (type == LogType.Log) Console.WriteLine(text); else Console.Error.WriteLine(type + ": " + text);
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Cast<T>(Registry.Find(typeof(T), true, false, true));
        public static Object[] FindObjectsOfTypeAll(Type type) => Registry.Find(type, true, false, true);
    }

    public class AsyncOperation : YieldInstruction
    {
        internal bool m_Done;
        public bool isDone => m_Done;
    }

    public abstract class ScriptableObject : Object
    {
        /// <summary>
        /// Only the constructor runs here, while Unity's CreateInstance also calls the new object's
        /// Awake and OnEnable.
        /// </summary>
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
}
