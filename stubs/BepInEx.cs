// Stand-in for the BepInEx mod loader: the plug-in base class and its attribute, the config
// folder, a log source that writes to standard output, a config file that binds, reads and
// saves a real .cfg file, and a loader that puts each plug-in of an assembly on a new object.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public partial class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    public static partial class Paths
    {
        /// <summary>
        /// Starts as the current directory and can be set; in BepInEx this property is read-only
        /// and points at the config folder under the BepInEx root.
        /// </summary>
        public static string ConfigPath { get; set; } = Directory.GetCurrentDirectory();
    }

    public abstract partial class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        // As the loader does, the config file and the log source exist before Awake runs.
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info != null ? info.Name : GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (info != null ? info.GUID : GetType().FullName) + ".cfg"), false, info);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static partial class Chainloader
    {
        // Points the config folder at configRoot and puts every plug-in class of the assembly on
        // a new object of its own, which runs its Awake.
        public static List<BaseUnityPlugin> LoadPlugins(string configRoot, Assembly assembly)
        {
            Paths.ConfigPath = configRoot;
            Directory.CreateDirectory(configRoot);
            List<BaseUnityPlugin> plugins = new List<BaseUnityPlugin>();
            foreach (Type type in assembly.GetTypes())
            {
                BepInPlugin info = type.GetCustomAttribute<BepInPlugin>();
                if (info == null || type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                // Each plug-in gets a GameObject of its own, named by its GUID. The BepInEx
                // chainloader instead puts every plug-in on one shared manager object, and it
                // checks dependencies and incompatibilities before loading.
                plugins.Add((BaseUnityPlugin)new GameObject(info.GUID).AddComponent(type));
            }
            return plugins;
        }
    }
}

