using System.ComponentModel;
using System.Diagnostics;
using Microsoft.VisualBasic.FileIO;

namespace AppUpdater;

/// <summary>
/// Installs, updates, reinstalls and deletes the feed's apps on this PC. An install checks the
/// release against its published SHA-256 first, moves what it replaces into backup\ beside the app,
/// copies the version's top-level files, and puts the backup back when anything fails. Deletes go
/// to the Recycle Bin.
/// </summary>
public static class UpdateService
{
    /// <summary>Folder beside an app's exe that holds its backups, one sub-folder per app id.</summary>
    private const string BackupFolder = "backup";
    /// <summary>Backups kept per app; older ones are removed after each new one.</summary>
    private const int BackupsKept = 3;
    private const string VersionFile = "VERSION.txt";
    /// <summary>What a developer's project folder holds and an install never does.</summary>
    private static readonly string[] SourceMarkers = ["*.csproj", "*.sln", ".git"];

    /// <summary>What a delete would remove, worked out before the user confirms it.</summary>
    public sealed class DeletePlan
    {
        /// <summary>The app's live exe.</summary>
        public string LivePath { get; init; } = "";
        /// <summary>True when the exe's whole folder goes (it belongs to this app alone).</summary>
        public bool WholeFolder { get; init; }
        /// <summary>Why only the exe goes: "source" (a project folder) or "shared" (other things live there).</summary>
        public string? ExeOnlyReason { get; init; }
        /// <summary>The app's shortcuts found on the desktops.</summary>
        public IEnumerable<string> Shortcuts { get; init; } = [];
        /// <summary>Other copies of the exe found in the usual install places.</summary>
        public List<string> OtherCopies { get; init; } = [];
        /// <summary>The app's settings folders found in the profile and on the drives.</summary>
        public List<string> SettingsFolders { get; init; } = [];
        internal AppEntry Entry { get; init; } = new();
    }

    /// <summary>
    /// Installs <paramref name="release"/> as this PC's copy of the app: the files of the installed
    /// version move to backup\, the release's top-level files are copied in. Throws when the release
    /// is refused or the copy fails (everything moved is put back); an <see cref="IOException"/>
    /// means a file is in use. Returns null, or a warning to show (a file that could not be checked).
    /// <paramref name="probeIfNoDestination"/>: when the install folder does not exist, a copy found
    /// in the usual install places becomes the install.
    /// </summary>
    public static string? InstallVersion(string releasesRoot, AppStatus status, ReleaseEntry release,
        IProgress<int>? progress = null, bool probeIfNoDestination = false)
        => Install(releasesRoot, status, release, null, progress, probeIfNoDestination);

    /// <summary>
    /// Like <see cref="InstallVersion"/>, but everything in the install folder moves to backup\
    /// first, settings and caches included. In a folder that other apps share or that holds source
    /// code only the version's files move, as for an update. <paramref name="all"/> tells which
    /// other apps live where.
    /// </summary>
    public static string? FullReinstall(string releasesRoot, AppStatus status, ReleaseEntry release,
        IReadOnlyList<AppStatus>? all, IProgress<int>? progress, bool probeIfNoDestination)
        => Install(releasesRoot, status, release, all ?? [], progress, probeIfNoDestination);

