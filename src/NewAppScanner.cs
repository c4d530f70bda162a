namespace AppUpdater;

public sealed class NewAppCandidate
{
    public required string FolderName { get; init; }
    public required string ProjectDir { get; init; }
    public required string ExePath { get; init; }

    public override string ToString() => FolderName + "  (" + Path.GetFileName(ExePath) + ")";
}

/// <summary>
/// Spots release folders that exist on disk but aren't tracked in manifest.json yet, so Updates can
/// ask the user about them instead of silently ignoring them. Walks each folder to a bounded depth,
/// skipping build and tooling folders and helper executables, and prefers an exe from a
/// `publish`/`dist`-style folder.
/// </summary>
public static class NewAppScanner
{
    /// <summary>
    /// A new array is built on every read.
    /// </summary>
    public static string[] ExtraScanRoots => new[]
    {
        Path.Combine(RemoteReleasesService.NasShareRoot, "ZenleRio apps"),
    };

    // Built-in retired names plus the names listed in <nasReleasesRoot>\_retired-apps.txt
    // ('#' starts a comment line).
    private static HashSet<string> LoadRetiredNames(string nasReleasesRoot)
    {
        // The built-in names always apply. A missing or unreadable file leaves them, plus any
        // lines already read, in effect.
        var names = new HashSet<string>(RetiredFolderNames, StringComparer.OrdinalIgnoreCase);
        try
        {
            string file = Path.Combine(nasReleasesRoot, "_retired-apps.txt");
            if (!File.Exists(file))
            {
                return names;
            }

            foreach (string raw in File.ReadAllLines(file))
            {
                string line = raw.Trim();
                // Lines are trimmed first, so "  # note" is skipped and "  Foo  " adds "Foo".
                if (line.Length > 0 && !line.StartsWith('#'))
                {
                    names.Add(line);
                }
            }
        }
        catch
        {
        }

        return names;
    }

