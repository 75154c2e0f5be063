// Stand-in for BepInEx 5's plugin base, its attribute, PluginInfo and Paths.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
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
            try { this.Version = new Version(Version); } catch { this.Version = null; }
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }

        public override string ToString() => $"{Metadata.Name} {Metadata.Version}";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException("Can't create an instance of " + GetType().FullName + " because it inherits from BaseUnityPlugin and the BepInPlugin attribute is missing.");
            if (Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var info)) info.Instance = this;
            // This stub builds a bare ManualLogSource, while BepInEx's BaseUnityPlugin gets its
            // logger from Logger.CreateLogSource, which also adds the source to Logger.Sources.
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }
    }

    public static class Paths
    {
        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string PluginPath { get; private set; }
        internal static string CorePath;

        // Until Chainloader.Initialize names the game: beside the running program (e.g. a test host).
        static Paths() => SetPaths(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MINDNIGHT.exe"));

        internal static void SetPaths(string gameExePath)
        {
            GameRootPath = Path.GetDirectoryName(Path.GetFullPath(gameExePath));
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
            CorePath = Path.Combine(BepInExRootPath, "core");
        }
    }
}
