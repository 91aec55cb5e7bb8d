// The start: plays BepInEx's and Unity's part for the plug-in, on the stand-ins in stubs/.
// It sets up the game root, lets the chainloader create the plug-in, loads the first scene,
// runs frames with the input events given on the command line, then quits as Unity does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace Host
{
    /// <summary>One input event at a frame: a key (or keys joined by '+') held for some frames,
    /// a click on the control whose text contains a string, typed text, a mouse move, or wheel notches.</summary>
    public sealed class HostEvent
    {
        public int Frame;
        public string Kind;
        public string Arg;
        public int Hold = 1;

        public static HostEvent Parse(string kind, string spec)
        {
            // "ARG@FRAME" or, for keys, "ARG@FRAME:HOLD".
            int at = spec.LastIndexOf('@');
            if (at < 0) throw new ArgumentException("event needs @frame: " + spec);
            HostEvent e = new HostEvent { Kind = kind, Arg = spec.Substring(0, at) };
            string when = spec.Substring(at + 1);
            int colon = when.IndexOf(':');
            if (colon >= 0)
            {
                e.Hold = int.Parse(when.Substring(colon + 1), CultureInfo.InvariantCulture);
                when = when.Substring(0, colon);
            }
            e.Frame = int.Parse(when, CultureInfo.InvariantCulture);
            return e;
        }
    }

    public static class Program
    {
        /// <summary>Boots the plug-in in <paramref name="root"/> and loads <paramref name="scene"/>.</summary>
        public static void Boot(string root, string scene)
        {
            Directory.CreateDirectory(root);
            EngineLoop.Reset();
            // The machine renders a steady 60 frames a second unless the plug-in sets the clock.
            Time.captureDeltaTime = 1f / 60f;
            EngineLoop.SceneBuilder = GameScenes.Build;
            Assembly.Load("UltrakillTAS");
            Chainloader.Initialize(root);
            Chainloader.Start();
            SceneManager.LoadScene(scene);
        }

        /// <summary>Runs frames [from, to) and applies the events due at each; prints the screen
        /// of frame <paramref name="screenFrame"/>.</summary>
        public static void Run(int from, int to, IList<HostEvent> events, int screenFrame = -1, TextWriter screen = null)
        {
            List<KeyValuePair<int, Key>> releases = new List<KeyValuePair<int, Key>>();
            for (int frame = from; frame < to; frame++)
            {
                for (int i = releases.Count - 1; i >= 0; i--)
                {
                    if (releases[i].Key != frame) continue;
                    EngineInput.KeyUp(releases[i].Value);
                    releases.RemoveAt(i);
                }
                foreach (HostEvent e in events)
                {
                    if (e.Frame == frame) Apply(e, frame, releases);
                }
                EngineLoop.Frame();
                if (frame == screenFrame)
                {
                    foreach (string line in EngineScreen.Lines()) (screen ?? Console.Out).WriteLine(line);
                }
            }
        }

        private static void Apply(HostEvent e, int frame, List<KeyValuePair<int, Key>> releases)
        {
            switch (e.Kind)
            {
                case "key":
                    foreach (string name in e.Arg.Split('+'))
                    {
                        Key key = (Key)Enum.Parse(typeof(Key), name.Trim(), true);
                        EngineInput.KeyDown(key);
                        releases.Add(new KeyValuePair<int, Key>(frame + Math.Max(1, e.Hold), key));
                    }
                    break;
                case "click":
                    if (EngineScreen.TryFindControl(e.Arg, out Rect rect)) EngineInput.Click(rect.center);
                    else Console.WriteLine("[Host] no control shows \"" + e.Arg + "\" at frame " + frame);
                    break;
                case "type":
                    EngineInput.Type(e.Arg);
                    break;
                case "move":
                    string[] xy = e.Arg.Split(',');
                    EngineInput.MouseMove(new Vector2(float.Parse(xy[0], CultureInfo.InvariantCulture), float.Parse(xy[1], CultureInfo.InvariantCulture)));
                    break;
                case "scroll":
                    EngineInput.Scroll(float.Parse(e.Arg, CultureInfo.InvariantCulture));
                    break;
                default:
                    throw new ArgumentException("unknown event " + e.Kind);
            }
        }

        public static int Main(string[] args)
        {
            string root = Path.Combine(Directory.GetCurrentDirectory(), "game");
            string scene = "Main Menu";
            int frames = 600, screenFrame = -1;
            List<HostEvent> events = new List<HostEvent>();
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                if (a == "--") break; // the rest is the game's own command line, read by the plug-in
                if (i + 1 >= args.Length) { Console.Error.WriteLine("missing value after " + a); return 2; }
                string v = args[++i];
                switch (a)
                {
                    case "--root": root = Path.GetFullPath(v); break;
                    case "--scene": scene = v; break;
                    case "--frames": frames = int.Parse(v, CultureInfo.InvariantCulture); break;
                    case "--screen": screenFrame = int.Parse(v, CultureInfo.InvariantCulture); break;
                    case "--key": case "--click": case "--type": case "--move": case "--scroll":
                        events.Add(HostEvent.Parse(a.Substring(2), v)); break;
                    default: Console.Error.WriteLine("unknown option " + a); return 2;
                }
            }
            Boot(root, scene);
            Run(0, frames, events, screenFrame);
            EngineLoop.Quit();
            return 0;
        }
    }
}
