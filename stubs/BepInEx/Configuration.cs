// A stand-in for the loader's settings files, which can't be had here. A file is plain text: a
// [Section] line, then "key = value" lines, each after its description as a "#" comment. Values are
// written in the invariant culture.
using System.Globalization;

namespace BepInEx.Configuration;

/// <summary>
/// One settings file. Every bound entry is written to it at once, and so is every change of a value;
/// a value changed in the file is read back the next time an entry is read.
/// </summary>
public class ConfigFile
{
    readonly string path;
    readonly List<ConfigEntryBase> entries = new();
    // The values found in the file, bound or not, by section and key.
    readonly Dictionary<(string, string), string> found = new();
    (DateTime, long) seen;

    public ConfigFile(string path)
    {
        this.path = path;
        Read();
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
    {
        if (entries.Find(e => e.Section == section && e.Key == key) is ConfigEntry<T> bound) return bound;
        var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
        if (found.TryGetValue((section, key), out string text)) entry.Parse(text);
        entries.Add(entry);
        Save();
        return entry;
    }

    /// <summary>Writes every value, bound or only found in the file, grouped by section in the order first seen.</summary>
    internal void Save()
    {
        foreach (var entry in entries) found[(entry.Section, entry.Key)] = entry.Text;
        var lines = new List<string>();
        foreach (var section in found.Keys.Select(k => k.Item1).Distinct())
        {
            if (lines.Count > 0) lines.Add("");
            lines.Add($"[{section}]");
            foreach (var ((_, key), value) in found.Where(f => f.Key.Item1 == section))
            {
                var entry = entries.Find(e => e.Section == section && e.Key == key);
                if (entry != null) lines.Add($"# {entry.Description} (default: {entry.DefaultText})");
                lines.Add($"{key} = {value}");
            }
        }
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllLines(path, lines);
        seen = Stamp();
    }

    /// <summary>Reads the file again if it changed since it was last read or written.</summary>
    internal void Refresh()
    {
        if (Stamp() == seen) return;
        Read();
        foreach (var entry in entries)
            if (found.TryGetValue((entry.Section, entry.Key), out string text)) entry.Parse(text);
    }

    void Read()
    {
        seen = Stamp();
        found.Clear();
        if (!File.Exists(path)) return;
        string section = "";
        foreach (var raw in File.ReadAllLines(path))
        {
            string line = raw.Trim();
            if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1].Trim();
            else if (!line.StartsWith('#') && line.IndexOf('=') is int at and > 0)
                found[(section, line[..at].Trim())] = line[(at + 1)..].Trim();
        }
    }

    (DateTime, long) Stamp()
    {
        var file = new FileInfo(path);
        return file.Exists ? (file.LastWriteTimeUtc, file.Length) : default;
    }
}

/// <summary>A bound setting, without its type.</summary>
public abstract class ConfigEntryBase(string section, string key, object defaultValue, string description)
{
    internal string Section { get; } = section;

    internal string Key { get; } = key;

    internal string Description { get; } = description;

    /// <summary>The value the entry had before the file or the plug-in set one, boxed.</summary>
    public object DefaultValue { get; } = defaultValue;

    internal string DefaultText => Format(DefaultValue);

    internal abstract string Text { get; }

    /// <summary>Takes a value written in the file; one that can't be read leaves the value as it was.</summary>
    internal abstract void Parse(string text);

    internal static string Format(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);
}

/// <summary>A bound setting of type <typeparamref name="T"/>.</summary>
public class ConfigEntry<T> : ConfigEntryBase
{
    readonly ConfigFile file;
    T value;

    internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
        : base(section, key, defaultValue, description)
    {
        this.file = file;
        value = defaultValue;
    }

    /// <summary>The current value; setting a new one saves the file.</summary>
    public T Value
    {
        get
        {
            file.Refresh();
            return value;
        }
        set
        {
            file.Refresh();
            if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
            this.value = value;
            file.Save();
        }
    }

    internal override string Text => Format(value);

    internal override void Parse(string text)
    {
        try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
        catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException) { }
    }
}
