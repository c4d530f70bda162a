/*
 * Keeps one health report per check key (keys compared case-insensitively) and persists the table
 * as a JSON list. Each public call holds one lock, loads the file once per process, merges in
 * newer on-disk entries, then changes or reads the table. Read and write errors are logged to
 * stderr and swallowed, so reporting never throws to the caller.
 */
using System.Text.Json;

namespace AppUpdater;

public sealed record HealthEntry(string Key, HealthState State, DateTime? LastRunUtc, string? Detail);

/// <summary>
/// Health of the app's own checks, keyed by check name and saved to health.json. Every read and
/// write merges in what another process saved since, newest report per key winning.
/// </summary>
public static class ServiceHealth
{
    private static readonly object Gate = new();
    private static readonly Dictionary<string, HealthEntry> Entries = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set before the read is attempted, so a missing or unreadable file is not retried on later
    /// calls; MergeFromDisk still rereads it every time.
    /// </summary>
    private static bool _loaded;
    internal static string? PathForTest;

    private static string FilePath
    {
        get
        {
            if (PathForTest is { } path) return path;
            var root = DataDir.Root;
            // An empty path makes Save skip writing, and File.Exists returns false for it, so the
            // table then lives in memory only.
            if (root is null) return "";
            return Path.Combine(AppProfile.StateDir(root), "health.json");
        }
    }

    public static void Ok(string key, string? detail = null) => Report(key, HealthState.Ok, detail);

    public static void Issue(string key, string? detail) => Report(key, HealthState.Issue, detail);

    public static void Broken(string key, string? detail) => Report(key, HealthState.Broken, detail);

    public static void Report(string key, HealthState state, string? detail)
    {
        lock (Gate)
        {
            EnsureLoaded();
            MergeFromDisk();
            // Stamped with the current UTC time, so a later merge keeps this entry over any older
            // copy another process saved.
            Entries[key] = new HealthEntry(key, state, DateTime.UtcNow, detail);
            Save();
        }
    }

    public static void Remove(string key)
    {
        lock (Gate)
        {
            EnsureLoaded();
            MergeFromDisk();
            if (Entries.Remove(key)) Save();
        }
    }

    public static IReadOnlyList<HealthEntry> Snapshot()
    {
        lock (Gate)
        {
            EnsureLoaded();
            MergeFromDisk();
            return Entries.Values.OrderBy(e => e.Key, StringComparer.OrdinalIgnoreCase).ToList();
        }
    }

    // Takes an entry from disk only when it is newer than the one held in memory.
    private static void MergeFromDisk()
    {
        try
        {
            if (!File.Exists(FilePath)) return;
            foreach (var onDisk in JsonSerializer.Deserialize<List<HealthEntry>>(File.ReadAllText(FilePath)) ?? [])
            {
                // Example: held 10:00, disk 10:05, so the disk entry replaces it; equal times keep
                // the held one, and a missing time counts as DateTime.MinValue, so it never wins
                // over a stamped entry.
                if (Entries.TryGetValue(onDisk.Key, out var held) &&
                    !((onDisk.LastRunUtc ?? DateTime.MinValue) > (held.LastRunUtc ?? DateTime.MinValue)))
                    continue;
                Entries[onDisk.Key] = onDisk;
            }
        }
        catch (Exception e)
        {
            Console.Error.WriteLine($"health.json merge skipped: {e.Message}");
        }
    }

    private static void EnsureLoaded()
    {
        if (_loaded) return;
        _loaded = true;
        try
        {
            if (!File.Exists(FilePath)) return;
            // No timestamp comparison is needed here because the table is still empty on first
            // load.
            foreach (var entry in JsonSerializer.Deserialize<List<HealthEntry>>(File.ReadAllText(FilePath)) ?? [])
                Entries[entry.Key] = entry;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine($"health.json unreadable: {e.Message}");
        }
    }

    // Written to a .tmp file first and moved over the real one.
    private static void Save()
    {
        if (FilePath.Length == 0) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(Entries.Values.ToList()));
            // Writing the whole list to .tmp first means a failed write leaves the previous
            // health.json intact.
            File.Move(tmp, FilePath, overwrite: true);
        }
        catch (Exception e)
        {
            Console.Error.WriteLine($"health.json not saved: {e.Message}");
        }
    }
}
