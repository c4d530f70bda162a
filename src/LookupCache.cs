using System.Text.Json;

namespace AppUpdater;

/// <summary>
/// What this PC remembers between runs about icons and lookups: which apps have had a desktop
/// icon (so one the user deleted is not put back), which exe an icon was last repaired for,
/// and release lookups that found nothing. Kept in <c>lookup-cache.json</c> in the state
/// folder; safe to call from any thread.
/// </summary>
public static class LookupCache
{
    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private static CacheFile? _cache;
    private static string? _path;

    /// <summary>The file's shape; ids compare case-insensitively.</summary>
    private sealed class CacheFile
    {
        public HashSet<string> Shortcuts { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> IconRepairs { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, DateTime> Misses { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Remembers that the app has (had) a desktop icon.</summary>
    public static void RecordShortcut(string appId) => Change(c => c.Shortcuts.Add(appId));

    /// <summary>True when an icon was recorded for the app: an icon now absent was removed by the user.</summary>
    public static bool HasShortcut(string appId)
    {
        lock (Gate) return Load().Shortcuts.Contains(appId);
    }

    /// <summary>Forgets that the app had an icon, so the next install makes one again.</summary>
    public static void ForgetShortcut(string appId) => Change(c => c.Shortcuts.Remove(appId));

    /// <summary>
    /// True when the icon was last repaired for this very exe and the shortcut file is still
    /// there. A vanished shortcut is never "repaired", so a forced check can make it again.
    /// </summary>
    public static bool IsIconRepaired(string appId, string exePath, string shortcutPath)
    {
        string? exe;
        lock (Gate) Load().IconRepairs.TryGetValue(appId, out exe);
        return string.Equals(exe, exePath, StringComparison.OrdinalIgnoreCase) && File.Exists(shortcutPath);
    }

    /// <summary>Remembers that the app's icon was repaired (or found right) for this exe.</summary>
    public static void RecordIconRepair(string appId, string exePath) => Change(c =>
    {
        if (c.IconRepairs.TryGetValue(appId, out var was) && string.Equals(was, exePath, StringComparison.OrdinalIgnoreCase)) return false;
        c.IconRepairs[appId] = exePath;
        return true;
    });

    /// <summary>Drops every cached "release lookup found nothing", so the next refresh looks again.</summary>
    public static void ClearAllMisses() => Change(c =>
    {
        if (c.Misses.Count == 0) return false;
        c.Misses.Clear();
        return true;
    });

    /// <summary>Applies a change under the lock and saves when it changed anything.</summary>
    private static void Change(Func<CacheFile, bool> change)
    {
        lock (Gate)
        {
            if (!change(Load())) return;
            // A cache that cannot be saved still works for this run.
            try { AtomicFile.WriteAllText(_path!, JsonSerializer.Serialize(_cache, Json)); }
            catch (Exception ex) { Console.Error.WriteLine("lookup cache not saved: " + ex.Message); }
        }
    }

    /// <summary>The cache, read once per state folder (a sandbox has its own). The caller holds the lock.</summary>
    private static CacheFile Load()
    {
        string path = Path.Combine(AppProfile.StateDir(DataDir.BaseOr(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AppUpdater"))), "lookup-cache.json");
        if (_cache is not null && _path == path) return _cache;
        _path = path;
        _cache = new CacheFile();
        try
        {
            if (File.Exists(path) && JsonSerializer.Deserialize<CacheFile>(File.ReadAllText(path)) is { } read)
            {
                // The reader builds plain collections; copy them into case-insensitive ones.
                _cache.Shortcuts.UnionWith(read.Shortcuts ?? new());
                foreach (var kv in read.IconRepairs ?? new()) _cache.IconRepairs[kv.Key] = kv.Value;
                foreach (var kv in read.Misses ?? new()) _cache.Misses[kv.Key] = kv.Value;
            }
        }
        catch (Exception ex)
        {
            // An unreadable cache starts empty; the bad copy is kept for a look.
            Console.Error.WriteLine("lookup cache unreadable, starting empty: " + ex.Message);
            AtomicFile.KeepBadCopy(path);
        }
        return _cache;
    }
}
