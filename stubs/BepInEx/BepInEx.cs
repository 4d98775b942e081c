// Stand-in for BepInEx, the plug-in loader, which is not to be had here: the plug-in base class
// and attributes, the config folder, <GUID>.cfg config files and the console log. The host (the
// example) plays the chainloader's part.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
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
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    [Flags]
    public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        /// <summary>The path of the plug-in's dll.</summary>
        public string Location { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>BepInEx/config of the game; the host sets it before loading plug-ins.</summary>
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(meta.Name);
            Directory.CreateDirectory(Paths.ConfigPath);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        private void Log(string nivel, object dato) => Console.WriteLine($"[{nivel}:{SourceName}] {dato}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public string Description { get; internal set; }
        internal abstract string Texto { get; }
        internal abstract object Defecto { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile archivo;
        private T valor;
        internal ConfigEntry(ConfigFile archivo, T valor, T defecto) { this.archivo = archivo; this.valor = valor; DefaultValue = defecto; }

        public T DefaultValue { get; }
        /// <summary>Setting a value writes the file.</summary>
        public T Value { get => valor; set { valor = value; archivo.Save(); } }
        internal override string Texto => valor is bool b ? (b ? "true" : "false") : Convert.ToString(valor, CultureInfo.InvariantCulture);
        internal override object Defecto => DefaultValue;
    }

    /// <summary>An ini-style file: [Section], "## description" and "Key = Value" lines.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), string> leidos = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> entradas = new List<ConfigEntryBase>();

        public string ConfigFilePath { get; }

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string seccion = "";
            foreach (string linea in File.ReadAllLines(configPath))
            {
                string t = linea.Trim();
                if (t.StartsWith("[") && t.EndsWith("]")) seccion = t.Substring(1, t.Length - 2).Trim();
                else if (!t.StartsWith("#") && t.IndexOf('=') > 0)
                    leidos[(seccion, t.Substring(0, t.IndexOf('=')).Trim())] = t.Substring(t.IndexOf('=') + 1).Trim();
            }
        }

        /// <summary>A value in the file wins over the default; one that does not parse gives the
        /// default. The file is written with every bound entry.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            T valor = defaultValue;
            if (leidos.TryGetValue((section, key), out string texto))
            {
                // Convert.ChangeType cannot make an enum from text, so an enum setting read from
                // the file comes back as its default, whereas BepInEx parses enums.
                try { valor = (T)Convert.ChangeType(texto, typeof(T), CultureInfo.InvariantCulture); }
                catch (Exception) { valor = defaultValue; }
            }
            // Binding the same section and key again adds a second entry, which Save then writes
            // twice; BepInEx instead returns the entry already bound.
            var e = new ConfigEntry<T>(this, valor, defaultValue) { Section = section, Key = key, Description = description };
            entradas.Add(e);
            Save();
            return e;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            // Only bound entries are written, so keys read from the file but never bound are
            // dropped at the first Bind; BepInEx keeps such orphaned entries and writes them back.
            foreach (var grupo in entradas.GroupBy(e => e.Section))
            {
                sb.Append('[').Append(grupo.Key).Append("]\n\n");
                foreach (var e in grupo)
                {
                    if (!string.IsNullOrEmpty(e.Description)) sb.Append("## ").Append(e.Description).Append('\n');
                    // Convert.ToString writes a bool default as True or False, whereas BepInEx
                    // writes true or false here, as in the value line.
                    sb.Append("# Default value: ").Append(Convert.ToString(e.Defecto, CultureInfo.InvariantCulture)).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(e.Texto).Append("\n\n");
                }
            }
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}
