// Stand-in for BepInEx's plug-in base class and its [BepInPlugin]/[BepInDependency] attributes.
using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx;

public abstract class BaseUnityPlugin : MonoBehaviour
{
    // The engine creates components with Activator, so this runs before Awake.
    protected BaseUnityPlugin()
    {
        // The constructor fails and throws when the class has no [BepInPlugin] attribute, much as
        // BepInEx does.
        BepInPlugin metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
        if (metadata == null) throw new InvalidOperationException(GetType().FullName + " has no [BepInPlugin] attribute");
        if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info))
        {
            info = new PluginInfo(metadata);
            Chainloader.PluginInfos[metadata.GUID] = info;
        }
        info.Instance = this;
        Info = info;
        Logger = new ManualLogSource(metadata.Name);
        Config = new ConfigFile(Path.Combine(Chainloader.ConfigFolder, metadata.GUID + ".cfg"));
    }

    public ManualLogSource Logger { get; }

    public ConfigFile Config { get; }

    public PluginInfo Info { get; }
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class BepInPlugin : Attribute
{
    public BepInPlugin(string GUID, string Name, string Version)
    {
        this.GUID = GUID;
        this.Name = Name;
        this.Version = Version;
    }

    public string GUID { get; }

    public string Name { get; }

    /// <summary>
    /// Version stays the text passed in, while BepInEx parses it into a System.Version.
    /// </summary>
    public string Version { get; }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class BepInDependency : Attribute
{
    public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
    {
        this.DependencyGUID = DependencyGUID;
        this.Flags = Flags;
    }

    public string DependencyGUID { get; }

    public DependencyFlags Flags { get; }

    public enum DependencyFlags
    {
        HardDependency = 1,
        SoftDependency = 2
    }
}

/// <summary>
/// This stub holds only the metadata and the instance. BepInEx's PluginInfo also carries
/// dependencies, location and other details.
/// </summary>
public sealed class PluginInfo
{
    internal PluginInfo(BepInPlugin metadata)
    {
        Metadata = metadata;
    }

    public BepInPlugin Metadata { get; }

    public BaseUnityPlugin Instance { get; internal set; }
}