    // Reads <projectsRoot>\_scan-groups.txt: a plain line names an open group (its sub-folders are
    // scanned as apps), a line starting with '-' names a closed one (skipped); '#' starts a comment.
    internal static Dictionary<string, bool> ReadScanGroups(string projectsRoot)
    {
        // Keys ignore case, and a later line for the same name wins: "Tools" followed by "-Tools"
        // leaves Tools closed.
        var groups = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        try
        {
            string file = Path.Combine(projectsRoot, "_scan-groups.txt");
            if (!File.Exists(file))
            {
                return groups;
            }

            foreach (string raw in File.ReadAllLines(file))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith('#'))
                {
                    continue;
                }

                if (line.StartsWith('-'))
                {
                    // Every leading '-' is removed, so "- Archive" and "--Archive" both close
                    // "Archive".
                    groups[line.TrimStart('-').Trim()] = false;
                }
                else
                {
                    groups[line] = true;
                }
            }
        }
        catch
        {
        }

        return groups;
    }

    // '_' marks infrastructure folders and files, '.' hidden/VCS folders.
    internal static bool IsInfrastructureFolder(string folderName)
    {
        return folderName.StartsWith('_') || folderName.StartsWith('.');
    }

    // Open scan groups are replaced by their sub-folders, closed ones are dropped; all other folders
    // pass through unchanged.
    internal static List<string> ExpandScanGroups(string projectsRoot, string[] topDirs)
    {
        Dictionary<string, bool> groups = ReadScanGroups(projectsRoot);
        // No file, or a file with no entries, leaves the folders unchanged.
        if (groups.Count == 0)
        {
            return topDirs.ToList();
        }

        var expanded = new List<string>();
        foreach (string dir in topDirs)
        {
            if (!groups.TryGetValue(Path.GetFileName(dir), out bool open))
            {
                expanded.Add(dir);
            }
            else if (open)
            {
                try
                {
                    // Only the group's immediate sub-folders are added, and they are not matched
                    // against the groups again. An unreadable group adds nothing.
                    expanded.AddRange(Directory.GetDirectories(dir));
                }
                catch
                {
                }
            }
        }

        return expanded;
    }

    private static readonly HashSet<string> SkipDirNames =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "_releases", ".git", ".svn", "node_modules", "obj", "bin",
            "TestResults", "packages", ".vs", ".vscode",
        };

    // Folder names of retired apps that must never be offered as new apps.
    private static readonly HashSet<string> RetiredFolderNames =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "GameHub", "obbetec-mod-launcher", "Obbetec Mod Launcher",
            "palworld mod launcher", "palworld-mod-launcher",
            "R.E.P.O Mod Launcher", "repo-mod-launcher",
            "PC Optimizer", "pc optimiser",
            "Obbetec-Router", "goxlr-manager-pink",
            "Nettoyeur PC", "Nettoyeur-PC (admin)", "Nettoyeur-PC-2.0",
            "FreeBackupper-Violet", "FreeBackupper-Pink",
        };

    /// <summary>
    /// Scans the folder above the releases root (with its scan groups expanded) and any extra roots,
    /// and returns the folders that hold a program but are not yet known: not in manifest.json by
    /// directory, id or name, not among <paramref name="alreadyKnownAppIds"/>, and not a live-install
    /// override folder.
    /// </summary>
    public static List<NewAppCandidate> ScanForUntrackedApps(string releasesRoot, ManifestFile manifest, IEnumerable<string>? extraRoots = null, IEnumerable<string>? alreadyKnownAppIds = null)
    {
        // Paths are normalized and trailing backslashes trimmed, so "C:\x\" and "C:\x" compare
        // equal.
        var trackedDirs = manifest.Apps
            .Select(a => Path.GetFullPath(Path.Combine(releasesRoot, a.ProjectDir)).TrimEnd('\\'))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var trackedIds = new HashSet<string>(alreadyKnownAppIds ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        foreach (AppEntry a in manifest.Apps)
        {
            trackedIds.Add(a.Id);
        }

        // Folders named like an already tracked app are not re-discovered.
        var trackedFolderNames = new HashSet<string>(
            manifest.Apps.Select(a => AppInstallLocator.SanitizeForPath(a.Name)),
            StringComparer.OrdinalIgnoreCase);

        // Parent folders of live-install overrides are not apps of their own.
        var liveSourceDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string overridePath in LocalInstallService.LoadOverrides().Values)
        {
            string? parent = Path.GetDirectoryName(overridePath);
            if (!string.IsNullOrEmpty(parent))
            {
                liveSourceDirs.Add(Path.GetFullPath(parent).TrimEnd('\\'));
            }
        }

        var rootsToScan = new List<string>();
        // The projects root is the parent of releasesRoot. If there is none, or it doesn't exist,
        // only the extra roots are scanned.
        string? parentRoot = Directory.GetParent(releasesRoot)?.FullName;
        if (parentRoot != null && Directory.Exists(parentRoot))
        {
            rootsToScan.Add(parentRoot);
        }

        if (extraRoots != null)
        {
            rootsToScan.AddRange(extraRoots);
        }

        var results = new List<NewAppCandidate>();
        HashSet<string> retiredNames = LoadRetiredNames(RemoteReleasesService.NasReleasesRoot);

        foreach (string rootFolder in rootsToScan)
        {
            string[] rawDirs;
            try
            {
                rawDirs = Directory.GetDirectories(rootFolder);
            }
            catch
            {
                continue;
            }

            // Scan groups apply only at the projects-root level.
            if (string.Equals(rootFolder, parentRoot, StringComparison.OrdinalIgnoreCase))
            {
                // The groups file is read from the projects root, so folders from extra roots pass
                // through unexpanded.
                rawDirs = ExpandScanGroups(rootFolder, rawDirs).ToArray();
            }

            foreach (string dir in rawDirs)
            {
                string folderName = Path.GetFileName(dir);
                if (SkipDirNames.Contains(folderName) || IsInfrastructureFolder(folderName)
                    || retiredNames.Contains(folderName))
                {
                    continue;
                }

                // SlugifyId without a manifest returns the bare slug, so a folder "My App" matches
                // a tracked id "my-app".
                if (trackedDirs.Contains(dir.TrimEnd('\\'))
                    || trackedIds.Contains(SlugifyId(folderName, null))
                    || trackedFolderNames.Contains(folderName)
                    || liveSourceDirs.Contains(Path.GetFullPath(dir).TrimEnd('\\')))
                {
                    continue;
                }

                // Folders without any exe are never offered.
                string? exePath = FindBestExe(dir);
                if (exePath == null)
                {
                    continue; // no program at all -> nothing to track
                }

                results.Add(new NewAppCandidate
                {
                    FolderName = folderName,
                    ProjectDir = dir,
                    ExePath = exePath,
                });
            }
        }

        return results.OrderBy(c => c.FolderName, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// projectDir is depth 0. Executables are collected down to depth 5, but the sub-folders of a
    /// depth-5 folder are not entered.
    /// </summary>
    private const int MaxScanDepth = 5;

    private static string? FindBestExe(string projectDir)
    {
        var found = new List<string>();
        // An explicit stack avoids recursion. Visit order doesn't matter because every match is
        // collected and then ranked.
        var stack = new Stack<(string Dir, int Depth)>();
        stack.Push((projectDir, 0));

        while (stack.Count > 0)
        {
            (string dir, int depth) = stack.Pop();

            string[] entries;
            try
            {
                entries = Directory.GetFileSystemEntries(dir);
            }
            catch
            {
                continue;
            }

            foreach (string entry in entries)
            {
                bool isDir;
                try
                {
                    // Entries that vanish or can't be queried are skipped, so they don't end the
                    // scan.
                    isDir = (File.GetAttributes(entry) & FileAttributes.Directory) != 0;
                }
                catch
                {
                    continue;
                }

                if (isDir)
                {
                    if (depth >= MaxScanDepth)
                    {
                        continue;
                    }

                    string name = Path.GetFileName(entry);
                    // Nested folders are filtered only by SkipDirNames; the '_' and '.' rule
                    // applies just at the top level.
                    if (SkipDirNames.Contains(name))
                    {
                        continue;
                    }

                    stack.Push((entry, depth + 1));
                }
                else if (entry.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                    && !SkipExeNames.Contains(Path.GetFileName(entry)))
                {
                    found.Add(entry);
                }
            }
        }

        if (found.Count == 0)
        {
            return null;
        }

        // A match needs a whole path segment equal to one of these names, ignoring case, anywhere
        // in the full path. "publish" qualifies; "publish-old" does not.
        string[] preferredFolders = ["publish", "dist", "distribution", "release"];
        string? pick = found
            .Where(f => f.Split(Path.DirectorySeparatorChar).Any(part => preferredFolders.Contains(part.ToLowerInvariant())))
            .OrderByDescending(File.GetLastWriteTime)
            .FirstOrDefault();

        // The newest exe wins. OrderByDescending is stable, so ties keep discovery order.
        return pick ?? found.OrderByDescending(File.GetLastWriteTime).First();
    }

    // Lower-cased id with non-alphanumerics collapsed to single hyphens; when a manifest is given, a
    // numeric suffix keeps the id unique.
    public static string SlugifyId(string folderName, ManifestFile? manifest)
    {
        // IsLetterOrDigit also keeps non-ASCII letters. Example: "My App (v2)" gives
        // "my-app--v2-", then "my-app-v2-", then "my-app-v2".
        string slug = new string(folderName.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray());
        while (slug.Contains("--"))
        {
            slug = slug.Replace("--", "-");
        }

        slug = slug.Trim('-');
        if (slug.Length == 0)
        {
            // A name made only of punctuation, such as "---", becomes "app".
            slug = "app";
        }

        if (manifest == null)
        {
            return slug;
        }

        var existing = manifest.Apps.Select(a => a.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!existing.Contains(slug))
        {
            return slug;
        }

        // Suffixes start at 2: with "my-app" and "my-app-2" taken, the result is "my-app-3".
        int n = 2;
        while (existing.Contains($"{slug}-{n}"))
        {
            n++;
        }

        return $"{slug}-{n}";
    }

    /// <summary>
    /// Matched by file name only, in any folder and ignoring case.
    /// </summary>
    private static readonly HashSet<string> SkipExeNames =
        new(StringComparer.OrdinalIgnoreCase) { "vshost.exe", "createdump.exe", "testhost.exe" };
}
