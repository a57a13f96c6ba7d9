// Stand-in for BepInEx.Configuration (the open plug-in loader's settings API): a .cfg file of
// sections and keys, typed entries with change events, value limits, and orphaned lines that
// are read from the file but not bound yet.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            if (string.IsNullOrEmpty(section) || string.IsNullOrEmpty(key)) throw new ArgumentException("section and key must not be empty");
            // This stub accepts tab, backslash and quote characters and trims surrounding spaces,
            // where BepInEx rejects such characters and leading or trailing whitespace.
            if ((section + key).IndexOfAny(new[] { '=', '\n', '\r', '[', ']' }) >= 0) throw new ArgumentException("section or key contains an invalid character");
            Section = section.Trim(); Key = key.Trim();
        }
        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition other) { return other != null && Section == other.Section && Key == other.Key; }
        public override bool Equals(object obj) { return Equals(obj as ConfigDefinition); }
        public override int GetHashCode() { return (Section.GetHashCode() * 397) ^ Key.GetHashCode(); }
        public override string ToString() { return Section + "." + Key; }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? ""; AcceptableValues = acceptableValues; Tags = tags ?? new object[0];
        }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public static ConfigDescription Empty { get { return new ConfigDescription(""); } }
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            // A range whose minimum equals its maximum is accepted here, while BepInEx requires
            // the minimum to be strictly lower.
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue must not be below minValue");
            MinValue = minValue; MaxValue = maxValue;
        }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
        public override bool IsValid(object value) { return MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0; }
        public override string ToDescriptionString() { return "# Acceptable value range: From " + TomlText.Write(MinValue, typeof(T)) + " to " + TomlText.Write(MaxValue, typeof(T)); }
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null || acceptableValues.Length == 0) throw new ArgumentException("at least one value is needed");
            AcceptableValues = acceptableValues;
        }
        public virtual T[] AcceptableValues { get; }
        public override object Clamp(object value) { return IsValid(value) ? value : AcceptableValues[0]; }
        public override bool IsValid(object value) { return value is T v && AcceptableValues.Any(a => a.Equals(v)); }
        public override string ToDescriptionString() { return "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(v => TomlText.Write(v, typeof(T))).ToArray()); }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile; Definition = definition; SettingType = settingType;
            Description = configDescription ?? ConfigDescription.Empty;
            if (Description.AcceptableValues != null && !settingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
                throw new ArgumentException("the acceptable values' type does not match " + settingType.Name);
            DefaultValue = defaultValue;
        }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() { return TomlText.Write(BoxedValue, SettingType); }
        public void SetSerializedValue(string value)
        {
            try { BoxedValue = TomlText.Read(value, SettingType); }
            catch (Exception e) { Logging.Logger.CreateLogSource("BepInEx").LogWarning("Config value of " + Definition + " could not be read (" + value + "): " + e.Message); }
        }
        protected T ClampValue<T>(T value)
        {
            var av = Description.AcceptableValues;
            return av != null ? (T)av.Clamp(value) : value;
        }
        protected void OnSettingChanged(object sender) { ConfigFile.OnSettingChanged(sender, this); }

        public void WriteDescription(StreamWriter w)
        {
            if (!string.IsNullOrEmpty(Description.Description)) w.WriteLine("## " + Description.Description.Replace("\n", "\n## "));
            w.WriteLine("# Setting type: " + SettingType.Name);
            w.WriteLine("# Default value: " + TomlText.Write(DefaultValue, SettingType));
            if (Description.AcceptableValues != null) w.WriteLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum) w.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _value = ClampValue(defaultValue);
        }
        /// <summary>Raised on this entry after its value changed (sender is the entry).</summary>
        public event EventHandler SettingChanged;
        public T Value
        {
            get { return _value; }
            set
            {
                value = ClampValue(value);
                if (Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged(this);
            }
        }
        public override object BoxedValue { get { return Value; } set { Value = (T)value; } }
        internal void SetSilently(string serialized) { _value = ClampValue((T)TomlText.Read(serialized, typeof(T))); }
        public override string ToString() { return Definition + " = " + GetSerializedValue(); }
    }

    /// <summary>A settings file "section/key = value"; bound entries, plus orphaned lines not bound yet.</summary>
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly List<ConfigDefinition> _order = new List<ConfigDefinition>();
        private readonly BepInPlugin _owner;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath ?? throw new ArgumentNullException(nameof(configPath)));
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        /// <summary>Lines read from the file that no Bind has claimed yet (raw text values).</summary>
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public event EventHandler ConfigReloaded;

        public int Count { get { lock (_entries) return _entries.Count; } }
        /// <summary>Bound entries in bind order.</summary>
        public ICollection<ConfigDefinition> Keys { get { lock (_entries) return _order.ToList(); } }
        public ConfigEntryBase this[ConfigDefinition key] { get { lock (_entries) return _entries[key]; } }
        public ConfigEntryBase this[string section, string key] { get { return this[new ConfigDefinition(section, key)]; } }
        public bool ContainsKey(ConfigDefinition key) { lock (_entries) return _entries.ContainsKey(key); }
        public bool TryGetEntry<T>(ConfigDefinition key, out ConfigEntry<T> entry)
        {
            lock (_entries)
            {
                entry = _entries.TryGetValue(key, out var e) ? e as ConfigEntry<T> : null;
                return entry != null;
            }
        }
        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry) { return TryGetEntry(new ConfigDefinition(section, key), out entry); }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
        {
            List<KeyValuePair<ConfigDefinition, ConfigEntryBase>> list;
            lock (_entries) list = _order.Select(d => new KeyValuePair<ConfigDefinition, ConfigEntryBase>(d, _entries[d])).ToList();
            return list.GetEnumerator();
        }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        { return Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description)); }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        { return Bind(new ConfigDefinition(section, key), defaultValue, configDescription); }

        /// <summary>Creates the entry, or returns the one already bound; a saved line for it wins over the default.</summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlText.CanConvert(typeof(T))) throw new ArgumentException("type " + typeof(T) + " is not supported by the config");
            lock (_entries)
            {
                if (_entries.TryGetValue(configDefinition, out var existing))
                    return existing as ConfigEntry<T> ?? throw new InvalidOperationException(configDefinition + " is already bound as " + existing.SettingType.Name);
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                if (OrphanedEntries.TryGetValue(configDefinition, out string saved))
                {
                    // BepInEx applies the saved line through SetSerializedValue and logs a warning
                    // when it can't be read; this stub sets it without raising change events and
                    // silently keeps the default for a bad line.
                    try { entry.SetSilently(saved); }
                    catch (Exception) { /* an unreadable line leaves the default */ }
                    OrphanedEntries.Remove(configDefinition);
                }
                _entries[configDefinition] = entry;
                _order.Add(configDefinition);
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        public bool Remove(ConfigDefinition key) { lock (_entries) { _order.Remove(key); return _entries.Remove(key); } }

        /// <summary>Reads the file again: bound entries take the saved values (raising their events), the rest become orphans.</summary>
        public void Reload()
        {
            var read = new List<KeyValuePair<ConfigDefinition, string>>();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq <= 0 || section.Length == 0) continue;
                read.Add(new KeyValuePair<ConfigDefinition, string>(new ConfigDefinition(section, line.Substring(0, eq)), line.Substring(eq + 1).Trim()));
            }
            bool save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            try
            {
                lock (_entries) OrphanedEntries.Clear();
                foreach (var kv in read)
                {
                    ConfigEntryBase entry;
                    lock (_entries)
                        if (!_entries.TryGetValue(kv.Key, out entry)) { OrphanedEntries[kv.Key] = kv.Value; continue; }
                    entry.SetSerializedValue(kv.Value);
                }
            }
            finally { SaveOnConfigSet = save; }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Writes every bound entry (with its description) and every orphan, by section.</summary>
        public void Save()
        {
            lock (_entries)
            {
                string dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                var all = _entries.Select(kv => new { kv.Key, Entry = kv.Value, Text = kv.Value.GetSerializedValue() })
                    .Concat(OrphanedEntries.Select(kv => new { kv.Key, Entry = (ConfigEntryBase)null, Text = kv.Value }));
                using (var w = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(false)))
                {
                    if (_owner != null)
                    {
                        w.WriteLine("## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version);
                        w.WriteLine("## Plugin GUID: " + _owner.GUID);
                        w.WriteLine();
                    }
                    foreach (var group in all.GroupBy(x => x.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                    {
                        w.WriteLine("[" + group.Key + "]");
                        w.WriteLine();
                        foreach (var x in group.OrderBy(x => x.Key.Key, StringComparer.Ordinal))
                        {
                            if (x.Entry != null) x.Entry.WriteDescription(w);
                            w.WriteLine(x.Key.Key + " = " + x.Text);
                            w.WriteLine();
                        }
                    }
                }
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changed)
        {
            if (SaveOnConfigSet) Save();
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changed));
        }

        public override string ToString() { return "ConfigFile(" + Path.GetFileName(ConfigFilePath) + ")"; }
    }

    /// <summary>Value text of the .cfg format (invariant culture; strings are escaped).</summary>
    internal static class TomlText
    {
        internal static bool CanConvert(Type t)
        {
            // Any IConvertible type passes here, while BepInEx converts a fixed set of types that
            // also includes Unity's Vector, Color and Quaternion types and KeyboardShortcut; those
            // are not IConvertible, so Bind in this stub rejects them.
            return t == typeof(string) || t.IsEnum || typeof(IConvertible).IsAssignableFrom(t);
        }
        internal static string Write(object value, Type t)
        {
            if (value == null) return "";
            if (t == typeof(string)) return ((string)value).Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t").Replace("\"", "\\\"");
            if (t == typeof(bool)) return ((bool)value) ? "true" : "false";
            if (t == typeof(float)) return ((float)value).ToString("R", CultureInfo.InvariantCulture);
            if (t == typeof(double)) return ((double)value).ToString("R", CultureInfo.InvariantCulture);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
        internal static object Read(string text, Type t)
        {
            text = text ?? "";
            if (t == typeof(string))
            {
                var sb = new StringBuilder();
                for (int i = 0; i < text.Length; i++)
                {
                    char c = text[i];
                    if (c == '\\' && i + 1 < text.Length)
                    {
                        char n = text[++i];
                        sb.Append(n == 'n' ? '\n' : n == 'r' ? '\r' : n == 't' ? '\t' : n);
                    }
                    else sb.Append(c);
                }
                return sb.ToString();
            }
            if (t.IsEnum) return Enum.Parse(t, text.Trim(), true);
            if (t == typeof(bool)) return bool.Parse(text.Trim());
            return Convert.ChangeType(text.Trim(), t, CultureInfo.InvariantCulture);
        }
    }
}
