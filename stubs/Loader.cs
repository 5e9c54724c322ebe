// Stand-in for the mod loader (namespaces BepInEx, BepInEx.Logging), and for Harmony.UnpatchSelf, which the mod
// loader's Harmony build has and Lib.Harmony lacks.
using System;
using System.Reflection;

namespace BepInEx {
[AttributeUsage(AttributeTargets.Class)]
public class BepInPlugin : Attribute {
    public string GUID { get; }
    public string Name { get; }
    public Version Version { get; }
    public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
}

public class PluginInfo { public BepInPlugin Metadata { get; internal set; } }

public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour {
    public PluginInfo Info { get; }
    protected BepInEx.Logging.ManualLogSource Logger { get; }
    protected BaseUnityPlugin() {
        Info = new PluginInfo { Metadata = GetType().GetCustomAttribute<BepInPlugin>() };
        Logger = new BepInEx.Logging.ManualLogSource(Info.Metadata.Name);
    }
}
}

namespace BepInEx.Logging {
// Writes each line to the console as the loader's console shows it.
public class ManualLogSource {
    public string SourceName { get; }
    public ManualLogSource(string sourceName) => SourceName = sourceName;
    public void LogInfo(object data) => Log("Info", data);
    public void LogWarning(object data) => Log("Warning", data);
    void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
}
}

namespace HarmonyLib {
public static class HarmonyExtensions {
    // Removes every patch that this instance's Id applied.
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
}
