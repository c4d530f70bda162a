namespace AppUpdater;

/// <summary>
/// Which app ids this PC may see and use - the NAS's
/// _machines/&lt;pc&gt;/entitlements.txt.
/// Read once at startup; a machine not listed, or a NAS
/// not reachable with no cached list, means no restriction.
/// </summary>
public static class Entitlements
{
    public enum ListState { KnownUnrestricted, Restricted, Unknown }

    static HashSet<string>? _fromNas;

    /// <summary>null means unrestricted.</summary>
    public static HashSet<string>? AllowedAppIds
    {
        get
        {
            // A null list means unrestricted or unknown, and pending edits are never applied on
            // top of either.
            if (_fromNas is null) return null;
            var pending = EntitlementEditService.LoadPending();   // fresh each read (never cached)
            if (pending.IsEmpty) return _fromNas;
            // A copy, so pending edits never touch the loaded list. It is case-insensitive like
            // Parse.
            var result = new HashSet<string>(_fromNas, StringComparer.OrdinalIgnoreCase);
            result.UnionWith(pending.Add);
            // Removes come after adds, so an id in both pending lists ends up excluded.
            result.ExceptWith(pending.Remove);
            return result;
        }
    }
    /// <summary>True when neither the NAS nor the local cache gave a list.</summary>
    public static bool ListUnknown => State == ListState.Unknown;
    /// <summary>
    /// Reads as unrestricted until InitializeAsync has set a state.
    /// </summary>
    public static ListState State { get; private set; } = ListState.KnownUnrestricted;

    /// <summary>The one NAS-vs-cache decision: reachable + readable wins - the file
    /// (parsed, or absent = known unrestricted); anything else falls back
    /// to the cache, else unknown. Pure, for tests.</summary>
    internal static (HashSet<string>? Allowed, ListState State) Resolve(
        bool reachable, bool readFailed, bool fileExists,
        IEnumerable<string>? lines, HashSet<string>? cache)
    {
        if (reachable && !readFailed)
        {
            if (!fileExists) return (null, ListState.KnownUnrestricted);
            // Parse gives null when the file has only blank or '#' lines, so that case drops
            // through to the cache.
            var parsed = Parse(lines ?? Array.Empty<string>());
            if (parsed is not null) return (parsed, ListState.Restricted);
            // Present but empty: fall back to the cache.
        }
        // A cache only counts if it parsed to a non-empty set. A missing or empty cache becomes
        // Unknown, never an empty restriction.
        return cache is null ? (null, ListState.Unknown) : (cache, ListState.Restricted);
    }

    /// <summary>Apply a confirmed save to the loaded list.
    /// Adds before removes; idempotent to reapply.</summary>
    internal static void Adjust(IEnumerable<string> add, IEnumerable<string> remove)
    {
        if (_fromNas is null) return;
        _fromNas.UnionWith(add);
        _fromNas.ExceptWith(remove);
    }

    public static async Task InitializeAsync(string nasRoot, string hostname)
    {
        try
        {
            var file = NasLayout.MachineFile(nasRoot, hostname, "entitlements.txt");
            // Own-feed pseudo root: the one machine file IS the whole NAS.
            var machinesDir = NasLayout.IsOwnFeedRoot(nasRoot)
                ? Path.GetDirectoryName(file)!
                : Path.Combine(nasRoot, "_machines");
            // Bounded: an unreachable NAS's Directory.Exists can block for seconds.
            var reachable = Task.Run(() => Directory.Exists(machinesDir));
            // A probe still running after 2 s counts as unreachable. Result is only read once Wait
            // has returned true.
            if (!reachable.Wait(TimeSpan.FromSeconds(2)) || !reachable.Result)
            {
                (_fromNas, State) = Resolve(false, false, false, null, ReadCache());
                return;
            }
            var exists = File.Exists(file);
            var lines = exists ? await File.ReadAllLinesAsync(file) : Array.Empty<string>();
            (_fromNas, State) = Resolve(true, false, exists, lines, ReadCache());
            // Only a VALID list refreshes the offline cache - "file not there"/
            // contentless is exactly what we must not write down.
            if (exists && Parse(lines) is not null) WriteCache(lines);
        }
        catch (Exception ex)
        {
            // Any failure in the NAS read falls back to the cache, the same as an unreachable NAS.
            Console.Error.WriteLine($"entitlements unreadable: {ex.Message}");
            (_fromNas, State) = Resolve(true, true, false, null, ReadCache());
        }
    }

    /// <summary>Lines → a usable (non-empty) set, or null.</summary>
    static HashSet<string>? Parse(IEnumerable<string> lines)
    {
        // Trim runs before the '#' test, so indented comment lines are skipped too. Duplicates
        // differing only in case collapse to one entry.
        var ids = lines.Select(l => l.Trim())
            .Where(l => l.Length > 0 && !l.StartsWith('#'))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // An empty set becomes null, so a blank list never means "no apps allowed".
        return ids.Count > 0 ? ids : null;
    }

    /// <summary>Last entitlements.txt seen on a reachable NAS (local data dir).
    /// A PC that has NEVER reached its NAS has no
    /// file here and stays unrestricted.</summary>
    static string CachePath() =>
        Path.Combine(AppProfile.StateDir(DataDir.BaseOr(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "AppUpdater"))), "entitlements-cache.txt");

    static HashSet<string>? ReadCache()
    {
        try
        {
            var path = CachePath();
            return File.Exists(path) ? Parse(File.ReadAllLines(path)) : null;
        }
        catch (Exception ex)   // a corrupt cache is a cache miss, not a crash
        {
            Console.Error.WriteLine($"entitlements cache unreadable: {ex.Message}");
            return null;
        }
    }

    static void WriteCache(string[] lines)
    {
        try { AtomicFile.WriteAllLines(CachePath(), lines); }
        catch (Exception ex)   // keeping the cache is best-effort
        {
            Console.Error.WriteLine($"entitlements cache not saved: {ex.Message}");
        }
    }

    public static bool IsAllowed(string appId) =>
        AllowedAppIds is null || AllowedAppIds.Contains(appId);
}
