// A stand-in for the plug-in loader's plug-in description and its folders, which can't be had here.
namespace BepInEx;

/// <summary>Marks the class the loader starts, and names the plug-in.</summary>
[AttributeUsage(AttributeTargets.Class)]
public class BepInPluginAttribute(string guid, string name, string version) : Attribute
{
    public string GUID { get; } = guid;

    public string Name { get; } = name;

    public string Version { get; } = version;
}

/// <summary>The loader's folders, all under the folder the game runs in.</summary>
public static class Paths
{
    public static string BepInExRootPath => Path.Combine(Environment.CurrentDirectory, "BepInEx");

    internal static string ConfigPath => Path.Combine(BepInExRootPath, "config");

    internal static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
}
