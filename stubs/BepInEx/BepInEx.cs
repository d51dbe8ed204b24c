// Stand-in for BepInEx: plug-in attributes, BaseUnityPlugin with its Config and Logger, the chainloader's plug-in list.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = new Version(version); }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public BepInDependency(string guid, string minimumVersion) { DependencyGUID = guid; MinimumVersion = new Version(minimumVersion); }
        public string DependencyGUID { get; }
        public Version MinimumVersion { get; }
    }

    /// <summary>
    /// BepInEx sets ConfigPath once, from its own root folder at start-up; here it follows the
    /// working folder at the time the class is first used.
    /// </summary>
    public static class Paths
    {
        /// <summary>The folder the .cfg files live in; BepInEx/config under the working folder.</summary>
        public static string ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private ConfigFile config;
        private ManualLogSource logger;
        private BepInPlugin Info => (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
        protected ConfigFile Config => config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, Info.GUID + ".cfg"), true);
        protected ManualLogSource Logger => logger ??= new ManualLogSource(Info.Name);
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// A plain sequence; BepInEx's LogLevel is a flags enum that also has None, Fatal and All.
    /// </summary>
    public enum LogLevel { Error, Warning, Message, Info, Debug }

    public class ManualLogSource
    {
        /// <summary>Every line written, for hosts that read the log back.</summary>
        public static event Action<LogLevel, string, string> Written;
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }
        /// <summary>
        /// Prints straight to the console and raises Written; BepInEx instead hands each line to
        /// its registered log listeners.
        /// </summary>
        public void Log(LogLevel level, object data)
        {
            System.Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
            Written?.Invoke(level, SourceName, data?.ToString());
        }
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}
