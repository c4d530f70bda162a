using System.IO;

namespace AppUpdater;

/// <summary>
/// App Updater's working data (settings, caches, logs) lives on a second fixed drive in
/// "Apps\App Updater Data", not on the system drive. AppData is only used as a fallback when no second
/// drive is plugged in. Every durable file goes through File here instead of building a path under
/// LocalApplicationData.
/// </summary>
public static class DataDir
{
    /// <summary>Folder name under "Apps" on every drive. The one place the name is written down.</summary>
    public const string FolderName = @"Apps\App Updater Data";

    private static readonly object _gate = new();
    private static string? _root;
    /// <summary>
    /// Double-checked lock: _root is written before the volatile _resolved flag is set, so a reader
    /// that sees true also sees the final _root. A null result is cached too, so resolution runs at
    /// most once per process.
    /// </summary>
    private static volatile bool _resolved;

    /// <summary>The data folder, created on first use; null when none is resolvable.</summary>
    public static string? Root
    {
        get
        {
            if (_resolved) return _root;
            lock (_gate)
            {
                if (_resolved) return _root;
                string? resolved = Resolve(Environment.ProcessPath);
                if (resolved is not null)
                {
                    // The chosen folder, FallbackRoot included, is created here rather than in
                    // Resolve.
                    try { Directory.CreateDirectory(resolved); }
                    catch (Exception e)
                    {
                        // Not every folder on a disk is ours to write; an unusable folder leaves no data root
                        // rather than failing every later caller.
                        Console.Error.WriteLine($"data folder {resolved} unusable: {e.Message}");
                        resolved = null;
                    }
                }
                _root = resolved;
                _resolved = true;
                return _root;
            }
        }
    }

    /// <summary>Where the data folder would be if no second drive is plugged in.</summary>
    public static string FallbackRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Obbetec", "App Updater Data");

    public static bool IsFallback
    {
        get { string? r = Root; return r is not null && string.Equals(r, FallbackRoot, StringComparison.OrdinalIgnoreCase); }
    }

    /// <summary>The data folder, or the given legacy folder when none is resolvable.</summary>
    public static string BaseOr(string legacyBase) => Root ?? legacyBase;

    /// <summary>A path inside the data folder, or null when none is resolvable.</summary>
    public static string? File(string name)
    {
        string? root = Root;
        return root is null ? null : Path.Combine(root, name);
    }

    /// <summary>
    /// Pure drive choice for the data folder; tested directly.
    /// The exe's own drive wins when it already holds a data folder with the installer's marker. Otherwise an
    /// existing data folder on a non-system fixed drive is resumed, then the exe's drive when it is not C:\,
    /// then the non-system fixed drive with the most free space, and only then AppData.
    /// </summary>
    internal static string? Resolve(string? exePath)
    {
        try
        {
            if (!string.IsNullOrEmpty(exePath))
            {
                string? exeRoot = Path.GetPathRoot(Path.GetFullPath(exePath));
                // A marker-backed data folder on the exe's drive wins, even when that drive is the
                // system drive.
                if (exeRoot is not null && IsFixedReady(exeRoot) && Directory.Exists(Path.Combine(exeRoot, FolderName)) && InstallLocationMarkerExists(Path.Combine(exeRoot, FolderName)))
                    return Path.Combine(exeRoot, FolderName);
            }

            // Case-insensitive ordered comparer: "D:\" and "d:\" are the same root, and the drive choice stays
            // deterministic across reboots.
            var drives = DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady && !LocalSelfInstallService.IsOnCDrive(d.RootDirectory.FullName))
                .OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase).ToList();
            // Among drives that already hold the folder, the first by name wins. With data on both
            // D: and E:, D: is resumed.
            DriveInfo? resume = drives.FirstOrDefault(d => Directory.Exists(Path.Combine(d.RootDirectory.FullName, FolderName)));
            if (resume is not null) return Path.Combine(resume.RootDirectory.FullName, FolderName);

            // A non-system exe drive is used even without an existing data folder.
            if (!string.IsNullOrEmpty(exePath) && !LocalSelfInstallService.IsOnCDrive(exePath))
            {
                string? exeRoot = Path.GetPathRoot(Path.GetFullPath(exePath));
                if (exeRoot is not null && IsFixedReady(exeRoot)) return Path.Combine(exeRoot, FolderName);
            }

