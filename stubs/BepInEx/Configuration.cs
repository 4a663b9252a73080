// Stand-in for BepInEx.Configuration (BepInEx.dll): config files, entries, descriptions, value checks, key shortcuts
// and the TOML value converter. Save writes BepInEx's .cfg text format; existing values are read on Bind and Reload.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// Any section and key text is accepted here. BepInEx's own ConfigDefinition rejects names
        /// with leading or trailing whitespace, or with characters such as =, [, ], quotes, tabs or
        /// newlines.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section ?? throw new ArgumentNullException(nameof(section));
            Key = key ?? throw new ArgumentNullException(nameof(key));
        }
        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section.GetHashCode() * 397) ^ Key.GetHashCode();
        public static bool operator ==(ConfigDefinition a, ConfigDefinition b) => ReferenceEquals(a, b) || (!ReferenceEquals(a, null) && a.Equals(b));
        public static bool operator !=(ConfigDefinition a, ConfigDefinition b) => !(a == b);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? throw new ArgumentNullException(nameof(description));
            AcceptableValues = acceptableValues;
            Tags = tags ?? Array.Empty<object>();
        }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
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
            // Equal bounds pass here; BepInEx throws unless the minimum is strictly lower than the
            // maximum.
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue has to be higher than minValue");
            MinValue = minValue; MaxValue = maxValue;
        }
        public virtual T MinValue { get; }
        public virtual T MaxValue { get; }
        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null || acceptableValues.Length == 0) throw new ArgumentException("At least one acceptable value is needed");
            AcceptableValues = acceptableValues;
        }
        public virtual T[] AcceptableValues { get; }
        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];
        public override bool IsValid(object value) => value is T v && AcceptableValues.Any(x => x.Equals(v));
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(x => x.ToString()).ToArray());
    }

    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile ?? throw new ArgumentNullException(nameof(configFile));
            Definition = definition ?? throw new ArgumentNullException(nameof(definition));
            SettingType = settingType ?? throw new ArgumentNullException(nameof(settingType));
            Description = configDescription ?? ConfigDescription.Empty;
            if (Description.AcceptableValues != null && !SettingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
                throw new ArgumentException("The acceptable values are not of the setting's type " + SettingType.Name);
            DefaultValue = defaultValue;
        }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
        public void SetSerializedValue(string value)
        {
            try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception e) { Logging.Logger.Log(Logging.LogLevel.Warning, $"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}"); }
        }
        protected T ClampValue<T>(T value)
        {
            if (Description.AcceptableValues != null) return (T)Description.AcceptableValues.Clamp(value);
            return value;
        }
        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);

        public void WriteDescription(TextWriter writer)
        {
            if (!string.IsNullOrEmpty(Description.Description)) writer.WriteLine("## " + Description.Description.Replace("\n", "\n## "));
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            if (Description.AcceptableValues != null) writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum)
            {
                writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
                if (SettingType.GetCustomAttributes(typeof(FlagsAttribute), true).Any())
                    writer.WriteLine("# Multiple values can be set at the same time by separating them with , (e.g. Debug, Warning)");
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T typedValue;
        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            configFile.SettingChanged += (sender, args) => { if (args.ChangedSetting == this) SettingChanged?.Invoke(sender, args); };
            typedValue = ClampValue(defaultValue);
        }
        public event EventHandler SettingChanged;
        public T Value
        {
            get => typedValue;
            set
            {
                value = ClampValue(value);
                if (Equals(typedValue, value)) return;
                typedValue = value;
                OnSettingChanged(this);
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
        public ConfigEntryBase ChangedSetting { get; }
    }

    public class ConfigFile : IDictionary<ConfigDefinition, ConfigEntryBase>
    {
        private readonly BepInPlugin ownerMetadata;
        private readonly object ioLock = new object();
        private bool disableSaving;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            this.ownerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        protected Dictionary<ConfigDefinition, ConfigEntryBase> Entries { get; } = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler ConfigReloaded;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public void Reload()
        {
            lock (ioLock)
            {
                OrphanedEntries.Clear();
                string section = string.Empty;
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    string value = line.Substring(eq + 1).Trim();
                    if (Entries.TryGetValue(def, out var entry)) entry.SetSerializedValue(value);
                    else OrphanedEntries[def] = value;
                }
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        public void Save()
        {
            lock (ioLock)
            {
                string dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                using (var writer = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(true)))
                {
                    if (ownerMetadata != null)
                    {
                        writer.WriteLine($"## Settings file was created by plugin {ownerMetadata.Name} v{ownerMetadata.Version}");
                        writer.WriteLine($"## Plugin GUID: {ownerMetadata.GUID}");
                        writer.WriteLine();
                    }
                    var all = Entries.Select(x => new { x.Key, entry = x.Value, value = (string)null })
                        .Concat(OrphanedEntries.Select(x => new { x.Key, entry = (ConfigEntryBase)null, value = x.Value }));
                    foreach (var section in all.GroupBy(x => x.Key.Section).OrderBy(x => x.Key, StringComparer.Ordinal))
                    {
                        writer.WriteLine($"[{section.Key}]");
                        foreach (var item in section)
                        {
                            writer.WriteLine();
                            item.entry?.WriteDescription(writer);
                            writer.WriteLine($"{item.Key.Key} = {item.entry?.GetSerializedValue() ?? item.value}");
                        }
                        writer.WriteLine();
                    }
                }
            }
        }

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException($"Type {typeof(T)} is not supported by the config system. Supported types: {string.Join(", ", TomlTypeConverter.GetSupportedTypes().Select(x => x.Name).ToArray())}");
            lock (ioLock)
            {
                if (Entries.TryGetValue(configDefinition, out var existing))
                    return existing as ConfigEntry<T> ?? throw new InvalidOperationException($"The setting {configDefinition} is already bound with another type");
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                Entries[configDefinition] = entry;
                if (OrphanedEntries.TryGetValue(configDefinition, out string serialized))
                {
                    disableSaving = true;
                    try { entry.SetSerializedValue(serialized); } finally { disableSaving = false; }
                    OrphanedEntries.Remove(configDefinition);
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, string description)
            => Bind(configDefinition, defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
            => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public bool TryGetEntry<T>(ConfigDefinition configDefinition, out ConfigEntry<T> entry)
        {
            lock (ioLock)
            {
                entry = Entries.TryGetValue(configDefinition, out var found) ? found as ConfigEntry<T> : null;
                return entry != null;
            }
        }
        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry) => TryGetEntry(new ConfigDefinition(section, key), out entry);

        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntry));
            if (SaveOnConfigSet && !disableSaving) Save();
        }

        public ConfigEntryBase this[ConfigDefinition key]
        {
            get { lock (ioLock) return Entries[key]; }
            set => throw new InvalidOperationException("Directly setting a config entry is not supported");
        }
        public ConfigEntryBase this[string section, string key] => this[new ConfigDefinition(section, key)];
        public ICollection<ConfigDefinition> Keys { get { lock (ioLock) return Entries.Keys.ToArray(); } }
        public ICollection<ConfigEntryBase> Values { get { lock (ioLock) return Entries.Values.ToArray(); } }
        public int Count { get { lock (ioLock) return Entries.Count; } }
        public bool IsReadOnly => false;
        public bool ContainsKey(ConfigDefinition key) { lock (ioLock) return Entries.ContainsKey(key); }
        public bool Contains(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) { lock (ioLock) return ((ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>)Entries).Contains(item); }
        public bool TryGetValue(ConfigDefinition key, out ConfigEntryBase value) { lock (ioLock) return Entries.TryGetValue(key, out value); }
        public void Add(ConfigDefinition key, ConfigEntryBase value) => throw new InvalidOperationException("Use Bind to add config entries");
        public void Add(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) => Add(item.Key, item.Value);
        public bool Remove(ConfigDefinition key) { lock (ioLock) return Entries.Remove(key); }
        public bool Remove(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) { lock (ioLock) return ((ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>)Entries).Remove(item); }
        public void Clear() { lock (ioLock) Entries.Clear(); }
        public void CopyTo(KeyValuePair<ConfigDefinition, ConfigEntryBase>[] array, int arrayIndex) { lock (ioLock) ((ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>)Entries).CopyTo(array, arrayIndex); }
        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() { lock (ioLock) return Entries.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();
        private readonly KeyCode[] allKeys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            if (mainKey == KeyCode.None && modifiers != null && modifiers.Any()) throw new ArgumentException("Can't set mainKey to KeyCode.None if there are any modifiers");
            allKeys = new[] { mainKey }.Concat((modifiers ?? Array.Empty<KeyCode>()).Where(k => k != KeyCode.None && k != mainKey).Distinct().OrderBy(k => (int)k)).ToArray();
        }
        private KeyboardShortcut(KeyCode[] keys) { allKeys = keys; }

        public KeyCode MainKey => allKeys != null && allKeys.Length > 0 ? allKeys[0] : KeyCode.None;
        public IEnumerable<KeyCode> Modifiers => allKeys?.Skip(1) ?? Enumerable.Empty<KeyCode>();

        public static KeyboardShortcut Deserialize(string str)
        {
            try
            {
                var parts = (str ?? "").Split(new[] { ' ', '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => (KeyCode)Enum.Parse(typeof(KeyCode), x, true)).ToArray();
                return parts.Length == 0 ? Empty : new KeyboardShortcut(parts[0], parts.Skip(1).ToArray());
            }
            catch (Exception) { return Empty; }
        }
        public string Serialize() => allKeys == null || allKeys.Length == 0 ? "None" : string.Join(" + ", allKeys.Select(x => x.ToString()).ToArray());

        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifiersHeld();
        public bool IsPressed() => MainKey != KeyCode.None && Input.GetKey(MainKey) && ModifiersHeld();
        public bool IsUp() => MainKey != KeyCode.None && Input.GetKeyUp(MainKey) && ModifiersHeld();
        private bool ModifiersHeld() => Modifiers.All(Input.GetKey);

        public override string ToString() => MainKey == KeyCode.None ? "Not set" : string.Join(" + ", allKeys.Select(x => x.ToString()).ToArray());
        public override bool Equals(object obj) => obj is KeyboardShortcut other && MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
        public override int GetHashCode() => MainKey == KeyCode.None ? 0 : allKeys.Aggregate(allKeys.Length, (h, k) => unchecked(h * 31 + (int)k));
    }

    public class TypeConverter
    {
        public Func<object, Type, string> ConvertToString { get; set; }
        public Func<string, Type, object> ConvertToObject { get; set; }
    }

    public static class TomlTypeConverter
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private static readonly Dictionary<Type, TypeConverter> Converters = new Dictionary<Type, TypeConverter>
        {
            [typeof(string)] = new TypeConverter { ConvertToString = (o, t) => Escape((string)o), ConvertToObject = (s, t) => Unescape(s) },
            [typeof(bool)] = new TypeConverter { ConvertToString = (o, t) => ((bool)o).ToString().ToLowerInvariant(), ConvertToObject = (s, t) => bool.Parse(s) },
            [typeof(KeyboardShortcut)] = new TypeConverter { ConvertToString = (o, t) => ((KeyboardShortcut)o).Serialize(), ConvertToObject = (s, t) => KeyboardShortcut.Deserialize(s) },
            [typeof(Color)] = new TypeConverter
            {
                ConvertToString = (o, t) => { var c = (Color)o; return Hex(c.r) + Hex(c.g) + Hex(c.b) + Hex(c.a); },
                ConvertToObject = (s, t) =>
                {
                    s = s.Trim().TrimStart('#');
                    if (s.Length != 6 && s.Length != 8) throw new FormatException("Invalid colour string: " + s);
                    float P(int i) => int.Parse(s.Substring(i, 2), NumberStyles.HexNumber) / 255f;
                    return new Color(P(0), P(2), P(4), s.Length == 8 ? P(6) : 1f);
                }
            },
            [typeof(Vector2)] = Floats(o => { var v = (Vector2)o; return new[] { ("x", v.x), ("y", v.y) }; }, f => new Vector2(f[0], f[1]), "x", "y"),
            [typeof(Vector3)] = Floats(o => { var v = (Vector3)o; return new[] { ("x", v.x), ("y", v.y), ("z", v.z) }; }, f => new Vector3(f[0], f[1], f[2]), "x", "y", "z"),
            [typeof(Vector4)] = Floats(o => { var v = (Vector4)o; return new[] { ("x", v.x), ("y", v.y), ("z", v.z), ("w", v.w) }; }, f => new Vector4(f[0], f[1], f[2], f[3]), "x", "y", "z", "w"),
            [typeof(Quaternion)] = Floats(o => { var v = (Quaternion)o; return new[] { ("x", v.x), ("y", v.y), ("z", v.z), ("w", v.w) }; }, f => new Quaternion(f[0], f[1], f[2], f[3]), "x", "y", "z", "w"),
        };

        static TomlTypeConverter()
        {
            foreach (var t in new[] { typeof(sbyte), typeof(byte), typeof(short), typeof(ushort), typeof(int), typeof(uint), typeof(long), typeof(ulong), typeof(float), typeof(double), typeof(decimal) })
                Converters[t] = new TypeConverter
                {
                    ConvertToString = (o, type) => ((IFormattable)o).ToString(null, Inv),
                    ConvertToObject = (s, type) => Convert.ChangeType(s.Trim(), type, Inv)
                };
        }

        private static string Hex(float f) => ((int)Math.Round(Math.Max(0f, Math.Min(1f, f)) * 255f)).ToString("X2");

        private static TypeConverter Floats(Func<object, (string, float)[]> parts, Func<float[], object> make, params string[] names) => new TypeConverter
        {
            ConvertToString = (o, t) => "{ " + string.Join(", ", parts(o).Select(p => "\"" + p.Item1 + "\":" + p.Item2.ToString("R", Inv)).ToArray()) + " }",
            ConvertToObject = (s, t) =>
            {
                var values = new float[names.Length];
                foreach (var pair in s.Trim().TrimStart('{').TrimEnd('}').Split(','))
                {
                    var kv = pair.Split(':');
                    if (kv.Length != 2) continue;
                    int i = Array.IndexOf(names, kv[0].Trim().Trim('"'));
                    if (i >= 0) values[i] = float.Parse(kv[1].Trim(), Inv);
                }
                return make(values);
            }
        };

        private static string Escape(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            var sb = new StringBuilder(s.Length + 2);
            foreach (char c in s)
                switch (c)
                {
                    case '\\': sb.Append(@"\\"); break;
                    case '\n': sb.Append(@"\n"); break;
                    case '\r': sb.Append(@"\r"); break;
                    case '\t': sb.Append(@"\t"); break;
                    case '"': sb.Append("\\\""); break;
                    default: sb.Append(c); break;
                }
            return sb.ToString();
        }

        private static string Unescape(string s)
        {
            if (string.IsNullOrEmpty(s) || s.IndexOf('\\') < 0) return s ?? string.Empty;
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

        public static TypeConverter GetConverter(Type valueType)
        {
            if (valueType == null) throw new ArgumentNullException(nameof(valueType));
            if (valueType.IsEnum) return new TypeConverter
            {
                ConvertToString = (o, t) => o.ToString(),
                ConvertToObject = (s, t) => Enum.Parse(t, s, true)
            };
            return Converters.TryGetValue(valueType, out var c) ? c : null;
        }
        public static bool AddConverter(Type type, TypeConverter converter)
        {
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (CanConvert(type)) return false;
            Converters.Add(type, converter);
            return true;
        }
        public static bool CanConvert(Type type) => GetConverter(type) != null;
        public static IEnumerable<Type> GetSupportedTypes() => Converters.Keys;
        public static string ConvertToString(object value, Type valueType)
        {
            var conv = GetConverter(valueType) ?? throw new InvalidOperationException("Cannot convert from type " + valueType);
            return conv.ConvertToString(value, valueType);
        }
        public static object ConvertToValue(string value, Type valueType)
        {
            var conv = GetConverter(valueType) ?? throw new InvalidOperationException("Cannot convert to type " + valueType.Name);
            return conv.ConvertToObject(value, valueType);
        }
        public static T ConvertToValue<T>(string value) => (T)ConvertToValue(value, typeof(T));
    }
}
