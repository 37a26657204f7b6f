// Stand-in for the BepInEx mod loader: the plug-in attribute and base class, the loader, config files and log sources.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using System.Text;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // A plug-in registers itself as it is created, so one added by hand counts as loaded too.
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
            PluginInfo info = new PluginInfo();
            info.Metadata = metadata;
            info.Instance = this;
            Chainloader.PluginInfos[metadata.GUID] = info;
        }

        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }
    }

    public static class Paths
    {
        // The game's folder is the host program's own folder.
        public static string GameRootPath
        {
            get { return AppContext.BaseDirectory; }
        }

        public static string PluginPath
        {
            get { return Path.Combine(GameRootPath, "BepInEx", "plugins"); }
        }

        public static string CorePath
        {
            get { return Path.Combine(GameRootPath, "BepInEx", "core"); }
        }

        public static string ConfigPath
        {
            get { return Path.Combine(GameRootPath, "BepInEx", "config"); }
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // Loads every plug-in class of the DLLs in BepInEx/plugins, each on its own game object.
        public static void Start()
        {
            AssemblyLoadContext.Default.Resolving += (context, name) =>
            {
                string[] folders = { Paths.CorePath, Paths.PluginPath };
                foreach (string folder in folders)
                {
                    string path = Path.Combine(folder, name.Name + ".dll");
                    if (File.Exists(path))
                    {
                        return context.LoadFromAssemblyPath(path);
                    }
                }
                return null;
            };
            if (!Directory.Exists(Paths.PluginPath))
            {
                return;
            }
            string[] files = Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories);
            Array.Sort(files, StringComparer.Ordinal);
            // Plug-ins are created in ordinal order of their file paths, with no dependency or
            // incompatibility checks. BepInEx, by contrast, sorts plug-ins by their declared
            // dependencies before loading them.
            foreach (string file in files)
            {
                Assembly assembly = AssemblyLoadContext.Default.LoadFromAssemblyPath(file);
                foreach (Type type in assembly.GetTypes())
                {
                    if (!type.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(type) && type.GetCustomAttribute<BepInPlugin>() != null)
                    {
                        GameObject holder = new GameObject(type.FullName);
                        UnityEngine.Object.DontDestroyOnLoad(holder);
                        // Here every plug-in class gets a separate object, unlike BepInEx, which
                        // adds all plug-ins as components of one shared manager object.
                        holder.AddComponent(type);
                    }
                }
            }
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        public ConfigEntry(T value)
        {
            Value = value;
        }

        public T Value { get; set; }
    }

    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, string> stored = new Dictionary<string, string>();
        private readonly List<string> sections = new List<string>();
        private readonly List<string[]> lines = new List<string[]>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path))
            {
                return;
            }
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (!line.StartsWith("#") && equals > 0)
                {
                    stored[section + "\n" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
        }

        // The file's value wins over the default; the file is written anew with every bound entry.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = defaultValue;
            string text;
            if (stored.TryGetValue(section + "\n" + key, out text))
            {
                try
                {
                    value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {
                    value = defaultValue;
                }
            }
            if (!sections.Contains(section))
            {
                sections.Add(section);
            }
            lines.Add(new string[] { section, key, Format(value), Format(defaultValue), description });
            Save();
            return new ConfigEntry<T>(value);
        }

        private static string Format(object value)
        {
            string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            return value is bool ? text.ToLowerInvariant() : text;
        }

        private void Save()
        {
            StringBuilder file = new StringBuilder();
            foreach (string section in sections)
            {
                file.Append("[").Append(section).Append("]\n");
                foreach (string[] entry in lines)
                {
                    if (entry[0] == section)
                    {
                        file.Append("\n## ").Append(entry[4]).Append("\n# Default value: ").Append(entry[3]).Append("\n")
                            .Append(entry[1]).Append(" = ").Append(entry[2]).Append("\n");
                    }
                }
                file.Append("\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, file.ToString());
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName)
        {
            this.sourceName = sourceName;
        }

        public void LogInfo(object data)
        {
            Write("Info", data);
        }

        public void LogWarning(object data)
        {
            Write("Warning", data);
        }

        public void LogError(object data)
        {
            Write("Error", data);
        }

        private void Write(string level, object data)
        {
            // Messages go straight to standard output with no listeners or log file. BepInEx
            // instead hands them to its registered log listeners, such as the console and its log
            // file.
            Console.WriteLine("[" + level + ":" + sourceName + "] " + data);
        }
    }
}
