// A stand-in for the loader's base class of an IL2CPP plug-in, which can't be had here.
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Unity.IL2CPP;

/// <summary>
/// The plug-in's base: on creation it gets its settings file, BepInEx/config/&lt;guid&gt;.cfg, and a log
/// under its name; the loader then calls <see cref="Load"/>.
/// </summary>
public abstract class BasePlugin
{
    protected BasePlugin()
    {
        var info = GetType().GetCustomAttribute<BepInPluginAttribute>()
            ?? throw new InvalidOperationException($"{GetType().Name} has no BepInPlugin attribute");
        Log = new ManualLogSource(info.Name);
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
    }

    public ManualLogSource Log { get; }

    public ConfigFile Config { get; }

    public abstract void Load();

    /// <summary>Creates the component on a new game object of its own, so the engine runs it every frame.</summary>
    public T AddComponent<T>() where T : Component => new GameObject(typeof(T).Name).AddComponent<T>();
}