            // The fixed, non-system drive with the most free space wins. With no such drive the
            // result is FallbackRoot.
            DriveInfo? fallback = drives.OrderByDescending(d => d.AvailableFreeSpace).FirstOrDefault();
            return fallback is null ? FallbackRoot : Path.Combine(fallback.RootDirectory.FullName, FolderName);
        }
        catch (Exception e)
        {
            // Any failure gives null, which Root then caches for the rest of the process.
            Console.Error.WriteLine("data folder not resolved: " + e.Message);
            return null;
        }
    }

    private static bool InstallLocationMarkerExists(string dataDir) =>
        System.IO.File.Exists(Path.Combine(dataDir, "install-drive.txt"));

    private static bool IsFixedReady(string root)
    {
        try
        {
            var drive = new DriveInfo(root);
            return drive.DriveType == DriveType.Fixed && drive.IsReady;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    private static readonly string[] DeadDirs = { "github-mirror", "github-cache" };

    /// <summary>
    /// The AppData folders earlier versions kept their data in.
    /// </summary>
    public static string[] LegacyRoots
    {
        get
        {
            string ld = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return new[] { Path.Combine(ld, "AppUpdater"), Path.Combine(ld, "Obbetec", "AppUpdater") };
        }
    }

    /// <summary>
    /// Move pre-drive data onto the drive. Files are only removed from AppData once copied AND verified,
    /// so running it twice (or dying halfway) loses nothing.
    /// </summary>
    public static void MigrateFromSystemDrive()
    {
        if (Root is null)
        {
            ServiceHealth.Issue("migration", "no second drive on this computer - settings stay on the system drive");
            return;
        }
        // The detail always carries what was found AND where was looked, so "nothing found" can be told
        // apart from "looked in the wrong place".
        string seen;
        try
        {
            // Counting walks every legacy file once more. A failure here only changes the report
            // text, not the migration.
            seen = string.Join("; ", LegacyRoots.Select(r => Directory.Exists(r)
                ? $"{r} ({Directory.EnumerateFiles(r, "*", SearchOption.AllDirectories).Count()} files)" : $"{r} (not visible)"));
        }
        catch (Exception se) { seen = "could not list: " + se.Message; }
        try
        {
            (int moved, int dead, System.Collections.Generic.List<string> left) = Migrate(LegacyRoots, Root);
            if (left.Count > 0)
                ServiceHealth.Issue("migration", $"moved {moved} file(s), {left.Count} left: {string.Join("; ", left.Take(3))}  |  checked: {seen}");
            else if (moved > 0 || dead > 0)
                ServiceHealth.Ok("migration", $"moved {moved} file(s) to {Root}" + (dead > 0 ? $", removed {dead} old GitHub folder(s)" : ""));
            else
                ServiceHealth.Ok("migration", "settings are in " + Root);
        }
        catch (Exception e) { ServiceHealth.Broken("migration", $"{e.GetType().Name}: {e.Message}  |  checked: {seen}"); }
    }

    /// <summary>
    /// Copy-verify-delete, one file at a time. A copy at destination whose bytes do not match the source
    /// is deleted and counted as left, never trusted. Destination files are never overwritten.
    /// Returns (moved, deadDirectoriesRemoved, filesLeftBehind).
    /// </summary>
    internal static (int moved, int dead, List<string> left) Migrate(IEnumerable<string> oldRoots, string newBase)
    {
        // Dead folders are removed before the file walk, so their contents are never copied to the
        // new drive.
        int moved = 0, dead = 0;
        var left = new List<string>();

        foreach (string oldRoot in oldRoots)
        {
            if (!Directory.Exists(oldRoot)) continue;

            foreach (string sub in DeadDirs)
            {
                string deadDir = Path.Combine(oldRoot, sub);
                if (!Directory.Exists(deadDir)) continue;
                try
                {
                    // Read-only attributes are cleared first, because a recursive Directory.Delete
                    // fails on read-only files.
                    foreach (string f in Directory.EnumerateFiles(deadDir, "*", SearchOption.AllDirectories)) System.IO.File.SetAttributes(f, FileAttributes.Normal);
                    Directory.Delete(deadDir, true);
                    dead++;
                }
                catch (Exception e) { left.Add(sub + ": " + e.Message); }
            }

            // The list is taken up front because files are deleted while the loop runs.
            foreach (string file in Directory.EnumerateFiles(oldRoot, "*", SearchOption.AllDirectories).ToList())
            {
                // The relative layout is kept, and both legacy roots merge into the same base.
                // When the destination already exists it is kept as is, and the source is deleted
                // without copying.
                string destination = Path.Combine(newBase, Path.GetRelativePath(oldRoot, file));
                try
                {
                    if (!System.IO.File.Exists(destination))
                    {
                        // Copy, verify, roll back on mismatch: if verification fails the destination is thrown
                        // away rather than kept as a file we cannot prove is intact.
                        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                        System.IO.File.Copy(file, destination);
                        // Both files are read fully into memory for a byte-for-byte comparison.
                        if (!System.IO.File.ReadAllBytes(destination).AsSpan().SequenceEqual(System.IO.File.ReadAllBytes(file)))
                        {
                            System.IO.File.Delete(destination);
                            left.Add(Path.GetFileName(file) + ": copy did not verify");
                            continue;
                        }
                    }
                    System.IO.File.Delete(file);
                    moved++;
                }
                catch (Exception e) { left.Add(Path.GetFileName(file) + ": " + e.Message); }
            }

            // Runs even when files were left, and removes only folders that end up empty,
            // including oldRoot itself.
            RemoveEmptyDirs(oldRoot);
        }
        return (moved, dead, left);
    }

    /// <summary>Delete empty directories bottom-up.</summary>
    private static void RemoveEmptyDirs(string dir)
    {
        try
        {
            foreach (string d in Directory.EnumerateDirectories(dir)) RemoveEmptyDirs(d);
            // Children are handled first, so a folder emptied by the recursion is deleted in the
            // same pass.
            if (!Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir);
        }
        catch (Exception e) { Console.Error.WriteLine("cleanup " + dir + ": " + e.Message); }
    }
}
