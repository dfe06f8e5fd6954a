// Stand-in for BepInEx, the plug-in loader (BepInPlugin, BepInDependency, Paths,
// BaseUnityPlugin, the chainloader, ConfigFile in BepInEx's .cfg format, and its logger).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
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
            this.Version = new Version(Version);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }
        /// <summary>
        /// Every dependency here is a hard one, so a missing GUID always stops the plug-in from
        /// loading; BepInEx also takes flags and lets a soft dependency be absent.
        /// </summary>
        public BepInDependency(string DependencyGUID) { this.DependencyGUID = DependencyGUID; }
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; internal set; } = Path.GetFullPath("BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public BepInPlugin Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            Info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(Info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.GUID + ".cfg"), true, Info);
        }
    }

    /// <summary>Loads the plug-in types found in a folder, dependencies first, each on the manager object.</summary>
    public static class Chainloader
    {
        public static readonly List<BaseUnityPlugin> Plugins = new List<BaseUnityPlugin>();
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        public static void Start(string pluginFolder, string bepInExRoot)
        {
            Paths.BepInExRootPath = Path.GetFullPath(bepInExRoot);
            Directory.CreateDirectory(Paths.ConfigPath);
            var found = new Dictionary<string, Type>();
            // Only DLLs directly in this folder are scanned, while BepInEx also searches the
            // subfolders of its plug-in folder.
            foreach (var dll in Directory.GetFiles(pluginFolder, "*.dll").OrderBy(f => f, StringComparer.Ordinal))
            {
                Type[] types;
                try { types = Assembly.LoadFrom(dll).GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                catch (BadImageFormatException) { continue; }
                foreach (var t in types)
                    if (!t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() is BepInPlugin info)
                        found[info.GUID] = t;
            }
            Log.LogInfo(found.Count + " plugins to load");
            var manager = new GameObject("BepInEx_Manager");
            var loaded = new HashSet<string>();
            var pending = found.Keys.ToList();
            while (pending.Count > 0)
            {
                var ready = pending.FirstOrDefault(g => Deps(found[g]).All(loaded.Contains));
                if (ready == null)
                {
                    foreach (var g in pending)
                        Log.LogError("Could not load [" + g + "] because it has missing dependencies: " + string.Join(", ", Deps(found[g]).Where(d => !loaded.Contains(d))));
                    break;
                }
                pending.Remove(ready);
                var info = found[ready].GetCustomAttribute<BepInPlugin>();
                Log.LogInfo("Loading [" + info.Name + " " + info.Version + "]");
                Plugins.Add((BaseUnityPlugin)manager.AddComponent(found[ready]));
                loaded.Add(ready);
            }
        }

        private static IEnumerable<string> Deps(Type t) => t.GetCustomAttributes<BepInDependency>().Select(d => d.DependencyGUID);
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Error, Warning, Info, Debug }

    /// <summary>Prints as BepInEx's console does; debug lines are not shown there by default.</summary>
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            // Debug is dropped here, at the source, while BepInEx hands every level to its
            // listeners and lets each one filter.
            if (level == LogLevel.Debug) return;
            Console.WriteLine("[" + level.ToString().PadRight(7) + ":" + SourceName.PadLeft(10) + "] " + data);
        }
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value neither saves the file nor raises an event; in BepInEx a set saves and
        /// raises SettingChanged.
        /// </summary>
        public T Value { get; set; }
    }

    /// <summary>A .cfg file: read at start, written back with every bound setting.</summary>
    public class ConfigFile
    {
        private readonly string m_path;
        private readonly BepInPlugin m_owner;
        private readonly Dictionary<string, string> m_read = new Dictionary<string, string>();
        private readonly List<(string section, string key, string description, string type, string def, Func<string> value)> m_entries
            = new List<(string, string, string, string, string, Func<string>)>();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            m_path = configPath;
            m_owner = ownerMetadata;
            // saveOnInit is ignored, so the file is first written by Bind; BepInEx saves in the
            // constructor when it is true.
            if (!File.Exists(m_path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(m_path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.IndexOf('=') > 0)
                {
                    int eq = line.IndexOf('=');
                    m_read[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Binding the same section and key twice adds a second entry, while BepInEx returns
            // the first one.
            var entry = new ConfigEntry<T> { Value = defaultValue };
            if (m_read.TryGetValue(section + "\n" + key, out var text))
            {
                try { entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }
            m_entries.Add((section, key, description, TypeName(typeof(T)), Text(defaultValue), () => Text(entry.Value)));
            Save();
            return entry;
        }

        private static string TypeName(Type t) => t == typeof(bool) ? "Boolean" : t == typeof(int) ? "Int32" : t == typeof(float) ? "Single" : t.Name;
        private static string Text(object v) => v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture);

        private void Save()
        {
            var sb = new StringBuilder();
            sb.Append("## Settings file was created by plugin ").Append(m_owner.Name).Append(" v").Append(m_owner.Version).AppendLine();
            sb.Append("## Plugin GUID: ").Append(m_owner.GUID).AppendLine().AppendLine();
            foreach (var group in m_entries.GroupBy(e => e.section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(group.Key).Append(']').AppendLine().AppendLine();
                foreach (var e in group.OrderBy(e => e.key, StringComparer.Ordinal))
                {
                    sb.Append("## ").Append(e.description).AppendLine();
                    sb.Append("# Setting type: ").Append(e.type).AppendLine();
                    sb.Append("# Default value: ").Append(e.def).AppendLine();
                    sb.Append(e.key).Append(" = ").Append(e.value()).AppendLine().AppendLine();
                }
            }
            File.WriteAllText(m_path, sb.ToString());
        }
    }
}
