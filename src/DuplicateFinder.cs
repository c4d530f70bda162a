namespace AppUpdater;

/// <summary>
/// Finds copies of the feed's apps on this PC by their exe name: the quick scan looks in the usual
/// install places, the full scan under every fixed drive. The release feed, App Updater's own
/// backups and the Recycle Bin never count as copies.
/// </summary>
public static class DuplicateFinder
{
    /// <summary>How deep the quick scan looks below each install place (D:\Apps\Tool\bin\Tool.exe).</summary>
    private const int QuickDepth = 3;

    /// <summary>Apps with two or more copies in the usual install places, each copy an entry; the
    /// copy this PC runs is the one recommended to keep.</summary>
    public static List<DuplicateEntry> FindDuplicates(string releasesRoot, IReadOnlyList<AppStatus> statuses) =>
        Find(releasesRoot, statuses, QuickRoots(releasesRoot, statuses), QuickDepth);

    /// <summary>Like <see cref="FindDuplicates"/>, under every fixed drive (minutes, not seconds).</summary>
    public static List<DuplicateEntry> FindDuplicatesFull(string releasesRoot, IReadOnlyList<AppStatus> statuses)
    {
        List<string> drives;
        try { drives = DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady).Select(d => d.RootDirectory.FullName).ToList(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { drives = []; }
        return Find(releasesRoot, statuses, drives, int.MaxValue);
    }

    private static List<DuplicateEntry> Find(string releasesRoot, IReadOnlyList<AppStatus> statuses, IEnumerable<string> roots, int depth)
    {
        // Keyed by the exe name this PC runs, which an install record may have changed
        // (AppUpdater-1.85.2.exe); the first app claims a name two apps share.
        var apps = new Dictionary<string, (AppStatus Status, string Live)>(StringComparer.OrdinalIgnoreCase);
        foreach (var s in statuses)
        {
            if (string.IsNullOrWhiteSpace(s.Entry.LiveExePath) && s.LocalOverridePath == null) continue;
            string live = ManifestService.ResolveLiveExePath(releasesRoot, s);
            string exe = Path.GetFileName(live);
            if (exe.Length > 0 && !apps.ContainsKey(exe)) apps[exe] = (s, live);
        }
        var found = Scan(roots, depth, apps.Keys, releasesRoot);

        var result = new List<DuplicateEntry>();
        foreach (var (exe, (status, live)) in apps.Select(a => (a.Key, a.Value)))
        {
            var copies = found.TryGetValue(exe, out var list) ? list : [];
            if (File.Exists(live) && !copies.Any(c => UpdateService.SamePath(c, live))) copies.Add(Path.GetFullPath(live));
            if (copies.Count < 2) continue;
            foreach (string path in copies)
            {
                var info = new FileInfo(path);
                result.Add(new DuplicateEntry
                {
                    AppName = status.Entry.DisplayName,
                    Path = path,
                    Size = info.Length,
                    LastWriteTime = info.LastWriteTime,
                    IsRecommendedKeep = UpdateService.SamePath(path, live),
                });
            }
        }
        return result;
    }

    /// <summary>
    /// The usual install places for these apps: the folder above each app's install folder and
    /// above its default one, Apps on every fixed drive, Programs, Program Files, the desktops and
    /// Downloads.
    /// </summary>
    internal static List<string> QuickRoots(string releasesRoot, IEnumerable<AppStatus> statuses)
    {
        var roots = new List<string?>();
        foreach (var s in statuses)
        {
            roots.Add(Path.GetDirectoryName(Path.GetDirectoryName(ManifestService.ResolveLiveExePath(releasesRoot, s))));
            roots.Add(Path.GetDirectoryName(AppInstallLocator.DefaultInstallDir(s.Entry)));
        }
        try { roots.AddRange(DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady).Select(d => Path.Combine(d.RootDirectory.FullName, "Apps"))); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        roots.Add(local.Length > 0 ? Path.Combine(local, "Programs") : null);
        roots.Add(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
        roots.Add(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86));
        roots.Add(profile.Length > 0 ? Path.Combine(profile, "Downloads") : null);
        roots.AddRange(FeedBootstrapService.Desktops());
        // Mono answers "" for folders Linux lacks.
        return roots.Where(r => !string.IsNullOrEmpty(r) && Directory.Exists(r))
            .Select(r => Path.GetFullPath(r!)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Every copy of <paramref name="exeName"/> under the roots, as full paths.</summary>
    internal static List<string> FindCopies(string exeName, IEnumerable<string> roots, string releasesRoot) =>
        Scan(roots, QuickDepth, [exeName], releasesRoot).TryGetValue(exeName, out var list) ? list : [];

    private static Dictionary<string, List<string>> Scan(IEnumerable<string> roots, int depth, IEnumerable<string> exeNames, string releasesRoot)
    {
        var wanted = new HashSet<string>(exeNames, StringComparer.OrdinalIgnoreCase);
        var found = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Junctions are skipped so a walk can't loop; hidden folders are walked (AppData is hidden).
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true, IgnoreInaccessible = true, MaxRecursionDepth = depth,
            MatchCasing = MatchCasing.CaseInsensitive, AttributesToSkip = FileAttributes.ReparsePoint,
        };
        foreach (string root in roots)
        {
            try
            {
                foreach (string path in Directory.EnumerateFiles(root, "*.exe", options))
                {
                    string name = Path.GetFileName(path);
                    if (!wanted.Contains(name) || !seen.Add(Path.GetFullPath(path)) || NotACopy(path, releasesRoot)) continue;
                    if (!found.TryGetValue(name, out var list)) found[name] = list = [];
                    list.Add(Path.GetFullPath(path));
                }
            }
            // A root that vanishes or can't be read mid-walk ends only that root.
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                Console.Error.WriteLine($"duplicate scan of {root}: {e.Message}");
            }
        }
        return found;
    }

    /// <summary>Release files, App Updater's backups and the Recycle Bin ($Recycle.Bin) hold exes
    /// that are not installs.</summary>
    private static bool NotACopy(string path, string releasesRoot)
    {
        var segments = Path.GetDirectoryName(Path.GetFullPath(path))!.Split('\\', '/');
        return segments.Any(s => s.Equals("backup", StringComparison.OrdinalIgnoreCase) || s.StartsWith("$", StringComparison.Ordinal))
               || DeleteGuard.IsInside(path, releasesRoot)
               || AppInstallLocator.IsInReleasesTree(path);
    }
}
