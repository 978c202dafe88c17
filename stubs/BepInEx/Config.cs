// Stand-in for BepInEx (BepInEx.Configuration): a .cfg file of sections and typed entries, read back on load and saved on change.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        // Values read from the file that no Bind has claimed yet.
        readonly Dictionary<(string, string), string> orphans = new Dictionary<(string, string), string>();
        readonly List<(string, string)> orphanOrder = new List<(string, string)>();

        /// <summary>
        /// saveOnInit is never read in this stub, whereas in BepInEx a true value lets the
        /// constructor write the file.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            OwnerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
        }

        public string ConfigFilePath { get; }
        public BepInPlugin OwnerMetadata { get; }
        internal bool loading;

        /// <summary>
        /// A section and key that were never bound give null in this stub, unlike BepInEx, whose
        /// indexer throws KeyNotFoundException.
        /// </summary>
        public ConfigEntryBase this[string section, string key] =>
            entries.FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Binding the same section and key twice adds a second entry in this stub, whereas BepInEx
        /// returns the entry already bound. This stub also saves on every Bind, whereas BepInEx
        /// saves only when SaveOnConfigSet is on.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            if (orphans.TryGetValue((section, key), out string text))
            {
                orphans.Remove((section, key));
                orphanOrder.Remove((section, key));
                loading = true;
                try { entry.SetSerializedValue(text); } finally { loading = false; }
            }
            entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>Reads the file; its values are kept for later binds.</summary>
        public void Reload()
        {
            Read(File.ReadAllLines(ConfigFilePath));
        }

        /// <summary>
        /// Every value read goes to the orphan table, even when its key is already bound, so a
        /// Reload never changes a bound entry in this stub. BepInEx passes those values on to the
        /// bound entries.
        /// </summary>
        void Read(string[] lines)
        {
            string section = "";
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                (string, string) id = (section, line.Substring(0, eq).Trim());
                string value = line.Substring(eq + 1).Trim();
                if (!orphans.ContainsKey(id)) orphanOrder.Add(id);
                orphans[id] = value;
            }
        }

        public void Save()
        {
            var text = new StringBuilder();
            if (OwnerMetadata != null) text.AppendLine("## " + OwnerMetadata.Name + " " + OwnerMetadata.Version + " (" + OwnerMetadata.GUID + ")").AppendLine();
            IEnumerable<string> sections = entries.Select(e => e.Definition.Section).Concat(orphanOrder.Select(o => o.Item1)).Distinct();
            foreach (string section in sections)
            {
                text.AppendLine("[" + section + "]").AppendLine();
                foreach (ConfigEntryBase e in entries.Where(e => e.Definition.Section == section))
                {
                    foreach (string line in e.Description.Description.Split('\n').Where(l => l.Trim().Length > 0))
                        text.AppendLine("## " + line.Trim());
                    text.AppendLine("# Setting type: " + e.SettingType.Name);
                    text.AppendLine("# Default value: " + ConfigEntryBase.Format(e.DefaultValue));
                    if (e.Description.AcceptableValues != null) text.AppendLine(e.Description.AcceptableValues.ToDescriptionString());
                    text.AppendLine(e.Definition.Key + " = " + e.GetSerializedValue()).AppendLine();
                }
                foreach ((string, string) o in orphanOrder.Where(o => o.Item1 == section))
                    text.AppendLine(o.Item2 + " = " + orphans[o]).AppendLine();
            }
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }

    /// <summary>
    /// This stub has no value equality and no key check, whereas BepInEx compares definitions by
    /// section and key and rejects characters such as '=' or newlines.
    /// </summary>
    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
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
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = settingType;
            Description = description;
            DefaultValue = defaultValue;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => Format(BoxedValue);

        /// <summary>Sets the value from its text form; text that does not parse leaves the value as it is.</summary>
        public void SetSerializedValue(string value)
        {
            object parsed;
            try { parsed = Parse(value, SettingType); }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is ArgumentException) { return; }
            BoxedValue = parsed;
        }

        internal static string Format(object value) => value switch
        {
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };

        static object Parse(string text, Type type)
        {
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        protected object Clamp(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
        protected void OnSettingChanged() { if (!ConfigFile.loading) ConfigFile.Save(); }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            value = (T)Clamp(defaultValue);
        }

        public T Value
        {
            get => value;
            set
            {
                this.value = (T)Clamp(value);
                OnSettingChanged();
            }
        }

        public override object BoxedValue { get => value; set => Value = (T)value; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// This stub does not check the bounds, whereas BepInEx throws ArgumentException when
        /// minValue is not below maxValue.
        /// </summary>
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

        public override string ToDescriptionString() => "# Acceptable value range: From " + ConfigEntryBase.Format(MinValue) + " to " + ConfigEntryBase.Format(MaxValue);
    }
}
