// Stand-in for BepInEx's chainloader: loads the plug-in DLLs of a folder, orders them by dependency and adds each to a manager GameObject.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap;

public static class Chainloader
{
    private static readonly ManualLogSource log = new ManualLogSource("BepInEx");

    // Set by the host before loading; LogOutput.log goes to RootFolder, <GUID>.cfg files to ConfigFolder.
    public static string RootFolder = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
    public static string ConfigFolder = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");

    public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

    public static GameObject ManagerObject { get; private set; }

    // Host: loads every *.dll under pluginFolder and starts the BepInPlugin classes found in them.
    public static void LoadPlugins(string pluginFolder)
    {
        Dictionary<string, Type> found = new Dictionary<string, Type>();
        // Every DLL is loaded by reflection here. BepInEx first scans DLLs with Mono.Cecil and
        // caches the result.
        foreach (string path in Directory.GetFiles(pluginFolder, "*.dll", SearchOption.AllDirectories))
        {
            foreach (Type type in PluginTypes(LoadAssembly(path)))
            {
                string guid = Metadata(type).GUID;
                if (PluginInfos.ContainsKey(guid) || found.ContainsKey(guid)) log.LogWarning($"Skipping [{guid}] from {path}: a plug-in with this GUID is already loaded");
                else found[guid] = type;
            }
        }

        // A plug-in whose hard dependency is absent (or was itself skipped) is skipped.
        bool removed = true;
        // The only check is for a missing hard dependency. BepInEx also checks a dependency's
        // minimum version and [BepInIncompatibility], and this stub has neither.
        while (removed)
        {
            removed = false;
            foreach (Type type in found.Values.ToList())
            {
                BepInDependency missing = Dependencies(type).FirstOrDefault(dependency =>
                    dependency.Flags == BepInDependency.DependencyFlags.HardDependency
                    && !found.ContainsKey(dependency.DependencyGUID) && !PluginInfos.ContainsKey(dependency.DependencyGUID));
                if (missing == null) continue;
                log.LogWarning($"Could not load [{Metadata(type).Name}] because it has a missing dependency: {missing.DependencyGUID}");
                found.Remove(Metadata(type).GUID);
                removed = true;
            }
        }

        List<Type> ordered = new List<Type>();
        foreach (Type type in found.Values) AddAfterDependencies(type, found, ordered, new HashSet<Type>());

        foreach (Type type in ordered) PluginInfos[Metadata(type).GUID] = new PluginInfo(Metadata(type));

        if (ManagerObject == null)
        {
            ManagerObject = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
        }
        foreach (Type type in ordered)
        {
            BepInPlugin metadata = Metadata(type);
            log.LogInfo($"Loading [{metadata.Name} {metadata.Version}]");
            try
            {
                ManagerObject.AddComponent(type);
            }
            catch (Exception exception)
            {
                // The failure is only logged, and plug-ins that depend on the failed one are still
                // added. BepInEx records a failed GUID and skips plug-ins that depend on it.
                log.LogError($"Error loading [{metadata.Name}]: {exception.GetBaseException()}");
            }
        }
        log.LogInfo($"{ordered.Count} plugins loaded");
    }

    private static void AddAfterDependencies(Type type, Dictionary<string, Type> found, List<Type> ordered, HashSet<Type> visiting)
    {
        if (ordered.Contains(type) || !visiting.Add(type)) return;
        foreach (BepInDependency dependency in Dependencies(type))
        {
            if (found.TryGetValue(dependency.DependencyGUID, out Type dependencyType)) AddAfterDependencies(dependencyType, found, ordered, visiting);
        }
        ordered.Add(type);
    }

    private static Assembly LoadAssembly(string path)
    {
        try
        {
            AssemblyName name = AssemblyName.GetAssemblyName(path);
            Assembly loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(assembly => assembly.GetName().Name == name.Name);
            return loaded ?? Assembly.LoadFrom(path);
        }
        catch (Exception exception)
        {
            log.LogWarning($"Could not load {path}: {exception.Message}");
            return null;
        }
    }

    private static IEnumerable<Type> PluginTypes(Assembly assembly)
    {
        if (assembly == null) return Enumerable.Empty<Type>();
        Type[] types;
        try { types = assembly.GetTypes(); }
        catch (ReflectionTypeLoadException exception) { types = exception.Types.Where(type => type != null).ToArray(); }
        return types.Where(type => !type.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(type) && Metadata(type) != null);
    }

    private static BepInPlugin Metadata(Type type)
    {
        return (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
    }

    private static IEnumerable<BepInDependency> Dependencies(Type type)
    {
        return Attribute.GetCustomAttributes(type, typeof(BepInDependency)).Cast<BepInDependency>();
    }
}
