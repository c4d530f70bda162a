using System.Runtime.InteropServices;

namespace AppUpdater;

/// <summary>
/// Creates, repairs and removes the desktop icons of the apps this updater manages: a shortcut
/// to the app's live exe (or routed through the updater), with its icon taken from an
/// assets\icon.ico near the exe or from the exe itself.
/// </summary>
public static class ShortcutService
{
    /// <summary>
    /// This holds the filed-link scan and its time stamp, guarded by FiledLock.
    /// </summary>
    private static List<FiledLink>? _filed;
    private static DateTime _filedAt;
    /// <summary>
    /// These are shell constants: an item was updated, and the item is passed as a UTF-16 path.
    /// </summary>
    private const int SHCNE_UPDATEITEM = 0x00002000;
    private const int SHCNF_PATHW = 0x0005;
    /// <summary>
    /// This entry is the updater itself. Its link points straight at its exe, and its icon comes
    /// from the embedded theme icon.
    /// </summary>
    private const string SelfAppId = "appupdater";

    [DllImport("shell32.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern void SHChangeNotify(int wEventId, int uFlags, nint dwItem1, nint dwItem2);

    /// <summary>The Start-menu folder used when no desktop accepts the icon.</summary>
    private static string StartMenuFallback =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Obbetec");

    private static IReadOnlyList<string>? TestRoots => null;

    /// <summary>
    /// The desktops to look at, in order, followed by the Start-menu fallback folder.
    /// </summary>
    internal static IEnumerable<string> DesktopsToSearch()
    {
        if (TestRoots is { } roots)
        {
            foreach (var d in roots) yield return d;
            yield return StartMenuFallback;
            yield break;
        }

        // The writable desktop comes first (it is where new shortcuts go), but a shortcut
        // still sitting on the other desktop is still an install.
        var first = WritableDesktop.Value;
        yield return first;
        foreach (var d in new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
        })
        {
            // Empty folder paths are skipped, and so is the desktop already yielded first, so no
            // desktop is searched twice.
            if (!string.IsNullOrEmpty(d) && !string.Equals(d, first, StringComparison.OrdinalIgnoreCase))
                yield return d;
        }

        // Last: not a desktop, but where the icon goes when no desktop accepts it.
        yield return StartMenuFallback;
    }

    /// <summary>The shortcut file name for an app: its name (or id) with invalid characters blanked.</summary>
    internal static string FileNameFor(AppEntry entry)
    {
        // For example, a name "A/B" gives "A B.lnk". Trimming after replacement drops blanks left
        // at either end.
        string name = string.IsNullOrWhiteSpace(entry.Name) ? entry.Id : entry.Name;
        return AppInstallLocator.SanitizeForPath(name) + ".lnk";
    }

    /// <summary>Finds a file by name under a root, up to three levels down; optionally skips the root itself.</summary>
    internal static string? FindUnder(string root, string fileName, bool nestedOnly = false)
    {
        try
        {
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) return null;
            // The trailing backslash is trimmed so the root compares equal to GetDirectoryName of
            // the files directly in it.
            string top = Path.GetFullPath(root).TrimEnd('\\');
            var opts = new EnumerationOptions
            {
                RecurseSubdirectories = true,
                IgnoreInaccessible = true,
                MaxRecursionDepth = 3,
                MatchCasing = MatchCasing.CaseInsensitive
            };
            // The enumeration is lazy, so errors thrown while walking the folders are also caught
            // below and give null.
            return Directory.EnumerateFiles(root, fileName, opts)
                .FirstOrDefault(f => !nestedOnly
                    || !string.Equals(Path.GetDirectoryName(f)?.TrimEnd('\\'), top, StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            return null;
        }
    }

    private static IEnumerable<string> FolderSearchRoots()
    {
        var roots = TestRoots;
        if (roots is not null) return roots;
        // Every desktop; the Start menu is not a desktop, so it is left out here.
        var own = AppProfile.DesktopDirOverride;
        // With an override folder, only that folder is searched.
        return own is not null
            ? [own]
            : DesktopsToSearch().Where(d => !string.Equals(d, StartMenuFallback, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>A shortcut with this name filed in a subfolder of any desktop, or null.</summary>
    internal static string? FindInDesktopFolder(string fileName) =>
        FolderSearchRoots()
            .Select(r => FindUnder(r, fileName, nestedOnly: true))
            .FirstOrDefault(p => p is not null);

    /// <summary>
    /// The desktop subfolder holding the most of this updater's own shortcuts, or null when none is filed.
    /// </summary>
    internal static string? PreferredIconFolder() =>
        FiledLinks()
            .Where(IsOurLink)
            .Select(f => Path.GetDirectoryName(f.Path))
            .Where(d => !string.IsNullOrEmpty(d))
            .GroupBy(d => d!, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Count())
            .Select(g => g.Key)
            .FirstOrDefault();

    internal static bool ShouldCreate(AppEntry entry, bool force = false, string? liveExePath = null)
    {
        string fileName = FileNameFor(entry);
        lock (FiledLock)
        {
            // Clearing the cache makes a shortcut the user filed a moment ago count at once.
            _filed = null;
        }
        // A copy filed in a desktop subfolder is the app's icon: nothing to create.
        if (FindFiledCopy(entry, liveExePath) is not null) { LookupCache.RecordShortcut(entry.Id); return false; }
        // Force is checked after the filed-copy search, so forcing never makes a second icon
        // beside a filed one.
        if (force) return true;
        // A loose copy already on a desktop is recorded and still reported as to create, so it
        // gets rewritten in place.
        if (FolderSearchRoots().Any(r => File.Exists(Path.Combine(r, fileName)))) { LookupCache.RecordShortcut(entry.Id); return true; }
        // Nothing recorded and nothing found is the first-ever install: create it.
        return !LookupCache.HasShortcut(entry.Id);
    }

    public static string? CreateDesktopShortcut(AppEntry entry, string liveExePath, out string? error, string? desktopDirOverride = null)
    {
        string? made;
        var dir = desktopDirOverride ?? AppProfile.DesktopDirOverride;
        if (dir is not null)
        {
            // The folder is created only when it was passed as a parameter; the profile override
            // folder must already exist. This branch does not look for a filed copy.
            made = WriteShortcut(entry, liveExePath, dir, desktopDirOverride is not null, out error);
        }
        else
        {
            lock (FiledLock)
            {
                _filed = null;
            }
            // A copy already filed somewhere is the icon's home, wherever it is.
            if (FindFiledCopy(entry, liveExePath) is { } filed)
            {
                error = null;
                // The updater's own filed link is pointed straight at the live exe. The cache is
                // dropped only when that rewrite succeeded.
                if (string.Equals(entry.Id, SelfAppId, StringComparison.OrdinalIgnoreCase) && WriteLinkTarget(filed, liveExePath, ""))
                    InvalidateFiled();
                LookupCache.RecordShortcut(entry.Id);
                return filed;
            }

            var dirs = DesktopsToSearch().ToList();
            // The folder where this updater's other shortcuts are filed is tried first.
            if (PreferredIconFolder() is { } preferred)
                dirs.Insert(0, preferred);
            made = WriteToFirstWritable(entry, liveExePath, dirs, StartMenuFallback, out error);
            // A new link may have landed in a desktop subfolder, so the cached scan is dropped.
            InvalidateFiled();
        }

        if (made is not null)
            LookupCache.RecordShortcut(entry.Id);
        return made;
    }

    internal static string? WriteToFirstWritable(AppEntry entry, string liveExePath, IReadOnlyList<string> dirs, string startMenu, out string? error)
    {
        // Errors are kept per place tried, otherwise "where did the icon go" is unanswerable.
        var failures = new List<string>();
        foreach (var dir in dirs)
        {
            bool isStartMenu = string.Equals(dir, startMenu, StringComparison.OrdinalIgnoreCase);
            var made = WriteShortcut(entry, liveExePath, dir, isStartMenu, out var why);
            if (made is not null)
            {
                // The error can be non-null even on success, listing the places that refused
                // first. A path together with a message means the icon landed somewhere other than
                // the first choice.
                error = failures.Count == 0 ? null
                    : isStartMenu ? "Windows blocked the desktop (Controlled folder access?) - icon put in the Start menu, Obbetec folder, instead. " + string.Join(" | ", failures)
                    : "first desktop refused, used " + dir + ". " + string.Join(" | ", failures);
                // Once a desktop accepts the icon, a Start-menu copy with the same name is removed
                // so the app does not show two icons.
                if (!isStartMenu) RemoveStartMenuCopy(startMenu, made);
                return made;
            }

            // A missing exe or an unavailable shell object fails the same way everywhere: stop the search.
            bool failsEverywhere = why is not null && (why.StartsWith("exe ", StringComparison.Ordinal) || why is ShellLink.NoShell or ShellLink.NoShellInstance);
            if (failsEverywhere)
            {
                error = why;
                return null;
            }

            failures.Add(dir + ": " + why);
        }

        error = "no icon could be saved anywhere: " + string.Join(" | ", failures);
        return null;
    }

    private static void RemoveStartMenuCopy(string startMenu, string desktopShortcut)
    {
        try
        {
            string copy = Path.Combine(startMenu, Path.GetFileName(desktopShortcut));
            if (File.Exists(copy))
                File.Delete(copy);
        }
        catch { }
    }

    private static string? WriteShortcut(AppEntry entry, string liveExePath, string desktop, bool createDir, out string? error)
    {
        error = null;
        ShellLink? link = null;
        try
        {
            // This check comes first so that a missing exe gives an "exe ..." error, which ends
            // WriteToFirstWritable at the first folder.
            if (!File.Exists(liveExePath))
            {
                error = "exe not found: " + liveExePath;
                return null;
            }
            if (createDir && !string.IsNullOrEmpty(desktop))
                Directory.CreateDirectory(desktop);
            if (string.IsNullOrEmpty(desktop) || !Directory.Exists(desktop))
            {
                error = "folder not found";
                return null;
            }

            // This must follow the same name rule as FileNameFor, otherwise lookups by file name
            // never find the shortcut written here.
            string name = string.IsNullOrWhiteSpace(entry.Name) ? entry.Id : entry.Name;
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, ' ');
            string shortcutPath = Path.Combine(desktop, name.Trim() + ".lnk");

            // An exe lying directly on a desktop is its own icon. The check is skipped with an
            // override folder or when the folder is created on demand.
            if (AppProfile.DesktopDirOverride is null && !createDir && ExeIsOnADesktop(liveExePath))
            {
                error = "exe is on the desktop - it is its own icon";
                return null;
            }

            link = ShellLink.Open(shortcutPath, out error);
            if (link is null) return null;
            var (target, arguments) = LinkTargetFor(entry, liveExePath);
            link.Set("TargetPath", target);
            link.Set("Arguments", arguments);
            link.Set("WorkingDirectory", Path.GetDirectoryName(liveExePath) ?? "");
            // RemoveRenamedDuplicates recognises this updater's shortcuts by the " - installed by
            // AppUpdater" suffix, so change the two together.
            link.Set("Description", name + " - installed by AppUpdater");
            link.Set("IconLocation", ResolveIcon(liveExePath, entry.Id));
            link.Save();
            // Failures after Save are swallowed so the saved shortcut is still returned.
            try { NotifyShellOfIconChange(shortcutPath); } catch { }
            try { RemoveRenamedDuplicates(desktop, shortcutPath, liveExePath, entry); } catch { }
            return shortcutPath;
        }
        catch (Exception ex)
        {
            error = Describe(ex);
            return null;
        }
        finally
        {
            link?.Dispose();
        }
    }

    /// <summary>
    /// A filed shortcut found in a desktop subfolder: its path, target and arguments.
    /// </summary>
    private sealed record FiledLink(string Path, string Target, string Arguments);

    private static readonly object FiledLock = new();
    private static Dictionary<string, (DateTime Stamp, FiledLink Link)> _filedReads = new(StringComparer.OrdinalIgnoreCase);

    private static void InvalidateFiled()
    {
        lock (FiledLock)
        {
            _filed = null;
            _filedReads.Clear();
        }
    }

    /// <remarks>
    /// Every shortcut filed in a subfolder of a desktop (up to three levels down), cached for
    /// 20 seconds; a link is only re-read when its file changed.</remarks>
    private static List<FiledLink> FiledLinks()
    {
        lock (FiledLock)
        {
            // The whole scan is reused for 20 seconds. Callers that need a fresh view set _filed
            // to null or call InvalidateFiled first.
            if (_filed is not null && DateTime.UtcNow - _filedAt < TimeSpan.FromSeconds(20)) return _filed;

            var links = new List<FiledLink>();
            // The read map is rebuilt on every scan, so links deleted since the last scan drop out
            // of it.
            var reads = new Dictionary<string, (DateTime Stamp, FiledLink Link)>(StringComparer.OrdinalIgnoreCase);
            foreach (var root in FolderSearchRoots())
            {
                try
                {
                    if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) continue;
                    string top = Path.GetFullPath(root).TrimEnd('\\');
                    var opts = new EnumerationOptions
                    {
                        RecurseSubdirectories = true,
                        IgnoreInaccessible = true,
                        MaxRecursionDepth = 3,
                        MatchCasing = MatchCasing.CaseInsensitive
                    };
                    foreach (var f in new DirectoryInfo(root).EnumerateFiles("*.lnk", opts))
                    {
                        // Links lying directly on the desktop are not filed.
                        if (string.Equals(f.DirectoryName?.TrimEnd('\\'), top, StringComparison.OrdinalIgnoreCase)) continue;
                        var stamp = f.LastWriteTimeUtc;
                        // A link is re-read only when its LastWriteTimeUtc differs from the cached
                        // stamp; otherwise the earlier read is reused.
                        if (!_filedReads.TryGetValue(f.FullName, out var read) || read.Stamp != stamp)
                        {
                            var link = ReadLink(f.FullName);
                            // An unreadable link is still listed, with an empty target and
                            // arguments, so FindFiledCopy can still match it by file name.
                            read = (stamp, new FiledLink(f.FullName, link?.Target ?? "", link?.Arguments ?? ""));
                        }
                        reads[f.FullName] = read;
                        links.Add(read.Link);
                    }
                }
                catch { }
            }

            _filed = links;
            _filedReads = reads;
            _filedAt = DateTime.UtcNow;
            return links;
        }
    }

    /// <summary>A link routed through this updater, or pointing at the updater itself.</summary>
    private static bool IsOurLink(FiledLink f) =>
        f.Arguments.Contains("--open", StringComparison.Ordinal) && f.Arguments.Contains("--exe", StringComparison.Ordinal)
        || string.Equals(Path.GetFileName(f.Target), "AppUpdater.exe", StringComparison.OrdinalIgnoreCase);

    internal static string? FindFiledCopy(AppEntry entry, string? liveExePath = null)
    {
        string fileName = FileNameFor(entry);
        // The cached list can be up to 20 seconds old, so files deleted since then are dropped
        // here.
        var files = FiledLinks().Where(f => File.Exists(f.Path)).ToList();

        // A filed link with the app's own file name is its icon, whatever its target.
        if (files.FirstOrDefault(f => string.Equals(Path.GetFileName(f.Path), fileName, StringComparison.OrdinalIgnoreCase)) is { } byName)
            return byName.Path;

        // For example, id "notes" gives the marker --open "notes", matched case-insensitively.
        string marker = "--open \"" + entry.Id + "\"";
        foreach (var f in files)
        {
            if (f.Arguments.Contains(marker, StringComparison.OrdinalIgnoreCase)) return f.Path;
            // A link whose effective target is the live exe belongs to this app too.
            if (!string.IsNullOrEmpty(liveExePath) && !string.IsNullOrEmpty(f.Target)
                && string.Equals(OpenCheckService.EffectiveTarget(f.Target, f.Arguments), liveExePath, StringComparison.OrdinalIgnoreCase)) return f.Path;
            // The updater's own link points straight at its exe, without arguments.
            if (string.Equals(entry.Id, SelfAppId, StringComparison.OrdinalIgnoreCase)
                && string.IsNullOrWhiteSpace(f.Arguments)
                && string.Equals(Path.GetFileName(f.Target), "AppUpdater.exe", StringComparison.OrdinalIgnoreCase)) return f.Path;
        }

        return null;
    }

    /// <summary>
    /// What a shortcut should launch: the live exe directly for the updater itself (or when not
    /// running as AppUpdater.exe), else this updater with the app's open arguments.
    /// </summary>
    internal static (string Target, string Arguments) LinkTargetFor(AppEntry entry, string liveExePath)
    {
        // When the process runs under any other file name, or has no known path, links go straight
        // to the live exe with no arguments.
        string? own = Environment.ProcessPath;
        if (string.Equals(entry.Id, SelfAppId, StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrEmpty(own) || !string.Equals(Path.GetFileName(own), "AppUpdater.exe", StringComparison.OrdinalIgnoreCase)
        ) return (liveExePath, "");
        return (own, OpenCheckService.ShortcutArguments(entry.Id, liveExePath));
    }

    /// <summary>
    /// Points every shortcut routed through the updater ("--open") straight back at its effective
    /// target. Returns how many links were rewritten.
    /// </summary>
    public static int UnrouteAllIcons(IEnumerable<string>? dirs = null)
    {
        int fixedCount = 0;
        foreach (var dir in (dirs ?? DesktopsToSearch()).Where(Directory.Exists))
        {
            IEnumerable<string> links;
            try { links = LinksIncludingFolders(dir).ToList(); }
            catch (Exception) { continue; }
            foreach (var path in links)
            {
                var link = ReadLink(path);
                if (link is null || !link.Value.Arguments.Contains("--open", StringComparison.Ordinal)) continue;
                string actual = OpenCheckService.EffectiveTarget(link.Value.Target, link.Value.Arguments);
                // Links whose effective target is empty or already equals their target are left
                // untouched. A rewrite clears the arguments.
                if (string.IsNullOrEmpty(actual) || string.Equals(actual, link.Value.Target, StringComparison.OrdinalIgnoreCase)) continue;
                if (WriteLinkTarget(path, actual, "")) fixedCount++;
            }
        }
        return fixedCount;
    }

    /// <summary>Rewrites a shortcut's icon location and tells the shell.</summary>
    private static bool WriteLinkIcon(string shortcutPath, string icon)
    {
        try
        {
            using var link = ShellLink.Open(shortcutPath, out _);
            if (link is null) return false;
            link.Set("IconLocation", icon);
            link.Save();
            try { NotifyShellOfIconChange(shortcutPath); } catch { }
            return true;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("icon not rewritten " + shortcutPath + ": " + Describe(ex));
            return false;
        }
    }

    /// <summary>Every shortcut in a folder and its subfolders, up to three levels down.</summary>
    internal static IEnumerable<string> LinksIncludingFolders(string? dir)
    {
        // ToList runs inside the try so enumeration errors are caught here. Unlike FiledLinks,
        // this also returns links lying directly in the folder.
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return [];
        try
        {
            return Directory.EnumerateFiles(dir, "*.lnk", new EnumerationOptions
            {
                RecurseSubdirectories = true,
                IgnoreInaccessible = true,
                MaxRecursionDepth = 3,
                MatchCasing = MatchCasing.CaseInsensitive
            }).ToList();
        }
        catch { return []; }
    }

    /// <summary>Rewrites only a shortcut's target and arguments.</summary>
    private static bool WriteLinkTarget(string shortcutPath, string target, string arguments)
    {
        try
        {
            using var link = ShellLink.Open(shortcutPath, out _);
            if (link is null) return false;
            link.Set("TargetPath", target);
            link.Set("Arguments", arguments);
            link.Save();
            return true;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("unroute " + shortcutPath + ": " + Describe(ex));
            return false;
        }
    }

    private static (string Target, string Arguments, string Icon)? ReadLink(string shortcutPath)
    {
        try
        {
            using var link = ShellLink.Open(shortcutPath, out _);
            if (link is null) return null;
            return (link.Get("TargetPath") ?? "", link.Get("Arguments") ?? "", link.Get("IconLocation") ?? "");
        }
        catch { return null; }
    }

    /// <remarks>True when the link's target or arguments differ from what <see cref="LinkTargetFor"/> wants.</remarks>
    private static bool RouteIsWrong((string Target, string Arguments, string Icon) link, AppEntry entry, string liveExePath)
    {
        var (wantTarget, wantArgs) = LinkTargetFor(entry, liveExePath);
        bool targetOk = string.Equals(link.Target, wantTarget, StringComparison.OrdinalIgnoreCase);
        // Stored arguments are trimmed and compared case-sensitively; the target is compared
        // case-insensitively. A stored value with a trailing space still passes.
        bool argsOk = string.Equals(link.Arguments.Trim(), wantArgs, StringComparison.Ordinal);
        return !targetOk || !argsOk;
    }

    private static bool ExeIsOnADesktop(string exePath)
    {
        try
        {
            // Only the exe's own folder is compared, so an exe in a subfolder of a desktop does
            // not count as on a desktop.
            string? directory = Path.GetDirectoryName(Path.GetFullPath(exePath))?.TrimEnd('\\');
            return directory is not null && FeedBootstrapService.Desktops().Any(d => string.Equals(Path.GetFullPath(d).TrimEnd('\\'), directory, StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            return false;
        }
    }

    private static void NotifyShellOfIconChange(string shortcutPath)
    {
        // The path is marshalled as UTF-16 to match SHCNF_PATHW. It is freed in finally even when
        // the call throws.
        nint buffer = Marshal.StringToHGlobalUni(shortcutPath);
        try { SHChangeNotify(SHCNE_UPDATEITEM, SHCNF_PATHW, buffer, nint.Zero); }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    /// <summary>
    /// Removes the desktop icon for an entry from every desktop, plus a copy filed in a desktop subfolder.
    /// </summary>
    public static bool RemoveDesktopShortcut(AppEntry entry)
    {
        try
        {
            // This repeats the FileNameFor rule, so the file deleted here is the one FileNameFor
            // names.
            string name = string.IsNullOrWhiteSpace(entry.Name) ? entry.Id : entry.Name;
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, ' ');
            string fileName = name.Trim() + ".lnk";

            bool removed = false;

            var own = AppProfile.DesktopDirOverride;
            var dirs = own is not null
                ? new[] { own }
                : DesktopsToSearch().ToArray();
            foreach (string dir in dirs)
            {
                string path = Path.Combine(dir, fileName);
                if (File.Exists(path))
                {
                    try { File.Delete(path); removed = true; }
                    catch (Exception e) { Console.Error.WriteLine("shortcut not removed from " + dir + ": " + e.Message); }
                }
            }

            // Only the first filed copy found is deleted.
            string? duplicate = FindInDesktopFolder(fileName);
            if (duplicate is not null)
            {
                try
                {
                    File.Delete(duplicate);
                    removed = true;
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("shortcut not removed from " + duplicate + ": " + e.Message);
                }
            }

            // The record is dropped whether or not any file was deleted.
            LookupCache.ForgetShortcut(entry.Id);
            return removed;
        }
        catch { return false; }
    }

    /// <summary>
    /// Puts back missing icons and fixes stale or misrouted ones for every installed app.
    /// A filed copy is repaired in place and a loose desktop duplicate of it removed.
    /// Returns the names of the apps whose icon was created again.
    /// </summary>
    public static List<string> RepairMissingIcons(string releasesRoot, IEnumerable<AppStatus> statuses, bool force = false)
    {
        // If this desktop is empty or missing, nothing is repaired and an empty list is returned.
        string desktop = AppProfile.DesktopDirOverride ?? TestRoots?[0] ?? WritableDesktop.Value;
        var repaired = new List<string>();
        if (string.IsNullOrEmpty(desktop) || !Directory.Exists(desktop)) return repaired;

        foreach (var status in statuses.Where(s => !s.LiveExeMissing))
        {
            string fileName = FileNameFor(status.Entry);
            string appName = status.Entry.Name ?? status.Entry.Id;
            // This uses a loose copy already on any searched folder; if there is none, the path on
            // the chosen desktop where a new one would go.
            string shortcut = AppProfile.DesktopDirOverride is null
                ? DesktopsToSearch().Select(d => Path.Combine(d, fileName)).FirstOrDefault(File.Exists) ?? Path.Combine(desktop, fileName)
                : Path.Combine(desktop, fileName);

            string liveExe = ManifestService.ResolveLiveExePath(releasesRoot, status);
            string? filed = FindFiledCopy(status.Entry, liveExe);
            if (filed is not null)
            {
                LookupCache.RecordShortcut(status.Entry.Id);
                if (File.Exists(liveExe) && ReadLink(filed) is { } link)
                {
                    if (RouteIsWrong(link, status.Entry, liveExe))
                    {
                        var (target, arguments) = LinkTargetFor(status.Entry, liveExe);
                        if (WriteLinkTarget(filed, target, arguments))
                            UpdateService.LogInstallNote(appName, "icon kept in folder, route fixed: " + filed);
                    }
                    // The picture is rewritten when the icon file has vanished or differs from
                    // what ResolveIcon now gives.
                    if (IconFileMissing(link.Icon) || IconIsStale(filed, status.Entry, liveExe))
                    {
                        if (WriteLinkIcon(filed, ResolveIcon(liveExe, status.Entry.Id)))
                            UpdateService.LogInstallNote(appName, "icon kept in folder, picture fixed: " + filed);
                    }
                }
                // A loose copy in the filed copy's own folder is kept; only one in another folder
                // is removed.
                if (File.Exists(shortcut) && !string.Equals(Path.GetDirectoryName(shortcut), Path.GetDirectoryName(filed), StringComparison.OrdinalIgnoreCase))
                    RemoveDesktopDuplicate(shortcut, filed, appName);
                continue;
            }

            // A shortcut that was recorded earlier but is now absent is treated as removed by the
            // user, and is skipped unless force is set.
            if (File.Exists(shortcut))
                LookupCache.RecordShortcut(status.Entry.Id);
            else if (!force && LookupCache.HasShortcut(status.Entry.Id))
                continue; // removed by the user on purpose

            string exe = ManifestService.ResolveLiveExePath(releasesRoot, status);
            if (!File.Exists(exe)) continue;

            var existing = File.Exists(shortcut) ? ReadLink(shortcut) : null;
            bool iconMissing = existing is { } withIcon && IconFileMissing(withIcon.Icon);
            bool routeWrong = existing is { } withRoute && RouteIsWrong(withRoute, status.Entry, exe);
            // A recorded repair for this exe is trusted unless the icon file vanished or the route
            // changed. A stale picture alone does not reopen it.
            if (LookupCache.IsIconRepaired(status.Entry.Id, exe, shortcut) && !iconMissing && !routeWrong) continue;

            // An existing, correct shortcut is recorded as repaired without being rewritten.
            if (File.Exists(shortcut) && !iconMissing && !routeWrong && !IconIsStale(shortcut, status.Entry, exe))
            {
                LookupCache.RecordIconRepair(status.Entry.Id, exe);
                continue;
            }

            string? made = CreateDesktopShortcut(status.Entry, exe, out _);
            if (made is null) continue;
            LookupCache.RecordIconRepair(status.Entry.Id, exe);
            repaired.Add(appName);
            // With no override, copies with the same name on the other desktops are deleted after
            // a create.
            if (AppProfile.DesktopDirOverride is null)
                RemoveOtherDesktopCopies(made);
        }
        return repaired;
    }

    private static void RemoveDesktopDuplicate(string duplicate, string kept, string appName)
    {
        try
        {
            File.Delete(duplicate);
            UpdateService.LogInstallNote(appName, "removed desktop duplicate " + duplicate + ", kept " + kept);
            InvalidateFiled();
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("desktop duplicate not removed " + duplicate + ": " + e.Message);
        }
    }

    private static void RemoveOtherDesktopCopies(string keep)
    {
        // When the icon fell back to the Start menu, desktop copies are kept.
        if (string.Equals(Path.GetDirectoryName(keep), StartMenuFallback, StringComparison.OrdinalIgnoreCase)) return;
        string fileName = Path.GetFileName(keep);
        foreach (var dir in DesktopsToSearch())
        {
            if (string.Equals(dir, StartMenuFallback, StringComparison.OrdinalIgnoreCase)) continue;
            string path = Path.Combine(dir, fileName);
            if (string.Equals(path, keep, StringComparison.OrdinalIgnoreCase) || !File.Exists(path)) continue;
            try { File.Delete(path); }
            catch (Exception e) { Console.Error.WriteLine("duplicate icon not removed from " + dir + ": " + e.Message); }
        }
    }

    /// <summary>
    /// Makes sure the updater itself has a desktop icon, removing loose duplicates when a filed
    /// copy exists. Returns the path of a newly created shortcut, else null.
    /// </summary>
    public static string? RepairSelfIcon(out string? error, bool force = false)
    {
        error = null;
        string? exe = Environment.ProcessPath;
        // This only runs when the process is AppUpdater.exe, because the self link targets
        // Environment.ProcessPath.
        if (string.IsNullOrEmpty(exe) || !string.Equals(Path.GetFileName(exe), "AppUpdater.exe", StringComparison.OrdinalIgnoreCase)) return null;
        if (!LocalInstallService.IsRecordedInstallOrNoneRecorded()) return null;

        var self = new AppEntry { Id = SelfAppId, Name = "Obbetec Updater" };
        var own = AppProfile.DesktopDirOverride;
        string[] desktops = own is not null ? [own] : DesktopsToSearch().ToArray();

        string? filed = FindFiledCopy(self, exe);
        if (filed is not null)
        {
            foreach (string dir in desktops)
            {
                // Both file names count as the updater's desktop icon.
                foreach (string name in new[] { "Obbetec Updater.lnk", "App Updater.lnk" })
                {
                    string path = Path.Combine(dir, name);
                    if (File.Exists(path) && !string.Equals(Path.GetDirectoryName(filed), dir, StringComparison.OrdinalIgnoreCase))
                        RemoveDesktopDuplicate(path, filed, "Obbetec Updater");
                }
            }
            LookupCache.RecordShortcut(SelfAppId);
            return null;
        }

        if (desktops.Any(d => File.Exists(Path.Combine(d, "Obbetec Updater.lnk")) || File.Exists(Path.Combine(d, "App Updater.lnk"))))
        {
            LookupCache.RecordShortcut(SelfAppId);
            return null;
        }

        // A filed "Obbetec Updater.lnk" is already found by name by FindFiledCopy, so only the
        // other name needs a separate search.
        if (FindInDesktopFolder("App Updater.lnk") is not null)
        {
            LookupCache.RecordShortcut(SelfAppId);
            return null;
        }

        if (!force && LookupCache.HasShortcut(SelfAppId)) return null;
        return CreateDesktopShortcut(self, exe, out error);
    }

    private static bool IconIsStale(string shortcutPath, AppEntry entry, string liveExePath)
    {
        try
        {
            string? current = CurrentIconLocation(shortcutPath);
            // A link with no icon location set is never stale.
            if (string.IsNullOrWhiteSpace(current)) return false;
            // ResolveIcon always ends in ",0", so a stored location must keep that index to match,
            // for example C:\x\icon.ico,0.
            return !string.Equals(current.Trim().Trim('"'), ResolveIcon(liveExePath, entry.Id), StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Deletes other shortcuts on this desktop that launch the same exe and were made by the
    /// updater or carry one of the app's names.
    /// </summary>
    private static void RemoveRenamedDuplicates(string desktop, string keepPath, string liveExePath, AppEntry entry)
    {
        var names = new[] { entry.Name, entry.NameFr, entry.Id }
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Select(n => n!.Trim())
            .ToList();
        // Only links lying directly on this desktop are checked, not those in subfolders.
        foreach (string path in Directory.EnumerateFiles(desktop, "*.lnk"))
        {
            if (string.Equals(path, keepPath, StringComparison.OrdinalIgnoreCase)) continue;
            try
            {
                using var link = ShellLink.Open(path, out string? why);
                if (link is null)
                {
                    // When the shell object cannot be created, every later open fails the same
                    // way, so the scan stops.
                    if (why is ShellLink.NoShell or ShellLink.NoShellInstance) return;
                    continue;
                }
                if (!string.Equals(OpenCheckService.EffectiveTarget(link.Get("TargetPath"), link.Get("Arguments")), liveExePath, StringComparison.OrdinalIgnoreCase)) continue;
                string desc = (link.Get("Description") ?? "").Trim();
                // A link is deleted only when it launches the same exe and its description either
                // carries the updater suffix or equals one of the app's names.
                if (!desc.EndsWith("- installed by AppUpdater", StringComparison.OrdinalIgnoreCase)
                    && !names.Any(n => string.Equals(desc, n, StringComparison.OrdinalIgnoreCase))) continue;
            }
            catch
            {
                continue;
            }
            try { File.Delete(path); } catch { }
        }
    }

    private static bool IconFileMissing(string raw)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(raw)) return false;
            // For example, "C:\a\icon.ico",0 gives C:\a\icon.ico. Checking comma > 0 means a
            // leading comma is not treated as an index separator. An empty location never counts
            // as missing.
            int comma = raw.LastIndexOf(',');
            string file = (comma > 0 ? raw.Substring(0, comma) : raw).Trim().Trim('"');
            return file.Length > 0 && !File.Exists(file);
        }
        catch
        {
            return false;
        }
    }

    private static string Describe(Exception ex)
    {
        var parts = new List<string>();
        for (Exception? e = ex; e is not null; e = e.InnerException)
        {
            string part = e.GetType().Name + ": " + e.Message;
            // Repeated type-and-message pairs in the inner-exception chain are listed once, for
            // example "COMException: x -> IOException: y".
            if (!parts.Contains(part)) parts.Add(part);
        }
        return string.Join(" -> ", parts);
    }

    private static string ResolveIcon(string exePath, string appId)
    {
        if (string.Equals(appId, SelfAppId, StringComparison.OrdinalIgnoreCase))
        {
            string? embedded = IconCacheService.EnsureFromEmbeddedIcon(
                Theme.Current == Theme.ThemeColor.Pink ? "AppUpdater.icon.pink.ico" : "AppUpdater.icon.violet.ico", appId);
            // If the embedded theme icon cannot be produced, the lookup falls through to the exe's
            // own icon.
            if (embedded is not null) return embedded + ",0";
        }
        string source = FindIconSource(exePath);
        string? cached = source.EndsWith(".ico", StringComparison.OrdinalIgnoreCase)
            ? IconCacheService.EnsureFromIcoFile(source, appId)
            : IconCacheService.EnsureIconFile(source, appId);
        // If no cached copy is made, the source file itself is used. The result always carries
        // icon index 0.
        return (cached ?? source) + ",0";
    }

    /// <summary>An assets\icon.ico in the exe's folder or up to three folders above it, else the exe.</summary>
    private static string FindIconSource(string exePath)
    {
        string? dir = Path.GetDirectoryName(exePath);
        // Levels 0 to 3 check the exe's folder and up to three parents. For
        // C:\r\app\1.2\bin\app.exe that is bin, 1.2, app and r.
        for (int level = 0; level < 4 && !string.IsNullOrEmpty(dir); dir = Path.GetDirectoryName(dir), level++)
        {
            string ico = Path.Combine(dir, "assets", "icon.ico");
            if (File.Exists(ico)) return ico;
        }
        return exePath;
    }

    private static string? CurrentIconLocation(string shortcutPath)
    {
        try
        {
            using var link = ShellLink.Open(shortcutPath, out _);
            return link?.Get("IconLocation");
        }
        catch
        {
            return null;
        }
    }

    /// <summary>The public desktop when it accepts a file, else the user's own desktop.</summary>
    private static readonly Lazy<string> WritableDesktop = new(() =>
    {
        string common = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
        string own = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        if (!string.IsNullOrEmpty(common) && Directory.Exists(common))
        {
            try
            {
                // A random probe name avoids clashing with an existing file. The result is
                // computed once per process.
                string probe = Path.Combine(common, ".obbetec-" + Guid.NewGuid().ToString("N") + ".tmp");
                File.WriteAllText(probe, "");
                File.Delete(probe);
                return common;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("public desktop not writable, using own desktop: " + e.Message);
            }
        }
        // If the user's own desktop path is empty, the public desktop is returned even though the
        // probe failed.
        return !string.IsNullOrEmpty(own) ? own : common;
    });
}
