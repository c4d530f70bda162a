using System.Text.Json;

namespace AppUpdater;

/// <summary>
/// The NAS side of the release feed: where the flat NAS feed is, whether it answers, merging it
/// into a local list, and publishing the local feed to it.
/// </summary>
public static class RemoteReleasesService
{
    /// <summary>Every probe of a share waits at most this long: a sleeping NAS must not hold the caller.</summary>
    private static readonly TimeSpan Cap = TimeSpan.FromSeconds(2);

    /// <summary>Names that cannot be one folder or file name on Windows, whatever this platform allows.</summary>
    private static readonly char[] NotInName = Path.GetInvalidFileNameChars().Concat(@"\/:*?""<>|").Distinct().ToArray();

    /// <summary>The setting that puts a local folder with the NAS layout in the NAS's place.</summary>
    private const string Setting = "APPUPDATER_NAS_RELEASES_ROOT";

    // The name the share is reached by: the NAS's own name until a re-resolve finds another that answers.
    private static volatile string _host = NasNameService.NasName;
    private static volatile bool _fellBack;

    /// <summary>
    /// The flat NAS feed. The setting APPUPDATER_NAS_RELEASES_ROOT replaces it with a local
    /// folder laid out like the NAS; then no NAS host is ever probed.
    /// </summary>
    public static string NasReleasesRoot =>
        Environment.GetEnvironmentVariable(Setting) is { Length: > 0 } root
            ? root
            : $@"\\{_host}\{NasLayout.CentralShareName}\AppUpdaterReleases";

    private static bool NasIsLocalFolder => !string.IsNullOrEmpty(Environment.GetEnvironmentVariable(Setting));

    /// <summary>The NAS share the feed folder sits in (its parent).</summary>
    public static string NasShareRoot =>
        Path.GetDirectoryName(NasReleasesRoot.TrimEnd('\\', '/')) ?? NasReleasesRoot;

    /// <summary>True when the last re-resolve found no name of the NAS answering and kept the old one.</summary>
    public static bool NasResolutionFellBack => _fellBack;

    /// <summary>This copy's own feed after a move; this build records none, so null.</summary>
    public static string? MovedOwnRoot => null;

    /// <summary>Behave as if away from home: every NAS probe fails (setting APPUPDATER_SIMULATE_AWAY=1).</summary>
    public static bool SimulateAway => Environment.GetEnvironmentVariable("APPUPDATER_SIMULATE_AWAY") == "1";

    /// <summary>
    /// Points the feed at the first name of the NAS that answers: its own name, then the names
    /// and addresses its login is saved for. When none answers the last one is kept and
    /// <see cref="NasResolutionFellBack"/> says so. No prompt is needed for this lookup, so
    /// <paramref name="askUser"/> changes nothing. Does nothing when the feed is a local folder.
    /// </summary>
    public static void TryReResolveNasShareRoot(bool askUser)
    {
        if (NasIsLocalFolder) return;
        foreach (string host in new[] { NasNameService.NasName }.Concat(NasCredentialService.Targets))
        {
            if (!IsHostReachableSync(host)) continue;
            _host = host;
            _fellBack = false;
            return;
        }
        _fellBack = true;
    }

    /// <summary>Whether the folder answers within two seconds; always false when simulating away.</summary>
    public static async Task<bool> IsReachableAsync(string path)
    {
        if (SimulateAway) return false;
        // Directory.Exists on a dead share can block far longer than the cap; the probe is left
        // to finish in the background.
        Task<bool> probe = Task.Run(() => Directory.Exists(path));
        return await Task.WhenAny(probe, Task.Delay(Cap)) == probe && probe.Result;
    }

    /// <summary>Whether the host answers on the SMB port within two seconds. A local feed folder
    /// still lets the drive link probe the NAS names (their own setting, APPUPDATER_NAS_HOSTS).</summary>
    public static bool IsHostReachableSync(string host) =>
        NasNameService.TcpOpen(host, 445);

    /// <summary>True for one plain folder or file name ("1.2.0", "Tool.exe"): not blank, not "." or "..",
    /// and no separator, drive colon or other character a Windows name cannot hold.</summary>
    public static bool IsPlainFolderName(string? s) =>
        !string.IsNullOrWhiteSpace(s) && s != "." && s != ".." && s!.IndexOfAny(NotInName) < 0;

    /// <summary>This machine's own feed on the NAS (layout v2), or null.</summary>
    public static Task<string?> TryGetPerMachineReleaseRootAsync(string nasRoot, string machine) =>
        Task.Run(() => NasLayout.OwnReleaseRoot(nasRoot, machine));

