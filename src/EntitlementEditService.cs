using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace AppUpdater;

/// <summary>
/// Who may have which apps on this machine: edits the feed's `_machines\{host}\entitlements.txt` — adds and
/// removes lines and writes it back; everything else in the file, comments included, stays put.
/// </summary>
/// <remarks>
/// An edit goes to <see cref="PendingPath"/> FIRST; <see cref="FlushPendingAsync"/> then writes it to the NAS,
/// and a failed write (NAS away, manifest unreadable) stays queued for the next start or the next edit.
/// </remarks>
public static class EntitlementEditService
{
    private const string PendingFile = "pending-entitlements.json";
    /// <summary>
    /// SavePending updates this cache before touching disk. Queued edits therefore survive in
    /// memory when the file cannot be written.
    /// </summary>
    private static Pending? _cache;

    // One edited entry = an app id, nothing else: ids read back from the pending file are filtered by this shape.
    private static bool IsAppIdShape(string id) => id != null && AppIdShape.IsMatch(id);

    private static string PendingPath()
    {
        return Path.Combine(AppProfile.StateDir(DataDir.BaseOr(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AppUpdater"))), PendingFile);
    }

    /// <summary>Edits not yet confirmed on the NAS — an unreadable file yields an empty queue.</summary>
    public static Pending LoadPending()
    {
        if (_cache != null) return _cache;
        try
        {
            if (File.Exists(PendingPath()))
            {
                // The deserialized sets are rebuilt with the case-insensitive comparer, keeping
                // only app-id-shaped entries. Any read or parse error falls through to an empty
                // queue.
                var loaded = JsonSerializer.Deserialize<Pending>(File.ReadAllText(PendingPath()));
                if (loaded != null)
                    return _cache = new Pending
                    {
                        Add = new HashSet<string>(loaded.Add.Where(IsAppIdShape), StringComparer.OrdinalIgnoreCase),
                        Remove = new HashSet<string>(loaded.Remove.Where(IsAppIdShape), StringComparer.OrdinalIgnoreCase)
                    };
            }
        }
        catch (Exception ex) { Console.Error.WriteLine("pending entitlements unreadable: " + ex.Message); }
        return _cache = new Pending();
    }

    private static void SavePending(Pending pending)
    {
        _cache = pending;
        try
        {
            var p = PendingPath();
            // An empty queue removes the file instead of writing an empty one, so an existing file
            // always holds something pending.
            if (pending.IsEmpty)
            {
                if (File.Exists(p)) File.Delete(p);
                return;
            }
            AtomicFile.WriteAllText(p, JsonSerializer.Serialize(pending));
        }
        catch (Exception ex) { Console.Error.WriteLine("pending entitlements not saved: " + ex.Message); }
    }

    /// <summary>True on the PC that hosts the feed itself — there the admin manages every machine's list.</summary>
    public static bool ListIsAdminManaged()
    {
        return NasLayout.IsOwnFeedRoot(MainForm.ReleasesRootOverride ?? RemoteReleasesService.NasReleasesRoot);
    }

    /// <summary>Queues the changes, then writes them out — a failed write waits for the next start or the next edit.</summary>
    public static async Task<string> ApplyAsync(IEnumerable<string> add, IEnumerable<string> remove)
    {
        var pending = LoadPending();
        // The latest edit of an id wins: removing X and then adding X leaves X only in Add.
        foreach (var id in add) { pending.Add.Add(id); pending.Remove.Remove(id); }
        foreach (var id in remove) { pending.Remove.Add(id); pending.Add.Remove(id); }
        SavePending(pending);
        return await FlushPendingAsync();
    }

    /// <summary>
    /// Writes the queued edits to this machine's list on the NAS; the edits stay queued when the NAS
    /// or its manifest can't be reached.
    /// </summary>
    public static async Task<string> FlushPendingAsync()
    {
        var pending = LoadPending();
        if (pending.IsEmpty) return "nothing pending";
        try
        {
            var root = MainForm.ReleasesRootOverride ?? RemoteReleasesService.NasReleasesRoot;
            if (NasLayout.IsOwnFeedRoot(root))
            {
                // Would never reach the NAS (ListIsAdminManaged): not left queued to repeat on every start.
                SavePending(new Pending());
                ServiceHealth.Ok("entitlements.edit", "the app list is managed by the admin on this PC");
                return "the app list is managed by the admin";
            }
            var machineDir = Path.Combine(root, "_machines", MachineStatusService.SafeHostname(Environment.MachineName));

            // Fast reach probe: an offline NAS must not stall the caller.
            var reach = Task.Run(() => Directory.Exists(Path.GetDirectoryName(machineDir)));
            // Only the _machines folder is probed. After 2 s the probe is abandoned while still
            // running, and the edits stay queued.
            if (await Task.WhenAny(reach, Task.Delay(TimeSpan.FromSeconds(2))) != reach || !reach.Result)
            {
                ServiceHealth.Issue("entitlements.edit", "NAS not reachable - " + Describe(pending) + " kept on this PC, written at the next start");
                return "kept on this PC until the NAS answers";
            }

            // Only an id the feed still carries gets a line.
            HashSet<string> manifestIds;
            try
            {
                manifestIds = new HashSet<string>(
                    ManifestService.LoadManifest(root).Apps.Select(a => a.Id),
                    StringComparer.OrdinalIgnoreCase);
                // Apps of the configured other feed count too.
                var flatDir = OtherAppsService.FlatFeedOverride;
                if (flatDir != null)
                    manifestIds.UnionWith(ManifestService.LoadManifest(flatDir).Apps.Select(a => a.Id));
            }
            catch (Exception oex)
            {
                // Manifest unreadable: keep the edits here rather than write unchecked ids.
                ServiceHealth.Issue("entitlements.edit", $"feed manifest unreadable ({oex.Message}) - {Describe(pending)} kept on this PC");
                return "kept on this PC: manifest unreadable";
            }

            var file = Path.Combine(machineDir, "entitlements.txt");
            // Adds not in any manifest are dropped and, once the queue is cleared below, lost.
            // Removals are not filtered, so an id the feed no longer carries can still be taken
            // off.
            var addLines = pending.Add.Where(manifestIds.Contains).ToList();
            // If the file edit throws, the outer catch leaves the queue intact and skips the local
            // Entitlements.Adjust.
            var fileResult = EditFile(file, addLines, pending.Remove);
            Entitlements.Adjust(addLines, pending.Remove);

            var what = Describe(pending);
            SavePending(new Pending());
            ServiceHealth.Ok("entitlements.edit", what + ": " + fileResult);
            return fileResult;
        }
        catch (Exception ex)
        {
            ServiceHealth.Issue("entitlements.edit", "not written yet (" + ex.Message + ") - kept on this PC");
            return "kept on this PC: " + ex.Message;
        }
    }

    private static string Describe(Pending p) =>
        string.Join(", ", p.Add.Select(a => "+" + a).Concat(p.Remove.Select(r => "-" + r)));

    internal static string EditFile(string path, IEnumerable<string> add, IEnumerable<string> remove)
    {
        // No list file means no restriction. The caller still clears the queue afterwards.
        if (!File.Exists(path))
            return "this PC is unrestricted (no list) - every app is already allowed";
        var lines = File.ReadAllLines(path).ToList();
        var removeSet = new HashSet<string>(remove, StringComparer.OrdinalIgnoreCase);
        var kept = lines.Where(line =>
        {
            var t = line.Trim();
            // Lines match on trimmed text, case-insensitively. Blank and # lines are always kept,
            // and every copy of a removed id is dropped.
            return t.Length == 0 || t.StartsWith('#') || !removeSet.Contains(t);
        }).ToList();
        var present = new HashSet<string>(
            kept.Select(l => l.Trim()).Where(t => t.Length > 0 && !t.StartsWith('#')),
            StringComparer.OrdinalIgnoreCase);
        var added = add.Where(a => !present.Contains(a)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        kept.AddRange(added);
        // Example: 10 lines, with 2 removed and 1 added, leave kept = 9, so removed = 10 - (9 - 1)
        // = 2.
        var removed = lines.Count - (kept.Count - added.Count);
        if (added.Count == 0 && removed == 0) return "already up to date";
        AtomicFile.WriteAllLines(path, kept);
        return $"Machine Manager list updated ({added.Count} added, {removed} removed)";
    }

    /// <summary>
    /// An id is 1 to 64 characters, starting with a letter or digit, followed by letters, digits,
    /// dot, underscore or hyphen. Slashes and spaces are not allowed.
    /// </summary>
    private static readonly Regex AppIdShape = new("^[A-Za-z0-9][A-Za-z0-9._-]{0,63}$");

    public sealed class Pending
    {
        public bool IsEmpty => Add.Count == 0 && Remove.Count == 0;
        public HashSet<string> Add { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> Remove { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }
}
