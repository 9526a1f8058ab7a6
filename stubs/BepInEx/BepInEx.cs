// Stand-in for BepInEx 5, the mod loader that loads TalentTree Tweaks into Valheim: the plug-in
// attributes, BaseUnityPlugin with its Logger and Config, and the chainloader's list of loaded
// plug-ins (filled by the host, as BepInEx's chainloader does). Only the members that are called.
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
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
    public sealed class BepInDependency : Attribute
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

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName) => this.ProcessName = ProcessName;
        public string ProcessName { get; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo { Metadata = metadata, Instance = this };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile();
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>The loaded plug-ins by GUID.</summary>
        public static System.Collections.Generic.Dictionary<string, PluginInfo> PluginInfos { get; } = new();
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Warning = 4, Info = 16 }

    /// <summary>Writes each line as BepInEx's console does: [Level  :Source] text.</summary>
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void Log(LogLevel level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
    }
}
