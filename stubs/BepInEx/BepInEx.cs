// Stand-in for the BepInEx plug-in loader: the plug-in base class with its config file and log,
// the plug-in attribute, and keyboard input (the keys are set by the host's part).
using System;
using System.Collections.Generic;
using System.IO;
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

    /// <summary>
    /// Real BepInEx fixes ConfigPath under its own folder with no public setter; here it is
    /// settable.
    /// </summary>
    public static class Paths
    {
        /// <summary>The folder of the plug-ins' .cfg files, named by the host's part.</summary>
        public static string ConfigPath { get; set; } = "config";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }
    }

    public class InputSystem
    {
        public readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        public readonly HashSet<KeyCode> pressedThisFrame = new HashSet<KeyCode>();

        public bool GetKey(KeyCode key) => held.Contains(key);
        public bool GetKeyDown(KeyCode key) => pressedThisFrame.Contains(key);
    }

    public static class UnityInput
    {
        public static InputSystem Current { get; } = new InputSystem();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void LogInfo(object data) => Log("Info   ", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error  ", data);

        /// <summary>
        /// Writes straight to the console, whereas real BepInEx hands each entry to its registered
        /// log listeners.
        /// </summary>
        private void Log(string level, object data) => Console.WriteLine($"[{level}: {SourceName}] {data}");
    }
}
