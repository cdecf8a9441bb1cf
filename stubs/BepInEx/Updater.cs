// A stand-in for the maker's updater client, which can't be had here. Its catalog is a folder named by
// the environment variable EASYTALK_CATALOG and laid out as <folder>/<catalog id>/<version>/<files>;
// a newer version's files are copied into the loader's plug-in folder, to be loaded at the next start.
using BepInEx;
using BepInEx.Logging;

namespace FMActionLink.Updater;

public static class PluginAutoUpdater
{
    /// <summary>The environment variable that names the catalog folder.</summary>
    const string CatalogSetting = "EASYTALK_CATALOG";

    /// <summary>The version installed by this run, which takes effect at the next start; null when none.</summary>
    public static string InstalledPendingRestart { get; private set; }

    /// <summary>Installs the newest version in the catalog if it is newer than <paramref name="version"/>.</summary>
    public static void Start(string catalogId, string version, ManualLogSource log)
    {
        InstalledPendingRestart = null;
        string catalog = Environment.GetEnvironmentVariable(CatalogSetting);
        if (string.IsNullOrEmpty(catalog)) return;
        string folder = Path.Combine(catalog, catalogId);
        if (!Directory.Exists(folder) || !System.Version.TryParse(version, out var current))
        {
            log.LogInfo($"[Updater] nothing for {catalogId} {version} in {catalog}");
            return;
        }
        var newest = Directory.GetDirectories(folder)
            .Select(d => (dir: d, version: System.Version.TryParse(Path.GetFileName(d), out var v) ? v : null))
            .Where(c => c.version > current)
            .OrderByDescending(c => c.version)
            .FirstOrDefault();
        if (newest.dir == null)
        {
            log.LogInfo($"[Updater] {catalogId} {version} is the newest");
            return;
        }
        try
        {
            Directory.CreateDirectory(Paths.PluginPath);
            foreach (var file in Directory.GetFiles(newest.dir))
                File.Copy(file, Path.Combine(Paths.PluginPath, Path.GetFileName(file)), true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            log.LogWarning($"[Updater] {catalogId} {newest.version} not installed: {e.Message}");
            return;
        }
        InstalledPendingRestart = Path.GetFileName(newest.dir);
        log.LogInfo($"[Updater] {catalogId} {InstalledPendingRestart} installed; it runs after a restart");
    }
}
