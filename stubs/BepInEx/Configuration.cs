// Stand-in for BepInEx configuration: a ConfigFile backed by a real <GUID>.cfg file ([Section] and
// Key = value lines), typed entries with SettingChanged, and the text forms of bool, string,
// KeyboardShortcut and Vector2.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace BepInEx.Configuration
{
    /// <summary>
    /// Only bool, string, KeyboardShortcut and Vector2 can be bound here, and AcceptableValues is
    /// stored but never applied when a value is set, whereas BepInEx converts many more types, such
    /// as numbers and enums, and clamps each new value to its acceptable range.
    /// </summary>
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition o) => o != null && o.Section == Section && o.Key == Key;
        public override bool Equals(object o) => Equals(o as ConfigDefinition);
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
    }

    public abstract class AcceptableValueBase
    {
        public abstract bool IsValid(object value);
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description; AcceptableValues = acceptableValues; Tags = tags ?? new object[0];
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }
        public object DefaultValue { get; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition def, object defaultValue, ConfigDescription desc)
        {
            ConfigFile = file; Definition = def; DefaultValue = defaultValue; Description = desc ?? new ConfigDescription("");
        }

        public string GetSerializedValue() => TomlTypeConverter.ToText(BoxedValue, SettingType);
        public void SetSerializedValue(string text)
        {
            try { BoxedValue = TomlTypeConverter.FromText(text, SettingType); }
            catch (Exception) { /* an unreadable value keeps the current one, as BepInEx does */ }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition def, T defaultValue, ConfigDescription desc)
            : base(file, def, defaultValue, desc) { value = defaultValue; }

        public T Value
        {
            get => value;
            set
            {
                if (Equals(this.value, value)) return;
                this.value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged();
            }
        }
        public override Type SettingType => typeof(T);
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly object sync = new object();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // values read from the file for keys nobody has bound yet
        private readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin owner;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            lock (sync)
            {
                var def = new ConfigDefinition(section, key);
                if (entries.TryGetValue(def, out var old)) return (ConfigEntry<T>)old;
                TomlTypeConverter.Check(typeof(T));
                var entry = new ConfigEntry<T>(this, def, defaultValue, configDescription);
                entries[def] = entry;
                if (orphans.TryGetValue(def, out string text)) { orphans.Remove(def); entry.SetSerializedValue(text); }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        /// <summary>Reads the file again and sets every bound entry found in it.</summary>
        public void Reload()
        {
            lock (sync)
            {
                // Orphans read earlier stay even after their key has left the file, and no reload
                // event is raised, whereas BepInEx clears the orphans first and raises
                // ConfigReloaded afterwards.
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    string value = line.Substring(eq + 1).Trim();
                    if (entries.TryGetValue(def, out var e)) e.SetSerializedValue(value);
                    else orphans[def] = value;
                }
            }
        }

        public void Save()
        {
            lock (sync)
            {
                var sb = new StringBuilder();
                if (owner != null)
                    sb.Append($"## Settings file was created by plugin {owner.Name} v{owner.Version}\n## Plugin GUID: {owner.GUID}\n\n");
                var all = entries.Keys.Concat(orphans.Keys).Distinct();
                foreach (var group in all.GroupBy(d => d.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    sb.Append('[').Append(group.Key).Append("]\n\n");
                    foreach (var def in group)
                    {
                        if (entries.TryGetValue(def, out var e))
                        {
                            foreach (string d in e.Description.Description.Split('\n')) sb.Append("## ").Append(d).Append('\n');
                            sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                            sb.Append("# Default value: ").Append(TomlTypeConverter.ToText(e.DefaultValue, e.SettingType)).Append('\n');
                            sb.Append(def.Key).Append(" = ").Append(e.GetSerializedValue()).Append("\n\n");
                        }
                        else sb.Append(def.Key).Append(" = ").Append(orphans[def]).Append("\n\n");
                    }
                }
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                File.WriteAllText(ConfigFilePath, sb.ToString());
            }
        }

        internal void OnSettingChanged()
        {
            if (SaveOnConfigSet) Save();
        }
    }

    [Serializable]
    public struct KeyboardShortcut
    {
        public KeyCode MainKey { get; }
        public KeyCode[] Modifiers { get; }

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey; Modifiers = modifiers ?? new KeyCode[0];
        }

        /// <summary>True on the frame the main key goes down while every modifier is held.</summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && (Modifiers ?? new KeyCode[0]).All(Input.GetKey);

        public override string ToString() =>
            MainKey == KeyCode.None ? "Not set" : string.Join(" + ", new[] { MainKey }.Concat(Modifiers ?? new KeyCode[0]));

        public static KeyboardShortcut Deserialize(string text)
        {
            var keys = text.Split('+').Select(k => k.Trim()).Where(k => k.Length > 0 && k != "Not set")
                .Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true)).ToArray();
            return keys.Length == 0 ? new KeyboardShortcut(KeyCode.None) : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public override bool Equals(object o) => o is KeyboardShortcut k && k.ToString() == ToString();
        public override int GetHashCode() => ToString().GetHashCode();
    }

    public static class TomlTypeConverter
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        internal static void Check(Type t)
        {
            if (t != typeof(bool) && t != typeof(string) && t != typeof(KeyboardShortcut) && t != typeof(Vector2))
                throw new ArgumentException($"Type {t} is not supported by the config system");
        }

        public static string ToText(object value, Type t)
        {
            if (t == typeof(bool)) return (bool)value ? "true" : "false";
            if (t == typeof(Vector2)) { var v = (Vector2)value; return string.Format(Inv, "{{\"x\":{0},\"y\":{1}}}", v.x, v.y); }
            // Strings are written and read back without escaping, whereas BepInEx escapes
            // backslashes, quotes and line breaks.
            return value?.ToString() ?? "";
        }

        public static object FromText(string text, Type t)
        {
            if (t == typeof(bool)) return bool.Parse(text);
            if (t == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            if (t == typeof(Vector2))
            {
                var n = Regex.Matches(text, @"-?[0-9]+(\.[0-9]+)?([eE][-+]?[0-9]+)?").Cast<Match>().Select(m => float.Parse(m.Value, Inv)).ToArray();
                return new Vector2(n[0], n[1]);
            }
            return text;
        }
    }
}
