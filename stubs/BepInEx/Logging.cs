// Stand-in for BepInEx's logging (BepInEx.Logging): a named source writing to the console and BepInEx/LogOutput.log.
using System;
using System.IO;

namespace BepInEx.Logging
{
    /// <summary>
    /// Fatal (1), Debug (32) and None (0) are missing here, though All keeps BepInEx's value of 63.
    /// </summary>
    [Flags]
    public enum LogLevel { Error = 2, Warning = 4, Message = 8, Info = 16, All = 63 }

    public class ManualLogSource
    {
        static readonly object Gate = new object();
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            string line = "[" + level.ToString().PadRight(7) + ":" + SourceName + "] " + data;
            lock (Gate)
            {
                Console.WriteLine(line);
                try
                {
                    Paths.EnsureSet();
                    File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), line + Environment.NewLine);
                }
                catch (IOException) { }
            }
        }

        public void LogError(object data) { Log(LogLevel.Error, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogMessage(object data) { Log(LogLevel.Message, data); }
        public void LogInfo(object data) { Log(LogLevel.Info, data); }
    }
}