    /// <summary>
    /// Adds to each app the releases only <paramref name="feedRoot"/> has, read from there (their
    /// <see cref="ReleaseEntry.SourceRoot"/> is the feed's app folder). True when the feed was read.
    /// </summary>
    public static async Task<bool> TryMergeAsync(List<AppStatus> statuses, string feedRoot)
    {
        if (!await IsReachableAsync(feedRoot)) return false;
        try
        {
            return await Task.Run(() =>
            {
                foreach (AppEntry app in ManifestService.LoadManifest(feedRoot).Apps)
                {
                    AppStatus? status = statuses.FirstOrDefault(s => string.Equals(s.Entry.Id, app.Id, StringComparison.OrdinalIgnoreCase));
                    string appDir = Path.Combine(feedRoot, app.ReleasesDir);
                    string json = Path.Combine(appDir, "releases.json");
                    if (status == null || !File.Exists(json)) continue;
                    foreach (ReleaseEntry r in JsonSerializer.Deserialize<ReleasesFile>(File.ReadAllText(json), ManifestService.ReadOptions)?.Releases ?? new())
                    {
                        if (status.Releases.Any(have => string.Equals(have.Version, r.Version, StringComparison.OrdinalIgnoreCase)
                                || VersionUtil.Same(VersionUtil.TryParse(have.Version), VersionUtil.TryParse(r.Version))))
                            continue;
                        r.SourceRoot = appDir;
                        status.Releases.Add(r);
                    }
                }
                return true;
            });
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"merge from {feedRoot}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Publishes the local feed to the NAS feed: each release's version folder, each
    /// releases.json, then manifest.json. The result is the log line
    /// <see cref="MainForm.SyncOutcomeText"/> reads ("Synced to NAS." ...).
    /// </summary>
    public static async Task<string> SyncReleasesToNasAsync(string localRoot, string nasRoot)
    {
        if (!await IsReachableAsync(nasRoot)) return "NAS unreachable";
        try { return await Task.Run(() => Sync(localRoot, nasRoot)); }
        catch (Exception ex) { return "Sync to NAS failed: " + ex.Message; }
    }

    private static string Sync(string localRoot, string nasRoot)
    {
        string manifestPath = Path.Combine(localRoot, "manifest.json");
        // An empty list published would take every app away from every PC.
        if (ManifestService.LoadManifest(localRoot).Apps is not { Count: > 0 } apps)
            return "Not synced: the local manifest lists no apps";
        int skipped = 0;
        var problems = new List<string>();
        foreach (AppEntry app in apps)
        {
            string from = Path.Combine(localRoot, app.ReleasesDir);
            string to = Path.Combine(nasRoot, app.ReleasesDir);
            string json = Path.Combine(from, "releases.json");
            // Nothing published yet for this app.
            if (!File.Exists(json)) continue;
            try
            {
                string text = File.ReadAllText(json);
                foreach (ReleaseEntry r in JsonSerializer.Deserialize<ReleasesFile>(text, ManifestService.ReadOptions)?.Releases ?? new())
                {
                    // The payload's folder holds its companions too: copy the folder, or the lone
                    // file when it sits in the app folder itself.
                    string file = r.File.Replace('\\', Path.DirectorySeparatorChar);
                    string sub = Path.GetDirectoryName(file) ?? "";
                    if (sub.Length > 0)
                    {
                        // A version pruned locally keeps whatever copy the NAS has.
                        if (Directory.Exists(Path.Combine(from, sub)))
                            skipped += CopyTree(Path.Combine(from, sub), Path.Combine(to, sub));
                    }
                    else if (File.Exists(Path.Combine(from, file)))
                    {
                        Directory.CreateDirectory(to);
                        if (!CopyIfChanged(Path.Combine(from, file), Path.Combine(to, file))) skipped++;
                    }
                }
                // After the files, so a PC never reads a release whose files are not there yet.
                AtomicFile.WriteAllText(Path.Combine(to, "releases.json"), text);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                problems.Add(app.Id + ": " + ex.Message);
            }
        }
        AtomicFile.WriteAllText(Path.Combine(nasRoot, "manifest.json"), File.ReadAllText(manifestPath));
        if (problems.Count > 0) return "Sync to NAS incomplete: " + string.Join("; ", problems);
        return skipped > 0 ? $"Synced to NAS ({skipped} file(s) skipped, e.g. locked by another process)." : "Synced to NAS.";
    }

    // Copies a folder's files and subfolders; returns how many files could not be copied.
    private static int CopyTree(string from, string to)
    {
        Directory.CreateDirectory(to);
        int skipped = Directory.GetFiles(from).Count(f => !CopyIfChanged(f, Path.Combine(to, Path.GetFileName(f))));
        foreach (string dir in Directory.GetDirectories(from))
            skipped += CopyTree(dir, Path.Combine(to, Path.GetFileName(dir)));
        return skipped;
    }

    // False when the file could not be copied (in use by another process): the next sync takes it.
    private static bool CopyIfChanged(string from, string to)
    {
        var src = new FileInfo(from);
        var dst = new FileInfo(to);
        // A published file that is already there unchanged is not sent again.
        if (dst.Exists && dst.Length == src.Length && dst.LastWriteTimeUtc == src.LastWriteTimeUtc) return true;
        try { File.Copy(from, to, overwrite: true); return true; }
        catch (IOException) { return false; }
    }

    /// <summary>The ids the NAS feed publishes, else the GitHub feed's; null when neither answers.</summary>
    public static async Task<IEnumerable<string>?> GetPublishedAppIdsAsync()
    {
        try
        {
            string nas = NasReleasesRoot;
            if (await IsReachableAsync(nas) && File.Exists(Path.Combine(nas, "manifest.json")))
                return (await Task.Run(() => ManifestService.LoadManifest(nas))).Apps.Select(a => a.Id).ToList();
            return (await ReleaseSources.LoadGitHubManifestAsync())?.Apps.Select(a => a.Id).ToList();
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("published apps: " + ex.Message);
            return null;
        }
    }
}