    private static string? Install(string releasesRoot, AppStatus status, ReleaseEntry release,
        IReadOnlyList<AppStatus>? fullWith, IProgress<int>? progress, bool probe)
    {
        string name = status.Entry.DisplayName;
        if (!VerificationService.IsSafeReleaseFile(release.File))
            throw new InvalidOperationException(string.Format(Localization.T("UpdRefusingReleaseItsFile"), release.Version, release.File));
        string source = Path.Combine(release.SourceRoot ?? status.ReleasesRootDir, release.File);
        string sourceDir = Path.GetDirectoryName(source)!;
        string payloadName = Path.GetFileName(source);
        if (!File.Exists(source))
            throw new InvalidOperationException(string.Format(Localization.T("UpdReleaseFileNotFound"), source));

        // The checks of the self-update preflight, on the release folder, before anything moves.
        if (VerificationService.HashRequiredButMissing(release))
            throw new InvalidOperationException(VerificationService.MissingHashMessage(name, release.Version));
        if (PayloadHashMismatch(source, release) is { } actual)
            throw new InvalidOperationException(string.Format(Localization.T("UpdRefusingToInstallV2"), name, release.Version, release.Sha256, actual, source));
        if (VerificationService.FindCompanionMismatch(sourceDir, payloadName, name, release, out var unverified) is { } companionProblem)
            throw new InvalidOperationException(companionProblem);

        string livePath = Destination(releasesRoot, status, probe);
        // App Updater replaces itself only through SelfUpdateService, after it has exited.
        if (WouldOverwriteRunningSelf(livePath))
            throw new InvalidOperationException("App Updater replaces its own running exe only through its self-update: " + livePath);
        using (var running = FindRunningInstance(livePath))
            if (running != null) throw new IOException($"{name}: {Localization.T("SkipStillRunning")}");

        string liveDir = Path.GetDirectoryName(livePath)!;
        string liveName = Path.GetFileName(livePath);
        Directory.CreateDirectory(liveDir);
        // Top-level files only: the same set the self-update script checks and copies. The payload
        // takes the live exe's name.
        var incoming = Directory.GetFiles(sourceDir)
            .Select(f => (From: f, Name: SameName(Path.GetFileName(f), payloadName) ? liveName : Path.GetFileName(f)))
            .ToList();

        bool everything = fullWith != null && FolderReason(releasesRoot, liveDir, status, fullWith) == null;
        var outgoing = everything
            ? Directory.GetFileSystemEntries(liveDir).Where(p => !SameName(Path.GetFileName(p), BackupFolder)).ToList()
            : VersionFileNames(status, liveName).Concat(incoming.Select(i => i.Name)).Append(VersionFile)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(n => Path.Combine(liveDir, n)).Where(File.Exists).ToList();

        string? backup = null;
        var moved = new List<(string From, string To)>();
        var copied = new List<string>();
        try
        {
            if (outgoing.Count > 0)
            {
                backup = NewBackupDir(liveDir, status);
                Directory.CreateDirectory(backup);
                foreach (string path in outgoing)
                {
                    string to = Path.Combine(backup, Path.GetFileName(path));
                    if (Directory.Exists(path)) Directory.Move(path, to); else File.Move(path, to);
                    moved.Add((path, to));
                }
            }

            long total = Math.Max(1, incoming.Sum(i => new FileInfo(i.From).Length)), done = 0;
            foreach (var (from, fileName) in incoming)
            {
                string to = Path.Combine(liveDir, fileName);
                copied.Add(to);
                done = CopyWithProgress(from, to, done, total, progress);
            }
            // Re-checked on the installed copy, so a file that changed during the copy is caught.
            if (PayloadHashMismatch(livePath, release) is { } installed)
                throw new InvalidOperationException(string.Format(Localization.T("UpdRefusingToInstallV"), name, release.Version, release.Sha256, installed, source));
            // The installed version is read back from VERSION.txt; a release that ships none gets one.
            if (!incoming.Any(i => SameName(i.Name, VersionFile)))
                File.WriteAllText(Path.Combine(liveDir, VersionFile), release.Version + Environment.NewLine);
        }
        catch
        {
            PutBack(copied, moved, backup);
            throw;
        }

        status.InstalledVersion = release.Version;
        status.LiveExeMissing = false;
        PruneLocalBackups(liveDir, status.Entry.Id);
        LogInstallNote(name, $"installed v{release.Version} into {liveDir}" + (backup != null ? $", previous files in {backup}" : ""));
        // Agreement A6. A progress bar means someone watches the install and can approve the
        // administrator prompt; background installs leave the port to the app's own Host tab.
        RemoteDesktopFirewall.EnsureAfterInstall(status.Entry, release.Version, livePath, allowElevation: progress != null, release.Sha256);
        progress?.Report(100);

        var notes = new List<string>();
        if (string.IsNullOrWhiteSpace(release.Sha256))
            notes.Add(string.Format(Localization.T("UpdVHasNoPublished"), name, release.Version));
        if (unverified.Count > 0)
            notes.Add(VerificationService.CompanionWarningMessage(name, release.Version, unverified));
        return notes.Count == 0 ? null : string.Join("\n\n", notes);
    }

