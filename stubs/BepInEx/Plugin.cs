// Stand-in for BepInEx (plug-in loader): plug-in base class and attributes, plug-in table, paths and console logging.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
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
            this.Version = new Version(Version);
        }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        /// <summary>
        /// Both arguments are dropped in this stub, whereas BepInEx keeps them as DependencyGUID
        /// and Flags and uses them to order plug-in loading.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags)
        {
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Bootstrap.Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info);
            info.Instance = this;
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    public static class Paths
    {
        public static string ManagedPath { get; private set; } = AppContext.BaseDirectory;
        public static string ConfigPath { get; private set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");

        /// <summary>Stand-in only: the host (or a test) points the loader at the game's managed folder and a config folder.</summary>
        public static void SetPaths(string managedPath, string configPath)
        {
            ManagedPath = managedPath;
            ConfigPath = configPath;
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Stand-in only: lists the plug-in type in PluginInfos, then adds it to the GameObject
        /// (its constructor takes that PluginInfo, then Awake runs).</summary>
        public static BaseUnityPlugin AddPlugin(GameObject host, Type pluginType)
        {
            BepInPlugin metadata = pluginType.GetCustomAttribute<BepInPlugin>();
            PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata };
            return (BaseUnityPlugin)host.AddComponent(pluginType);
        }
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { Error = 2, Warning = 4, Info = 16 }

    /// <summary>Writes "[Level  :Source] message" lines to the console.</summary>
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        /// <summary>
        /// This stub writes straight to the console, whereas BepInEx raises a log event that its
        /// registered listeners handle.
        /// </summary>
        public void Log(LogLevel level, object data) => Console.Out.WriteLine("[{0,-7}:{1}] {2}", level, SourceName, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
