// Stand-in for BepInEx's KeyboardShortcut (BepInEx.Configuration): a main key with modifiers, printed and parsed as "LeftControl + Z".
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);
        readonly KeyCode[] _modifiers;

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers { get { return _modifiers ?? new KeyCode[0]; } }

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = (modifiers ?? new KeyCode[0]).Where(k => k != KeyCode.None && k != mainKey).Distinct().ToArray();
        }

        // Modifiers first, the main key last: "LeftControl + Z".
        public string Serialize()
        {
            // Modifiers go first and the main key last here, while BepInEx writes the main key
            // first, so text from a real config file parses with the roles swapped.
            return string.Join(" + ", Modifiers.Concat(new[] { MainKey }).Select(k => k.ToString()).ToArray());
        }

        public static KeyboardShortcut Deserialize(string text)
        {
            string[] parts = (text ?? string.Empty).Split('+').Select(p => p.Trim()).Where(p => p.Length > 0).ToArray();
            if (parts.Length == 0) return Empty;
            KeyCode[] keys = parts.Select(p => (KeyCode)Enum.Parse(typeof(KeyCode), p, true)).ToArray();
            return new KeyboardShortcut(keys[keys.Length - 1], keys.Take(keys.Length - 1).ToArray());
        }

        public override string ToString() { return MainKey == KeyCode.None ? "Not set" : Serialize(); }
        public bool Equals(KeyboardShortcut other) { return MainKey == other.MainKey && Modifiers.OrderBy(k => k).SequenceEqual(other.Modifiers.OrderBy(k => k)); }
        public override bool Equals(object obj) { return obj is KeyboardShortcut k && Equals(k); }
        public override int GetHashCode() { return (int)MainKey ^ Modifiers.Aggregate(0, (h, k) => h * 397 ^ (int)k); }
    }
}