    /// <summary>The actual hash when the file does not match the release's published SHA-256; null
    /// when it matches or none is published.</summary>
    private static string? PayloadHashMismatch(string path, ReleaseEntry release)
    {
        if (string.IsNullOrWhiteSpace(release.Sha256)) return null;
        string actual = VerificationService.ComputeSha256(path);
        return string.Equals(actual, release.Sha256.Trim(), StringComparison.OrdinalIgnoreCase) ? null : actual;
    }

    /// <summary>The live exe path, or with <paramref name="probe"/> and no install folder, an existing
    /// copy from the usual install places, recorded as this PC's install.</summary>
    private static string Destination(string releasesRoot, AppStatus status, bool probe)
    {
        string live = ManifestService.ResolveLiveExePath(releasesRoot, status);
        if (!probe || Directory.Exists(Path.GetDirectoryName(live))) return live;
        string? found = DuplicateFinder.FindCopies(Path.GetFileName(live), DuplicateFinder.QuickRoots(releasesRoot, [status]), releasesRoot).FirstOrDefault();
        if (found == null) return live;
        LocalInstallService.SaveOverride(status.Entry.Id, found);
        status.LocalOverridePath = found;
        return found;
    }

    /// <summary>The installed version's files: the exe and the companions its release lists.</summary>
    private static IEnumerable<string> VersionFileNames(AppStatus status, string liveName)
    {
        yield return liveName;
        var installed = status.Releases.FirstOrDefault(r => string.Equals(r.Version, status.InstalledVersion, StringComparison.OrdinalIgnoreCase));
        foreach (var f in installed?.Files ?? [])
            if (RemoteReleasesService.IsPlainFolderName(f.Name)) yield return f.Name;
    }

    private static string NewBackupDir(string liveDir, AppStatus status)
    {
        // <version>_yyyyMMdd_HHmmss, the naming SelfUpdateService uses; a second within the same
        // second moves on a second rather than mixing two backups.
        string root = LocalBackupRoot(liveDir, status.Entry.Id);
        DateTime stamp = DateTime.Now;
        string dir;
        while (Directory.Exists(dir = Path.Combine(root, $"{SafeSegment(status.InstalledVersion ?? "unknown")}_{stamp:yyyyMMdd_HHmmss}")))
            stamp = stamp.AddSeconds(1);
        return dir;
    }

    private static long CopyWithProgress(string from, string to, long done, long total, IProgress<int>? progress)
    {
        using var input = File.OpenRead(from);
        using var output = new FileStream(to, FileMode.Create, FileAccess.Write, FileShare.None);
        var buffer = new byte[1 << 20];
        int read;
        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
        {
            output.Write(buffer, 0, read);
            done += read;
            progress?.Report((int)Math.Min(99, done * 100 / total));
        }
        // Under Mono a new file has no run bit, and a script or native payload without it cannot start: keep the release file's.
        if (Environment.OSVersion.Platform == PlatformID.Unix && access(from, 1) == 0) chmod(to, 0x1ED);
        return done;
    }

    [System.Runtime.InteropServices.DllImport("libc")] private static extern int access(string path, int mode);
    [System.Runtime.InteropServices.DllImport("libc")] private static extern int chmod(string path, int mode);

