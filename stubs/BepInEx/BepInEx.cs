// Stand-in for BepInEx (the plug-in loader): BaseUnityPlugin, the plug-in attributes, the
// Configuration types (a plain "[Section]" / "Key = value" .cfg file read at start and
// written back) and a ManualLogSource that writes "[Level:Source] message" to the console.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    public static class Paths
    {
        /// <summary>Where the .cfg files live; the host sets it before plug-ins start.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config");
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// A class without a BepInPlugin attribute falls back to its type name for the log source
        /// and the .cfg file name in this stub, whereas BepInEx throws an InvalidOperationException
        /// for such a class.
        /// </summary>
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = (BepInPlugin)GetType().GetCustomAttributes(typeof(BepInPlugin), true).FirstOrDefault();
            string guid = meta != null ? meta.GUID : GetType().Name;
            Logger = new ManualLogSource(meta != null ? meta.Name : GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, guid + ".cfg"), true);
        }

        public ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>
    /// Empty in this stub, whereas the BepInEx Chainloader holds the loaded plug-ins (PluginInfos)
    /// and starts them.
    /// </summary>
    public static class Chainloader { }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public class ManualLogSource
    {
        /// <summary>Every line written, for a host that wants to read the log back.</summary>
        public static event Action<LogLevel, string, string> LineWritten;

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            string text = data?.ToString() ?? "";
            Console.WriteLine("[" + level + ":" + SourceName + "] " + text);
            LineWritten?.Invoke(level, SourceName, text);
        }

        public void LogFatal(object data) { Log(LogLevel.Fatal, data); }
        public void LogError(object data) { Log(LogLevel.Error, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogMessage(object data) { Log(LogLevel.Message, data); }
        public void LogInfo(object data) { Log(LogLevel.Info, data); }
        public void LogDebug(object data) { Log(LogLevel.Debug, data); }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription description)
        {
            File = file;
            Section = section;
            Key = key;
            Description = description;
        }

        public ConfigFile File { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }
        public abstract object DefaultValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, description)
        {
            DefaultValue = defaultValue;
            _value = defaultValue;
        }

        public override object DefaultValue { get; }

        public T Value
        {
            get { return _value; }
            set
            {
                object clamped = Description?.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
                if (Equals(_value, clamped)) return;
                _value = (T)clamped;
                File.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue { get { return Value; } set { Value = (T)value; } }

        public event EventHandler SettingChanged;
    }

    /// <summary>A .cfg file of "[Section]" headers and "Key = value" lines. Values in the file
    /// when it is opened take the place of the defaults that Bind is given.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<string, string> _fromFile = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        /// <summary>
        /// saveOnInit is ignored here, so a missing file is first written by the first Bind;
        /// BepInEx writes it at once when saveOnInit is true.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (!System.IO.File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in System.IO.File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _fromFile[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            ConfigEntry<T> existing = _entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Section == section && e.Key == key);
            if (existing != null) return existing;
            ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            _entries.Add(entry);
            if (_fromFile.TryGetValue(section + "\n" + key, out string text))
            {
                try { entry.BoxedValue = Parse(typeof(T), text); }
                catch (Exception) { }
            }
            // This stub saves on every Bind, while BepInEx saves here only while SaveOnConfigSet
            // is true, which is its default.
            Save();
            return entry;
        }

        /// <summary>
        /// Only bound entries are written, so keys read from the file that no Bind asked for are
        /// lost on the first save; BepInEx keeps them as orphaned entries and writes them back.
        /// This stub also writes none of the BepInEx header lines or the "# Setting type" and "#
        /// Default value" lines.
        /// </summary>
        public void Save()
        {
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            List<string> lines = new List<string>();
            foreach (IGrouping<string, ConfigEntryBase> section in _entries.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                lines.Add("[" + section.Key + "]");
                lines.Add("");
                foreach (ConfigEntryBase e in section)
                {
                    if (!string.IsNullOrEmpty(e.Description?.Description)) lines.Add("## " + e.Description.Description.Replace("\n", " "));
                    lines.Add(e.Key + " = " + Format(e.BoxedValue));
                    lines.Add("");
                }
            }
            System.IO.File.WriteAllLines(ConfigFilePath, lines);
        }

        private static string Format(object value)
        {
            return value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value?.ToString() ?? "";
        }

        private static object Parse(Type type, string text)
        {
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
