// Stand-in for the plugin loader (BepInEx under IL2CPP), Il2CppInterop and the bits of UnityEngine the plugin
// touches (not the real ones): just enough for the host program (Program.cs) to load and run the plugin.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new SemVer(Version); }
        public string GUID { get; }
        public string Name { get; }
        public SemVer Version { get; }
    }

    /// <summary>A plugin's version as its attribute gives it.</summary>
    public record SemVer(string Text) { public override string ToString() => Text; }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; init; }
        public string Location { get; init; }
    }

    public static class Paths
    {
        /// <summary>BepInEx/config under the server's working folder.</summary>
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public static class MetadataHelper
    {
        public static BepInPlugin GetMetadata(object plugin) => plugin.GetType().GetCustomAttribute<BepInPlugin>();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public static Action<string> Sink = Console.WriteLine;
        public string SourceName { get; }
        public ManualLogSource(string name) { SourceName = name; }
        public void Log(string level, object data) { lock (Sink) Sink($"[{level,-7}:{SourceName,10}] {data}"); }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Unity.IL2CPP
{
    using BepInEx.Logging;

    public abstract class BasePlugin
    {
        public ManualLogSource Log { get; }
        protected BasePlugin() { Log = new ManualLogSource(MetadataHelper.GetMetadata(this)?.Name ?? GetType().Name); }
        public abstract void Load();
        public virtual bool Unload() => false;
        /// <summary>Made through its IntPtr constructor, as the IL2CPP injector does; its Update runs every frame.</summary>
        public T AddComponent<T>() where T : UnityEngine.MonoBehaviour
        {
            var c = (T)Activator.CreateInstance(typeof(T), IntPtr.Zero);
            UnityEngine.MonoBehaviour.Live.Add(c);
            return c;
        }
    }

    public class IL2CPPChainloader
    {
        public static IL2CPPChainloader Instance { get; } = new();
        public Dictionary<string, PluginInfo> Plugins { get; } = new();
    }
}

namespace Il2CppSystem
{
    /// <summary>The IL2CPP type handle; here it wraps the managed type.</summary>
    public class Type
    {
        public System.Type Managed { get; }
        public Type(System.Type t) { Managed = t; }
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new(typeof(T));
        public static Il2CppSystem.Type From(System.Type t) => new(t);
    }
}

namespace UnityEngine
{
    public class MonoBehaviour
    {
        internal static readonly List<MonoBehaviour> Live = new();
        public MonoBehaviour(IntPtr ptr) { }
        /// <summary>Runs each live component's Update, as the engine does once a frame.</summary>
        public static void UpdateAll()
        {
            foreach (var c in Live.ToArray())
                c.GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(c, null);
        }
    }

    public static class Application
    {
        public static string productName = "VRisingServer";
    }

    /// <summary>Simulated time: the host advances it each frame.</summary>
    public static class Time
    {
        public static float time => (float)timeAsDouble;
        public static double timeAsDouble;
        public static int frameCount;
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);
    }

    public static class Debug { }
}

namespace HarmonyLib
{
    /// <summary>The two members of the loader's own Harmony build that Lib.Harmony lacks.</summary>
    public static class LoaderHarmonyExtensions
    {
        public static void PatchAll(this Harmony h, Type type) => h.CreateClassProcessor(type).Patch();
        public static void UnpatchSelf(this Harmony h) => h.UnpatchAll(h.Id);
    }
}
