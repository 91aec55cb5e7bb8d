// Stand-in for BepInEx's config entries (BepInEx.Configuration): a typed value with its default, description and change event.
using System;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        /// <summary>
        /// Description is a plain string here, where BepInEx holds a ConfigDescription that can
        /// also carry acceptable values and tags.
        /// </summary>
        public string Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected internal ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, string description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? string.Empty;
        }

        public string GetSerializedValue() { return ConfigFile.ToText(BoxedValue, SettingType); }

        // Text that does not parse as the setting's type gives the default value.
        public void SetSerializedValue(string text)
        {
            object value;
            try { value = ConfigFile.FromText(text ?? string.Empty, SettingType); }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException || e is InvalidCastException) { value = DefaultValue; }
            BoxedValue = value;
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, string description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            _value = defaultValue;
        }

        public T Value
        {
            get { return _value; }
            set
            {
                if (Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get { return Value; } set { Value = (T)value; } }
    }
}
