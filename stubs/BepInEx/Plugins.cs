// Stand-in for BepInEx's plugin base (BepInPlugin, BaseUnityPlugin, Paths) and its UnityInput.
// A plugin gets its config file, named after its GUID in Paths.ConfigPath, and a log source when
// it is created.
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
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        /// <summary>The folder of the plugins' config files; the host sets it.</summary>
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException(GetType().Name + " has no BepInPlugin attribute.");
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    /// <summary>The keyboard and mouse as the loader reports them; the host sets the state of each frame.</summary>
    public sealed class UnityInput
    {
        public static UnityInput Current { get; } = new();

        public HashSet<KeyCode> Held { get; } = new();
        public HashSet<KeyCode> Pressed { get; } = new();

        public bool anyKey => Held.Count > 0;
        public bool GetKey(KeyCode key) => Held.Contains(key);
        public bool GetKeyDown(KeyCode key) => Pressed.Contains(key);
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string _source;

        public ManualLogSource(string source) => _source = source;

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data) => Console.Out.WriteLine("[" + level + ": " + _source + "] " + data);
    }
}