    /// <summary>Undoes a failed install: the copied files go, the moved ones come back.</summary>
    private static void PutBack(List<string> copied, List<(string From, string To)> moved, string? backup)
    {
        foreach (string path in copied)
            try { if (File.Exists(path)) File.Delete(path); }
            catch (Exception e) { LogInstallNote(Path.GetFileName(path), "not removed after a failed install: " + e.Message); }
        foreach (var (from, to) in moved)
            try { if (Directory.Exists(to)) Directory.Move(to, from); else File.Move(to, from); }
            catch (Exception e) { LogInstallNote(Path.GetFileName(from), $"not put back from {to}: {e.Message}"); }
        try { if (backup != null && Directory.Exists(backup) && !Directory.EnumerateFileSystemEntries(backup).Any()) Directory.Delete(backup); }
        catch (Exception e) { Console.Error.WriteLine("empty backup folder left: " + e.Message); }
    }

    /// <summary>The process running this exe, or null. The caller disposes it.</summary>
    public static Process? FindRunningInstance(string exePath)
    {
        string full;
        try { full = Path.GetFullPath(exePath); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { return null; }
        Process? match = null;
        foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(full)))
        {
            if (match == null && RunsFrom(p, full)) { match = p; continue; }
            p.Dispose();
        }
        return match;
    }

    private static bool RunsFrom(Process p, string fullPath)
    {
        // Another user's or an elevated process hides its modules; it counts as not this exe.
        try { return string.Equals(p.MainModule?.FileName, fullPath, StringComparison.OrdinalIgnoreCase); }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException or NotSupportedException) { return false; }
    }

    /// <summary>Asks the app to close as its own close button would; true once it has exited.</summary>
    public static bool TryCloseGracefully(Process process, TimeSpan timeout)
    {
        try
        {
            if (process.HasExited) return true;
            process.CloseMainWindow();
            return process.WaitForExit((int)Math.Min(int.MaxValue, timeout.TotalMilliseconds));
        }
        // No process behind the object any more: it is gone.
        catch (InvalidOperationException) { return true; }
    }

    /// <summary>True when <paramref name="livePath"/> is the exe this process runs from.</summary>
    public static bool WouldOverwriteRunningSelf(string livePath) => SelfBootService.IsRunningFrom(livePath);

    /// <summary>Works out what deleting the app removes: its folder when the folder is the app's
    /// alone, else only the exe; its shortcuts, other copies and settings folders.</summary>
    public static DeletePlan PlanDelete(string releasesRoot, AppStatus status, IReadOnlyList<AppStatus>? all)
    {
        string live = ManifestService.ResolveLiveExePath(releasesRoot, status);
        string dir = Path.GetDirectoryName(live) ?? "";
        string? reason = Directory.Exists(dir) ? FolderReason(releasesRoot, dir, status, all ?? []) : null;
        return new DeletePlan
        {
            Entry = status.Entry,
            LivePath = live,
            WholeFolder = reason == null,
            ExeOnlyReason = reason,
            Shortcuts = ShortcutPaths(status.Entry),
            OtherCopies = DuplicateFinder.FindCopies(Path.GetFileName(live), DuplicateFinder.QuickRoots(releasesRoot, [status]), releasesRoot)
                .Where(p => !SamePath(p, live) && !(reason == null && DeleteGuard.IsInside(p, dir))).ToList(),
            SettingsFolders = SettingsFolders(status.Entry, dir),
        };
    }

    /// <summary>
    /// Sends the app to the Recycle Bin as planned and returns what could not be removed among the
    /// other copies and settings. The app itself is all or nothing: while it runs an
    /// <see cref="IOException"/> is thrown, and a cancelled Recycle Bin prompt throws
    /// <see cref="OperationCanceledException"/>. <paramref name="unattended"/> (nobody at the
    /// screen): nothing is thrown, a failure is returned as a leftover.
    /// </summary>
    public static List<string> DeleteApp(DeletePlan plan, bool alsoOthers, bool alsoSettings, bool unattended = false)
    {
        var leftovers = new List<string>();
        string dir = Path.GetDirectoryName(plan.LivePath) ?? "";
        try
        {
            using (var running = FindRunningInstance(plan.LivePath))
                if (running != null) throw new IOException(Localization.T("InUseCouldNotRemove"));
            if (plan.WholeFolder && Directory.Exists(dir)) Recycle(dir, Path.GetDirectoryName(dir) ?? "", unattended);
            else if (File.Exists(plan.LivePath)) Recycle(plan.LivePath, dir, unattended);
        }
        catch (Exception e) when (unattended)
        {
            leftovers.Add($"{plan.LivePath}: {e.Message}");
            return leftovers;
        }
        FinishDelete(plan);

        var extra = new List<string>();
        if (alsoOthers) extra.AddRange(plan.OtherCopies);
        if (alsoSettings) extra.AddRange(plan.SettingsFolders);
        foreach (string path in extra)
        {
            try { Recycle(path, Path.GetDirectoryName(path) ?? "", unattended); }
            catch (Exception e) when (e is not OperationCanceledException) { leftovers.Add($"{path}: {e.Message}"); }
        }
        return leftovers;
    }

    /// <summary>Bookkeeping once the app's exe is gone, also after a delete that stopped part-way:
    /// its shortcuts go and this PC no longer records an install path for it.</summary>
    public static void FinishDelete(DeletePlan plan)
    {
        ShortcutService.RemoveDesktopShortcut(plan.Entry);
        LocalInstallService.RemoveOverride(plan.Entry.Id);
        LogInstallNote(plan.Entry.DisplayName, "deleted " + (plan.WholeFolder ? Path.GetDirectoryName(plan.LivePath) : plan.LivePath));
    }

    /// <summary>Sends a file or folder to the Recycle Bin, never anything that is not strictly
    /// inside <paramref name="root"/> (DeleteGuard).</summary>
    internal static void Recycle(string path, string root, bool unattended = false)
    {
        DeleteGuard.AssertInside(path, root);
        // ThrowException turns the user's Cancel into OperationCanceledException; nobody can
        // press Cancel in an unattended run.
        var onCancel = unattended ? UICancelOption.DoNothing : UICancelOption.ThrowException;
        if (Directory.Exists(path))
            FileSystem.DeleteDirectory(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin, onCancel);
        else
            FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin, onCancel);
    }

    /// <summary>
    /// Null when the folder is the app's alone; "source" for a project folder; "shared" when other
    /// apps' exes live there, or it is a desktop, a drive root or part of the release feed.
    /// </summary>
    private static string? FolderReason(string releasesRoot, string dir, AppStatus status, IEnumerable<AppStatus> all)
    {
        if (SourceMarkers.Any(m => Directory.EnumerateFileSystemEntries(dir, m).Any())) return "source";
        if (!DeleteGuard.IsInside(dir, Path.GetDirectoryName(dir) ?? "") || AppInstallLocator.IsInReleasesTree(dir)
            || FeedBootstrapService.Desktops().Any(d => SamePath(d, dir)))
            return "shared";
        foreach (var other in all)
        {
            if (string.Equals(other.Entry.Id, status.Entry.Id, StringComparison.OrdinalIgnoreCase)) continue;
            string exe = ManifestService.ResolveLiveExePath(releasesRoot, other);
            if (File.Exists(exe) && SamePath(Path.GetDirectoryName(exe) ?? "", dir)) return "shared";
        }
        return null;
    }

    /// <summary>The app's shortcuts where ShortcutService looks for and removes them.</summary>
    private static List<string> ShortcutPaths(AppEntry entry)
    {
        string fileName = ShortcutService.FileNameFor(entry);
        IEnumerable<string> dirs = AppProfile.DesktopDirOverride is { } own ? [own] : ShortcutService.DesktopsToSearch();
        var found = dirs.Select(d => Path.Combine(d, fileName)).Where(File.Exists).ToList();
        if (ShortcutService.FindInDesktopFolder(fileName) is { } filed) found.Add(filed);
        return found.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Existing folders named after the app in the user profile (also under Obbetec\) and
    /// "Apps\&lt;name&gt; Data" on each fixed drive; never the install folder or App Updater's data.</summary>
    private static List<string> SettingsFolders(AppEntry entry, string liveDir)
    {
        var names = new[] { entry.Name, entry.Name.Replace(" ", ""), entry.Id }
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Select(AppInstallLocator.SanitizeForPath)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var bases = new[] { Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.LocalApplicationData }
            .Select(Environment.GetFolderPath).Where(b => !string.IsNullOrEmpty(b))
            .SelectMany(b => new[] { b, Path.Combine(b, "Obbetec") });
        var candidates = bases.SelectMany(b => names.Select(n => Path.Combine(b, n)));
        try
        {
            var drives = DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady).Select(d => Path.Combine(d.RootDirectory.FullName, "Apps")).ToList();
            candidates = candidates.Concat(drives.SelectMany(a => names.Select(n => Path.Combine(a, n + " Data"))));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return candidates
            .Where(Directory.Exists)
            .Where(c => !SamePath(c, liveDir) && !DeleteGuard.IsInside(liveDir, c) && !DeleteGuard.IsInside(c, liveDir)
                        && !(DataDir.Root is { } data && (SamePath(c, data) || DeleteGuard.IsInside(data, c))))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>A valid single folder name made from any text: path and reserved characters become
    /// "_", and a name of dots only becomes "_".</summary>
    public static string SafeSegment(string value)
    {
        var bad = Path.GetInvalidFileNameChars().Concat("\\/:*?\"<>|").ToHashSet();
        string s = new string((value ?? "").Select(c => bad.Contains(c) ? '_' : c).ToArray()).Trim();
        return s.Trim('.').Length == 0 ? "_" : s;
    }

    /// <summary>Notes what an install did or could not do, in App Updater's run log (collected with its logs).</summary>
    public static void LogInstallNote(string appName, string note) => RunLog.Write($"install {appName}: {note}");

    /// <summary>Where an app's backups live: backup\&lt;app id&gt; beside its exe.</summary>
    public static string LocalBackupRoot(string liveDir, string appId) =>
        Path.Combine(liveDir, BackupFolder, SafeSegment(appId));

    /// <summary>The app's backup folders, newest first (by the time in their name).</summary>
    internal static List<string> LocalBackups(string liveDir, string appId)
    {
        string root = LocalBackupRoot(liveDir, appId);
        if (!Directory.Exists(root)) return [];
        return Directory.GetDirectories(root).OrderByDescending(BackupTime).ToList();
    }

    private static DateTime BackupTime(string dir)
    {
        string name = Path.GetFileName(dir);
        return name.Length > 15 && DateTime.TryParseExact(name[^15..], "yyyyMMdd_HHmmss", null, System.Globalization.DateTimeStyles.None, out var t)
            ? t : Directory.GetCreationTime(dir);
    }

    /// <summary>Removes all but the newest few backups of the app.</summary>
    public static void PruneLocalBackups(string liveDir, string appId)
    {
        string root = LocalBackupRoot(liveDir, appId);
        try
        {
            foreach (string old in LocalBackups(liveDir, appId).Skip(BackupsKept))
            {
                DeleteGuard.AssertInside(old, root);
                Directory.Delete(old, recursive: true);
            }
        }
        // A backup that can't be removed now is removed after a later install.
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine($"backup prune in {root}: {e.Message}");
        }
    }

    private static bool SameName(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    internal static bool SamePath(string a, string b)
    {
        try
        {
            return string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'), Path.GetFullPath(b).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { return false; }
    }
}