namespace BepInEx.Logging
{
    public partial class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }
        public void LogDebug(object data) { Write("Debug", data); }

        private void Write(string level, object data)
        {
            // Writes straight to standard output. A BepInEx log source instead raises its log
            // event, and the registered log listeners, such as the console and the disk log, pick
            // that up.
            System.Console.Out.WriteLine("[" + level + ":" + SourceName + "] " + data);
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed partial class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        /// <summary>
        /// Accepts any section and key. BepInEx throws here on null, on text with whitespace around
        /// it, and on characters such as '=', brackets, quotes or tabs.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public bool Equals(ConfigDefinition other) =>
            other != null && string.Equals(Section, other.Section) && string.Equals(Key, other.Key);
        public override int GetHashCode() => (Section ?? "").GetHashCode() * 31 + (Key ?? "").GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public partial class ConfigDescription
    {
        public string Description { get; }

        public ConfigDescription(string description) { Description = description ?? ""; }
    }

    public abstract partial class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
            }
            catch (Exception e)
            {
                ConfigFile.Log.LogError("Config value of setting \"" + Definition + "\" could not be read and keeps its default (" +
                    TomlTypeConverter.ConvertToString(DefaultValue, SettingType) + "): " + e.Message);
            }
        }

        protected void OnSettingChanged()
        {
            // Only saves the file. BepInEx also raises SettingChanged on the entry and on the
            // file, and neither event exists in this stub.
            if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
        }
    }

    public sealed partial class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _value = defaultValue;
        }

        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                OnSettingChanged();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    public partial class ConfigFile
    {
        internal static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        private readonly BepInPlugin _owner;
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        // Values the file holds that nothing has bound (yet): kept, and written back on Save.
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin owner = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = owner;
            if (File.Exists(ConfigFilePath)) Read();
            else if (saveOnInit) Save();
        }

        private void Read()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                if (line[0] == '[' && line[line.Length - 1] == ']')
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int at = line.IndexOf('=');
                if (at <= 0) continue;
                _orphans[new ConfigDefinition(section, line.Substring(0, at).Trim())] = line.Substring(at + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        // The entry takes the file's value when the file has one that converts.
        public ConfigEntry<T> Bind<T>(ConfigDefinition definition, T defaultValue, ConfigDescription description = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException("Type " + typeof(T) + " has no config converter");
            ConfigEntryBase had = _entries.Find(e => e.Definition.Equals(definition));
            if (had != null) return (ConfigEntry<T>)had;

            ConfigEntry<T> entry = new ConfigEntry<T>(this, definition, defaultValue, description);
            _entries.Add(entry);
            bool save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            if (_orphans.TryGetValue(definition, out string text))
            {
                _orphans.Remove(definition);
                entry.SetSerializedValue(text);
            }
            SaveOnConfigSet = save;
            if (save) Save();
            return entry;
        }

        public bool Remove(ConfigDefinition key) =>
            _entries.RemoveAll(e => e.Definition.Equals(key)) + (_orphans.Remove(key) ? 1 : 0) > 0;

        // Writes every bound entry, with its description, type and default, and every value of
        // the file that nothing bound; sections in name order.
        public void Save()
        {
            SortedDictionary<string, StringBuilder> sections = new SortedDictionary<string, StringBuilder>(StringComparer.Ordinal);
            foreach (ConfigEntryBase entry in _entries)
            {
                StringBuilder sb = SectionOf(sections, entry.Definition.Section);
                if (entry.Description.Description.Length > 0)
                    sb.Append("## ").AppendLine(entry.Description.Description.Replace("\n", "\n## "));
                sb.Append("# Setting type: ").AppendLine(entry.SettingType.Name);
                sb.Append("# Default value: ").AppendLine(TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType));
                sb.Append(entry.Definition.Key).Append(" = ").AppendLine(entry.GetSerializedValue()).AppendLine();
            }
            foreach (KeyValuePair<ConfigDefinition, string> orphan in _orphans)
                SectionOf(sections, orphan.Key.Section).Append(orphan.Key.Key).Append(" = ").AppendLine(orphan.Value).AppendLine();

            StringBuilder all = new StringBuilder();
            if (_owner != null)
                all.Append("## Settings file was created by plugin ").Append(_owner.Name).Append(" v").AppendLine(_owner.Version)
                   .Append("## Plugin GUID: ").AppendLine(_owner.GUID).AppendLine();
            foreach (KeyValuePair<string, StringBuilder> section in sections)
                all.Append('[').Append(section.Key).AppendLine("]").AppendLine().Append(section.Value);
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, all.ToString());
        }

        private static StringBuilder SectionOf(SortedDictionary<string, StringBuilder> sections, string name)
        {
            if (!sections.TryGetValue(name, out StringBuilder sb)) sections[name] = sb = new StringBuilder();
            return sb;
        }
    }

    public partial class TypeConverter
    {
        public Func<object, Type, string> ConvertToString { get; set; }
        public Func<string, Type, object> ConvertToObject { get; set; }
    }

    // Turns setting values into the text of the .cfg file and back.
    public static partial class TomlTypeConverter
    {
        private static readonly TypeConverter Enums = new TypeConverter
        {
            ConvertToString = (value, type) => value.ToString(),
            ConvertToObject = (text, type) => Enum.Parse(type, text.Trim(), true)
        };

        /// <summary>
        /// Only these types and enums convert. The BepInEx table also covers the other integer
        /// types, decimal, Color, Vector3, Vector4 and Quaternion, and KeyboardShortcut registers
        /// its own converter. Binding any of those types throws here but works in BepInEx.
        /// </summary>
        private static readonly Dictionary<Type, TypeConverter> Converters = new Dictionary<Type, TypeConverter>
        {
            [typeof(string)] = new TypeConverter
            {
                ConvertToString = (value, type) => ((string)value ?? "").Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r"),
                ConvertToObject = (text, type) => Unescape(text)
            },
            [typeof(bool)] = new TypeConverter
            {
                ConvertToString = (value, type) => (bool)value ? "true" : "false",
                ConvertToObject = (text, type) => bool.Parse(text.Trim())
            },
            [typeof(int)] = new TypeConverter
            {
                ConvertToString = (value, type) => ((int)value).ToString(CultureInfo.InvariantCulture),
                ConvertToObject = (text, type) => int.Parse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture)
            },
            [typeof(float)] = new TypeConverter
            {
                ConvertToString = (value, type) => ((float)value).ToString(CultureInfo.InvariantCulture),
                ConvertToObject = (text, type) => float.Parse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture)
            },
            [typeof(double)] = new TypeConverter
            {
                ConvertToString = (value, type) => ((double)value).ToString(CultureInfo.InvariantCulture),
                ConvertToObject = (text, type) => double.Parse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture)
            },
            [typeof(Vector2)] = new TypeConverter
            {
                ConvertToString = (value, type) => ((Vector2)value).x.ToString(CultureInfo.InvariantCulture) + ", " +
                                                   ((Vector2)value).y.ToString(CultureInfo.InvariantCulture),
                ConvertToObject = (text, type) =>
                {
                    // Reads the "x, y" form that the writer above makes. BepInEx stores a Vector2
                    // as Unity JSON such as {"x":1.0,"y":2.0}, so a value written by one is not
                    // read by the other.
                    string[] parts = text.Split(',');
                    if (parts.Length != 2) throw new FormatException(text + " is not two numbers \"x, y\".");
                    return new Vector2(float.Parse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture),
                        float.Parse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture));
                }
            },
        };

        public static TypeConverter GetConverter(Type valueType) =>
            valueType.IsEnum ? Enums : Converters.TryGetValue(valueType, out TypeConverter converter) ? converter : null;

        public static bool CanConvert(Type type) => GetConverter(type) != null;

        public static bool AddConverter(Type type, TypeConverter converter)
        {
            if (CanConvert(type)) return false;
            Converters.Add(type, converter);
            return true;
        }

        public static string ConvertToString(object value, Type valueType) => Need(valueType).ConvertToString(value, valueType);

        public static object ConvertToValue(string value, Type valueType) => Need(valueType).ConvertToObject(value, valueType);

        private static TypeConverter Need(Type type) =>
            GetConverter(type) ?? throw new InvalidOperationException("No config converter for " + type);

        private static string Unescape(string text)
        {
            StringBuilder sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\\' && i + 1 < text.Length)
                {
                    char next = text[++i];
                    sb.Append(next == 'n' ? '\n' : next == 'r' ? '\r' : next);
                }
                else sb.Append(c);
            }
            return sb.ToString();
        }
    }

    public partial struct KeyboardShortcut
    {
        /// <summary>
        /// Has only the two getters, and nothing here sets them, so every value is the default. The
        /// BepInEx struct also has a constructor, IsDown, IsPressed and IsUp, and it has a config
        /// converter.
        /// </summary>
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers { get; }
    }
}
