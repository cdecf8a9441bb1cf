// The loader's part of the stand-in game: it finds the plug-in's [BepInPlugin] class in the plug-in's assembly,
// creates it (which gives it its settings file and its log) and calls its Load, as the plug-in loader does.
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;

namespace StandInGame;

public static class Loader
{
    /// <summary>The assembly the plug-in is built into.</summary>
    const string PluginAssembly = "EasyTrainingTalks";

    static readonly ManualLogSource Log = new("Loader");

    /// <summary>Loads every plug-in of the assembly; one that fails is logged and the others go on.</summary>
    public static List<BasePlugin> LoadPlugins()
    {
        var types = Assembly.Load(PluginAssembly).GetTypes()
            .Where(t => !t.IsAbstract && typeof(BasePlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPluginAttribute>() != null)
            .ToList();
        Log.LogInfo($"{types.Count} plug-in{(types.Count == 1 ? "" : "s")} to load");
        var loaded = new List<BasePlugin>();
        foreach (var type in types)
        {
            var info = type.GetCustomAttribute<BepInPluginAttribute>();
            Log.LogInfo($"Loading [{info.Name} {info.Version}]");
            try
            {
                var plugin = (BasePlugin)Activator.CreateInstance(type);
                plugin.Load();
                loaded.Add(plugin);
            }
            catch (Exception e)
            {
                Log.LogError($"{info.Name} failed to load: {(e as TargetInvocationException)?.InnerException ?? e}");
            }
        }
        return loaded;
    }
}
