// Stand-in for the BepInEx mod loader (BepInEx.dll can't be had here): the plug-in attribute, the plug-in
// base class with its config file and logger, and the config folder. The host creates plug-ins itself.
using System;
using System.IO;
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

        public string GUID { get; private set; }
        public string Name { get; private set; }
        public Version Version { get; private set; }
    }

    public static class Paths
    {
        /// <summary>The folder of the .cfg files; the host points it where it likes.</summary>
        public static string ConfigPath = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
            Logger = new ManualLogSource(metadata.Name);
        }

        public ConfigFile Config { get; private set; }
        protected ManualLogSource Logger { get; private set; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; private set; }

        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }

        private void Log(string level, object data)
        {
            Console.WriteLine("[{0,-7}:{1,10}] {2}", level, SourceName, data);
        }
    }
}
