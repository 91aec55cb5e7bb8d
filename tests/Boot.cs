using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Host;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UltrakillTAS.Tests
{
    /// <summary>Boots the plug-in exactly as the example does (chainloader, scene, frames,
    /// events) in a fresh game root, and quits it on Dispose.</summary>
    public sealed class Boot : IDisposable
    {
        public readonly string Root;
        public int Frame;

        public Boot(string scene = "Main Menu", Action<string> prepare = null)
        {
            Root = Path.Combine(Path.GetTempPath(), "uktas-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Root, "BepInEx", "config", "ULTRAKILL-TAS"));
            prepare?.Invoke(Root);
            Program.Boot(Root, scene);
        }

        /// <summary>A prepare step: saves <paramref name="script"/> in the script folder as
        /// <paramref name="name"/> and writes a config file naming it in "Autoload script",
        /// followed by <paramref name="config"/> (more General keys, or further sections).</summary>
        public static Action<string> Autoload(string name, string script, string config = "") => root =>
        {
            string dir = Path.Combine(root, "BepInEx", "config");
            File.WriteAllText(Path.Combine(dir, "ULTRAKILL-TAS", name), script);
            File.WriteAllText(Path.Combine(dir, "com.tas.ultrakill.cfg"), "[1. General]\nAutoload script = " + name + "\n" + config);
        };

        public string ScriptDir => Path.Combine(Root, "BepInEx", "config", "ULTRAKILL-TAS");
        public string ConfigFile => Path.Combine(Root, "BepInEx", "config", "com.tas.ultrakill.cfg");
        public string Log => File.ReadAllText(Path.Combine(Root, "BepInEx", "LogOutput.log"));
        public Plugin Plugin => Plugin.Instance;

        /// <summary>Runs n frames; events are "kind:arg@frame[:hold]" with frames relative to now.</summary>
        public Boot Run(int n, params string[] events)
        {
            List<HostEvent> list = new List<HostEvent>();
            foreach (string e in events)
            {
                int colon = e.IndexOf(':');
                HostEvent ev = HostEvent.Parse(e.Substring(0, colon), e.Substring(colon + 1));
                ev.Frame += Frame;
                list.Add(ev);
            }
            Program.Run(Frame, Frame + n, list);
            Frame += n;
            return this;
        }

        public List<string> Screen() => EngineScreen.Lines();

        public bool Shows(string text) => Screen().Any(l => l.Contains(text));

        public void Dispose()
        {
            EngineLoop.Quit();
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
