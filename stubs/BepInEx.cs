// Stand-in for BepInEx, the plug-in loader: the attributes, the plug-in base class and its log.
using System;
using System.Reflection;
using UnityEngine;

namespace BepInEx;

public class BepInPlugin : Attribute
{
    /// <summary>
    /// Version is ignored here, while BepInEx's attribute parses it and keeps it as a Version
    /// property.
    /// </summary>
    public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
    public string GUID { get; }
    public string Name { get; }
}
public class BepInDependency : Attribute { public BepInDependency(string DependencyGUID) { } }
public record PluginInfo(BepInPlugin Metadata);
public record ManualLogSource(string SourceName) { public void LogInfo(object data) => Console.WriteLine($"[Info   :{SourceName}] {data}"); }
public abstract class BaseUnityPlugin : MonoBehaviour
{
    protected BaseUnityPlugin() { Info = new PluginInfo(GetType().GetCustomAttribute<BepInPlugin>()); Logger = new ManualLogSource(Info.Metadata.Name); }
    public PluginInfo Info { get; }
    protected ManualLogSource Logger { get; }
}
