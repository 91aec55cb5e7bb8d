// Stand-in for BepInEx's configuration file (BepInEx.Configuration): Bind, Save, Reload and change events over a real .cfg file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            // BepInEx throws on names with outer whitespace or with characters such as '=', '[' or
            // quotes; this stub trims instead, checks no characters and throws on empty names.
            if (string.IsNullOrEmpty(section) || string.IsNullOrEmpty(key)) throw new ArgumentException("Section and key must not be empty.");
            Section = section.Trim();
            Key = key.Trim();
        }

        public bool Equals(ConfigDefinition other) { return other != null && Section == other.Section && Key == other.Key; }
        public override bool Equals(object obj) { return Equals(obj as ConfigDefinition); }
        public override int GetHashCode() { return Section.GetHashCode() * 31 + Key.GetHashCode(); }
        public override string ToString() { return Section + "." + Key; }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
    }

    public class ConfigFile
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        readonly object _ioLock = new object();
        readonly BepInPlugin _owner;
        readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        bool _loading;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public event EventHandler ConfigReloaded;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            var definition = new ConfigDefinition(section, key);
            foreach (var existing in _entries)
            {
                if (!existing.Definition.Equals(definition)) continue;
                if (existing is ConfigEntry<T> same) return same;
                // A clash of types throws ArgumentException here, while BepInEx casts the bound
                // entry and so throws InvalidCastException.
                throw new ArgumentException("Setting " + definition + " is already bound with type " + existing.SettingType.Name);
            }
            if (!CanConvert(typeof(T))) throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system.");
            var entry = new ConfigEntry<T>(this, definition, defaultValue, description);
            if (_orphans.TryGetValue(definition, out string text))
            {
                _loading = true;
                try { entry.SetSerializedValue(text); } finally { _loading = false; }
                _orphans.Remove(definition);
            }
            _entries.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Reload()
        {
            lock (_ioLock)
            {
                _loading = true;
                _orphans.Clear();
                string section = string.Empty;
                try
                {
                    foreach (string raw in File.ReadAllLines(ConfigFilePath))
                    {
                        string line = raw.Trim();
                        if (line.Length == 0 || line.StartsWith("#")) continue;
                        if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                        int eq = line.IndexOf('=');
                        if (eq <= 0 || section.Length == 0) continue;
                        var definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                        string value = line.Substring(eq + 1).Trim();
                        var entry = _entries.FirstOrDefault(e => e.Definition.Equals(definition));
                        if (entry != null) entry.SetSerializedValue(value);
                        else _orphans[definition] = value;
                    }
                }
                finally { _loading = false; }
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        public void Save()
        {
            lock (_ioLock)
            {
                var rows = _entries.Select(e => new { e.Definition, Entry = e, Value = e.GetSerializedValue() })
                    .Concat(_orphans.Select(o => new { Definition = o.Key, Entry = (ConfigEntryBase)null, Value = o.Value }));
                var sb = new StringBuilder();
                if (_owner != null)
                {
                    sb.AppendLine("## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version);
                    sb.AppendLine("## Plugin GUID: " + _owner.GUID);
                    sb.AppendLine();
                }
                foreach (var group in rows.GroupBy(r => r.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    sb.AppendLine("[" + group.Key + "]");
                    foreach (var row in group)
                    {
                        sb.AppendLine();
                        if (row.Entry != null)
                        {
                            if (!string.IsNullOrEmpty(row.Entry.Description)) sb.AppendLine("## " + row.Entry.Description.Replace("\n", "\n## "));
                            sb.AppendLine("# Setting type: " + row.Entry.SettingType.Name);
                            sb.AppendLine("# Default value: " + ToText(row.Entry.DefaultValue, row.Entry.SettingType));
                        }
                        sb.AppendLine(row.Definition.Key + " = " + row.Value);
                    }
                    sb.AppendLine();
                }
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                File.WriteAllText(ConfigFilePath, sb.ToString());
            }
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet && !_loading) Save();
        }

        // ---- value text (the TOML-like form BepInEx writes) ----

        static bool CanConvert(Type t)
        {
            // Only these types bind here, while BepInEx's converter also takes the other integer
            // types, decimal, and Unity's Color, Vector2, Vector3, Vector4 and Quaternion.
            return t == typeof(string) || t == typeof(bool) || t == typeof(KeyboardShortcut) || t.IsEnum
                || t == typeof(int) || t == typeof(long) || t == typeof(float) || t == typeof(double);
        }

        internal static string ToText(object value, Type t)
        {
            if (t == typeof(string)) return Escape((string)value ?? string.Empty);
            if (t == typeof(bool)) return (bool)value ? "true" : "false";
            if (t == typeof(float)) return ((float)value).ToString("R", Inv);
            if (t == typeof(double)) return ((double)value).ToString("R", Inv);
            if (t == typeof(KeyboardShortcut)) return ((KeyboardShortcut)value).Serialize();
            return Convert.ToString(value, Inv);
        }

        // Throws on text that does not parse; the entry then keeps its default.
        internal static object FromText(string text, Type t)
        {
            if (t == typeof(string)) return Unescape(text);
            if (t == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            if (t.IsEnum)
            {
                if (text.Length == 0 || char.IsDigit(text[0]) || text[0] == '-') throw new FormatException("Not a name of " + t.Name + ": " + text);
                return Enum.Parse(t, text, true);
            }
            if (t == typeof(bool)) return bool.Parse(text);
            return Convert.ChangeType(text, t, Inv);
        }

        static string Escape(string s)
        {
            return s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
        }

        static string Unescape(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 >= s.Length) { sb.Append(c); continue; }
                char n = s[++i];
                sb.Append(n == 'n' ? '\n' : n == 'r' ? '\r' : n == 't' ? '\t' : n);
            }
            return sb.ToString();
        }
    }
}
