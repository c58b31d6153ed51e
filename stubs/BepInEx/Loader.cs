// Stand-in for the BepInEx mod loader, written from the plug-in's calls: the plug-in attributes,
// BaseUnityPlugin with its Logger and Config, and Chainloader.PluginInfos. Chainloader.Load is
// the host's entry: it creates a plug-in the way the loader does (on the loader's GameObject,
// with its config file in Paths.ConfigPath) and lists it in PluginInfos.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed partial class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name; this.Version = new Version(Version);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed partial class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID; this.Flags = Flags;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed partial class BepInIncompatibility : Attribute
    {
        public string IncompatibilityGUID { get; }
        public BepInIncompatibility(string IncompatibilityGUID) { this.IncompatibilityGUID = IncompatibilityGUID; }
    }

    /// <summary>Where the loader keeps the plug-ins' config files; the host sets it.</summary>
    public static partial class Paths
    {
        public static string ConfigPath = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    public partial class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract partial class BaseUnityPlugin : MonoBehaviour
    {
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static partial class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>The loader's own object, which every plug-in component is added to.</summary>
        public static GameObject ManagerObject { get; private set; }

        /// <summary>
        /// Loads one plug-in type as the loader does: refuses it when an incompatible plug-in is
        /// loaded or a hard dependency is missing, else adds it to the manager object (its Awake
        /// runs there) and lists it under its GUID. Returns the instance, or null when refused.
        /// </summary>
        public static T Load<T>() where T : BaseUnityPlugin => (T)Load(typeof(T));

        public static BaseUnityPlugin Load(Type type)
        {
            BepInPlugin meta = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
            foreach (BepInIncompatibility no in Attribute.GetCustomAttributes(type, typeof(BepInIncompatibility)))
                if (PluginInfos.ContainsKey(no.IncompatibilityGUID)) return Refuse(meta, "incompatible with " + no.IncompatibilityGUID);
            foreach (BepInDependency dep in Attribute.GetCustomAttributes(type, typeof(BepInDependency)))
                if ((dep.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(dep.DependencyGUID))
                    return Refuse(meta, "missing dependency " + dep.DependencyGUID);
            if (!ManagerObject)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            PluginInfo info = new PluginInfo { Metadata = meta };
            PluginInfos[meta.GUID] = info;
            info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(type);
            return info.Instance;
        }

        private static BaseUnityPlugin Refuse(BepInPlugin meta, string why)
        {
            Logging.Logger.CreateLogSource("BepInEx").LogError("Could not load [" + meta.Name + "]: " + why);
            return null;
        }

        /// <summary>Forgets every plug-in and the manager object (a host starting afresh).</summary>
        public static void Reset()
        {
            PluginInfos.Clear();
            if (ManagerObject) UnityEngine.Object.DestroyImmediate(ManagerObject);
            ManagerObject = null;
        }
    }
}
