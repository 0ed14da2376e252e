// Stand-in for BepInEx's config file (BepInEx.dll can't be had here). A bound entry takes the value that the
// .cfg file holds for its key, else its default, and the file is written anew with every bound entry.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly Dictionary<string, string> m_fileValues = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                string section = "";
                foreach (string rawLine in File.ReadAllLines(configPath))
                {
                    string line = rawLine.Trim();
                    int equals = line.IndexOf('=');
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2);
                    }
                    else if (!line.StartsWith("#") && equals > 0)
                    {
                        m_fileValues[section + "\n" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                    }
                }
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; private set; }

        /// <summary>
        /// Binding the same section and key twice adds a second entry here, and Save writes both.
        /// BepInEx instead returns the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> entry = new ConfigEntry<T>(section, key, defaultValue, description);
            string text;
            if (m_fileValues.TryGetValue(section + "\n" + key, out text))
            {
                try
                {
                    entry.Value = (T)ConfigEntryBase.Parse(text, typeof(T));
                }
                catch (FormatException)
                {
                }
                catch (ArgumentException)
                {
                }
            }

            m_entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// This stub writes only bound entries, in bind order, with a header wherever the section
        /// changes, so keys that are in the file but not bound are lost. BepInEx keeps such
        /// orphaned keys and groups its output by sorted section.
        /// </summary>
        public void Save()
        {
            StringBuilder text = new StringBuilder();
            string section = null;
            foreach (ConfigEntryBase entry in m_entries)
            {
                if (entry.Section != section)
                {
                    section = entry.Section;
                    text.AppendLine("[" + section + "]").AppendLine();
                }
                text.AppendLine("## " + entry.Description);
                text.AppendLine("# Setting type: " + entry.SettingType.Name);
                text.AppendLine("# Default value: " + ConfigEntryBase.Format(entry.DefaultValue));
                text.AppendLine(entry.Key + " = " + ConfigEntryBase.Format(entry.BoxedValue)).AppendLine();
            }

            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key, Type settingType, object defaultValue, string description)
        {
            Section = section;
            Key = key;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public string Section { get; private set; }
        public string Key { get; private set; }
        public Type SettingType { get; private set; }
        public object DefaultValue { get; private set; }
        public string Description { get; private set; }
        public abstract object BoxedValue { get; }

        internal static object Parse(string text, Type type)
        {
            if (type.IsEnum)
            {
                return Enum.Parse(type, text, true);
            }

            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        internal static string Format(object value)
        {
            return value is bool ? value.ToString().ToLowerInvariant() : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigEntry(string section, string key, T defaultValue, string description)
            : base(section, key, typeof(T), defaultValue, description)
        {
            Value = defaultValue;
        }

        /// <summary>
        /// This is a plain property: setting it neither raises SettingChanged nor saves the file,
        /// as BepInEx's setter does.
        /// </summary>
        public T Value { get; set; }

        public override object BoxedValue { get { return Value; } }
    }
}
