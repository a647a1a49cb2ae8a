// Stand-in for BepInEx: the plugin base class and attribute, the chainloader's plugin list,
// paths, the log source and the .cfg config file (bind, save, reload, keyboard shortcuts).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using StandIns;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : new Version(0, 0);
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; internal set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo { Metadata = meta, Instance = this };
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
            Logger = new ManualLogSource(meta.Name);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Lists a plugin the way the chainloader does once it has loaded it.</summary>
        public static void Register(string guid, string name, BaseUnityPlugin instance = null)
            => PluginInfos[guid] = new PluginInfo { Metadata = new BepInPlugin(guid, name, "1.0.0"), Instance = instance };
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// The levels here are plain sequential values with no None, Fatal or All, whereas BepInEx's
    /// LogLevel is a flags enum that includes them.
    /// </summary>
    public enum LogLevel { Error, Warning, Message, Info, Debug }

    /// <summary>Writes "[Level  :Source] text" to the console and BepInEx/LogOutput.log.</summary>
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            string line = $"[{level,-7}:{SourceName}] {data}";
            HostOutput.Line(line);
            try
            {
                Directory.CreateDirectory(Paths.BepInExRootPath);
                File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), line + Environment.NewLine);
            }
            catch (IOException) { }
        }
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}

namespace BepInEx.Configuration
{
    public readonly struct ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public string Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, string description)
        {
            ConfigFile = file; Definition = definition; SettingType = type; DefaultValue = defaultValue; Description = description;
        }
        internal string Serialize() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
        internal void SetSerialized(string text) => SetValue(TomlTypeConverter.ConvertToValue(text, SettingType), false);
        internal abstract void SetValue(object value, bool save);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T m_value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, string description)
            : base(file, definition, typeof(T), defaultValue, description) { m_value = defaultValue; }

        /// <summary>Setting the value saves the file (SaveOnConfigSet).</summary>
        public T Value { get => m_value; set => SetValue(value, true); }
        public override object BoxedValue { get => m_value; set => Value = (T)value; }

        /// <summary>
        /// This stub raises no SettingChanged event and clamps to no acceptable range before
        /// comparing, both of which BepInEx's ConfigEntry does; otherwise the equal-value skip and
        /// the save on change match.
        /// </summary>
        internal override void SetValue(object value, bool save)
        {
            var v = (T)value;
            if (Equals(v, m_value)) return;
            m_value = v;
            if (save && ConfigFile.SaveOnConfigSet) ConfigFile.Save();
        }
    }

    public class ConfigFile
    {
        readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();
        readonly Dictionary<(string, string), string> m_orphans = new Dictionary<(string, string), string>();
        readonly BepInPlugin m_owner;
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public IEnumerable<ConfigEntryBase> Entries => m_entries;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = configPath;
            m_owner = ownerMetadata;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var existing = m_entries.FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key);
            if (existing != null) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, description);
            m_entries.Add(entry);
            if (m_orphans.TryGetValue((section, key), out var text))
            {
                try { entry.SetSerialized(text); } catch (FormatException) { }
                m_orphans.Remove((section, key));
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>Reads the file and sets every bound entry it names; unknown keys are kept for a later Bind.</summary>
        public void Reload()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                string key = line.Substring(0, eq).Trim(), value = line.Substring(eq + 1).Trim();
                var entry = m_entries.FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key);
                if (entry == null) { m_orphans[(section, key)] = value; continue; }
                // Only a FormatException is swallowed, so an unknown enum or key name throws
                // ArgumentException from Enum.Parse and aborts the rest of the reload. BepInEx
                // instead catches any parse failure per entry and logs a warning.
                try { entry.SetSerialized(value); } catch (FormatException) { }
            }
        }

        public void Save()
        {
            var sb = new StringBuilder();
            if (m_owner != null)
            {
                sb.AppendLine($"## Settings file was created by plugin {m_owner.Name} v{m_owner.Version}");
                sb.AppendLine($"## Plugin GUID: {m_owner.GUID}");
                sb.AppendLine();
            }
            foreach (var group in m_entries.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.AppendLine($"[{group.Key}]");
                sb.AppendLine();
                foreach (var e in group)
                {
                    if (!string.IsNullOrEmpty(e.Description)) sb.AppendLine("## " + e.Description);
                    sb.AppendLine("# Setting type: " + e.SettingType.Name);
                    sb.AppendLine("# Default value: " + TomlTypeConverter.ConvertToString(e.DefaultValue, e.SettingType));
                    sb.AppendLine($"{e.Definition.Key} = {e.Serialize()}");
                    sb.AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }

    public static class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type type)
        {
            if (type == typeof(float)) return ((float)value).ToString(CultureInfo.InvariantCulture);
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (type == typeof(KeyboardShortcut)) return ((KeyboardShortcut)value).Serialize();
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static object ConvertToValue(string text, Type type)
        {
            if (type == typeof(float)) return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (type == typeof(int)) return int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(string)) return text;
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            throw new FormatException("Unsupported setting type " + type.Name);
        }
    }

    public struct KeyboardShortcut
    {
        readonly KeyCode[] m_modifiers;
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => m_modifiers ?? Array.Empty<KeyCode>();

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            m_modifiers = modifiers ?? Array.Empty<KeyCode>();
        }

        static readonly KeyCode[] s_modifierKeys = { KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftAlt, KeyCode.RightAlt };

        /// <summary>Only the exact combination: the main key went down this frame, the shortcut's own
        /// modifiers are held and no other Shift/Ctrl/Alt key is.</summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey)
            && !s_modifierKeys.Except(Modifiers.Append(MainKey)).Any(Input.GetKey);

        public string Serialize() => MainKey == KeyCode.None ? "" : string.Join(" + ", new[] { MainKey }.Concat(Modifiers));
        public override string ToString() => Serialize();

        /// <summary>
        /// An unknown key name throws here, whereas BepInEx's KeyboardShortcut.Deserialize logs an
        /// error and returns Empty.
        /// </summary>
        public static KeyboardShortcut Deserialize(string text)
        {
            var keys = (text ?? "").Split('+').Select(s => s.Trim()).Where(s => s.Length > 0)
                .Select(s => (KeyCode)Enum.Parse(typeof(KeyCode), s, true)).ToArray();
            if (keys.Length == 0) return Empty;
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }
}
