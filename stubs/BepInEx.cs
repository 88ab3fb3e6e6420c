// Stand-in for the BepInEx mod loader (BepInEx, BepInEx.Configuration, BepInEx.Logging), which can't be had
// here: a plain replacement with only the members that Vindsail calls. The config file is really read and
// written; the log prints to the console.
namespace BepInEx
{
    using System;
    using System.IO;
    using System.Reflection;
    using BepInEx.Configuration;
    using BepInEx.Logging;
    using UnityEngine;

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    /// <summary>A plugin's base: its settings are in BepInEx/config/GUID.cfg under the working folder.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        protected ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using UnityEngine;

    /// <summary>A settings file of "[Section]" headers, "## description" lines and "Key = value" lines.</summary>
    public class ConfigFile
    {
        private readonly string m_path;
        private readonly Dictionary<string, string> m_read = new Dictionary<string, string>();
        private readonly List<(string Section, Func<string> Text)> m_bound = new List<(string, Func<string>)>();

        public ConfigFile(string path)
        {
            m_path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith('[')) section = line.Trim('[', ']');
                else if (!line.StartsWith('#') && equals > 0) m_read[section + "." + line[..equals].Trim()] = line[(equals + 1)..].Trim();
            }
        }

        /// <summary>The setting's value from the file, or the default; the file is then written with every bound setting.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> entry = new ConfigEntry<T> { Value = defaultValue };
            if (m_read.TryGetValue(section + "." + key, out string text))
            {
                entry.Value = typeof(T) == typeof(KeyboardShortcut)
                    ? (T)(object)new KeyboardShortcut(Enum.Parse<KeyCode>(text, true))
                    : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            m_bound.Add((section, () => FormattableString.Invariant($"## {description}\n{key} = {entry.Value}\n\n")));
            string file = "";
            for (int i = 0; i < m_bound.Count; i++)
            {
                if (i == 0 || m_bound[i].Section != m_bound[i - 1].Section) file += $"[{m_bound[i].Section}]\n";
                file += m_bound[i].Text();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(m_path));
            File.WriteAllText(m_path, file);
            return entry;
        }
    }

    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    public struct KeyboardShortcut
    {
        public KeyboardShortcut(KeyCode mainKey)
        {
            MainKey = mainKey;
        }

        public KeyCode MainKey { get; }

        public bool IsDown() => Input.GetKeyDown(MainKey);

        public override string ToString() => MainKey.ToString();
    }
}

namespace BepInEx.Logging
{
    /// <summary>A named log, printed to the console as the loader's console shows it.</summary>
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogWarning(object data) => System.Console.WriteLine($"[Warning:{SourceName}] {data}");
    }
}
