// Stand-in for BepInEx's plug-in base class, its attributes, PluginInfo and Paths (plain loader).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException("Can't create an instance of " + GetType().FullName + " because it inherits from BaseUnityPlugin and the BepInPlugin attribute is missing.");
            Info = Chainloader.PluginInfos.TryGetValue(meta.GUID, out PluginInfo info) && info.Type == GetType() ? info : new PluginInfo(GetType());
            Info.Instance ??= this;
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out System.Version v) ? v : new System.Version(0, 0, 0);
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

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public class PluginInfo
    {
        internal PluginInfo(Type type)
        {
            Type = type;
            Metadata = type.GetCustomAttribute<BepInPlugin>();
            Dependencies = type.GetCustomAttributes<BepInDependency>().ToList();
            Location = type.Assembly.Location;
        }

        internal Type Type { get; }
        public BepInPlugin Metadata { get; }
        public IEnumerable<BepInDependency> Dependencies { get; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; }
        public override string ToString() => Metadata.Name + " " + Metadata.Version;
    }

    public static class Paths
    {
        /// <summary>
        /// In this stub the default game root is a Valheim folder under the application's base
        /// directory, created together with its config and plugins folders. Real BepInEx sets these
        /// paths from the running game's location.
        /// </summary>
        static Paths() => SetGameRoot(Path.Combine(AppContext.BaseDirectory, "Valheim"));

        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");

        // Host-only (not BepInEx API): puts the game root (and so BepInEx/config, BepInEx/plugins) in a given directory.
        public static void SetGameRoot(string gameRoot)
        {
            GameRootPath = Path.GetFullPath(gameRoot);
            Directory.CreateDirectory(ConfigPath);
            Directory.CreateDirectory(PluginPath);
        }
    }
}
