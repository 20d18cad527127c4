// Stand-in for BepInEx (no registry serves it): only what AiqueOdio calls.
using System;
using System.Collections.Generic;
using UnityEngine;
namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
        public string GUID { get; } public string Name { get; } public Version Version { get; }
    }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
        public string DependencyGUID { get; } public DependencyFlags Flags { get; }
    }
    public class PluginInfo { public BepInPlugin Metadata { get; internal set; } public BaseUnityPlugin Instance { get; internal set; } }
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        Logging.ManualLogSource logger;
        protected Logging.ManualLogSource Logger => logger ??= new Logging.ManualLogSource(((BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin)))?.Name ?? GetType().Name);
    }
}
namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static BaseUnityPlugin LoadPlugin(Type pluginType)
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(pluginType, typeof(BepInPlugin)) ?? throw new ArgumentException(pluginType + " has no [BepInPlugin]");
            var info = PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta };
            return info.Instance = (BaseUnityPlugin)new GameObject(meta.Name).AddComponent(pluginType);
        }
    }
}
namespace BepInEx.Logging
{
    [Flags] public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }
    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ManualLogSource source) { Data = data; Level = level; Source = source; }
        public object Data { get; } public LogLevel Level { get; } public ManualLogSource Source { get; }
    }
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;
        /// <summary>
        /// Prints every message to the console itself before raising LogEvent. In BepInEx,
        /// ManualLogSource.Log only raises LogEvent, and the registered listeners decide where the
        /// text goes.
        /// </summary>
        public void Log(LogLevel level, object data) { Console.WriteLine($"[{level}:{SourceName}] {data}"); LogEvent?.Invoke(this, new LogEventArgs(data, level, this)); }
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}
