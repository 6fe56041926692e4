// Stand-in for BepInEx 5, the plugin loader: only what VoiceFixPlugin uses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// The Version argument is ignored and no Version property exists, unlike BepInEx, which
        /// parses and exposes it.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    /// <summary>
    /// This is a plain class here, unlike BepInEx, where it is a Unity MonoBehaviour, so Awake runs
    /// only when called explicitly.
    /// </summary>
    public abstract class BaseUnityPlugin
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string name;

        public ManualLogSource(string name)
        {
            this.name = name;
        }

        public void LogInfo(object data)
        {
            Console.WriteLine("[Info   :" + name + "] " + data);
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string path;

        public ConfigFile(string path)
        {
            this.path = path;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var lines = new List<string>(File.Exists(path) ? File.ReadAllLines(path) : new string[0]);
            var header = "[" + section + "]";
            var at = lines.IndexOf(header);
            for (var i = at + 1; at >= 0 && i < lines.Count && !lines[i].StartsWith("["); i++)
            {
                var pair = lines[i].Split('=', 2);
                if (pair.Length == 2 && pair[0].Trim() == key)
                {
                    return new ConfigEntry<T> { Value = (T)Convert.ChangeType(pair[1].Trim(), typeof(T)) };
                }
            }
            if (at < 0)
            {
                lines.AddRange(new[] { "", header });
                at = lines.Count - 1;
            }
            lines.InsertRange(at + 1, new[] { "## " + description, key + " = " + defaultValue });
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
            return new ConfigEntry<T> { Value = defaultValue };
        }
    }

    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }
}
