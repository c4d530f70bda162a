using System.Diagnostics;
using System.IO;

namespace AppUpdater;

/// <summary>
/// "Mode machine": App Updater supporting itself. Copies this already-running exe to a
/// local drive (the fixed drive with the most free space that isn't the system drive),
/// records an override so the Portal switches to it, drops a shortcut, and hands over.
/// </summary>
public static class LocalSelfInstallService
{
    /// <summary>Helper files shipped next to the exe that travel with it when present.</summary>
    internal static readonly string[] KnownCompanions = ["bootstrap.ps1", "Launch-AppUpdater.bat"];

    /// <summary>
    /// Best suggestion for installing App Updater itself: the eligible drive (fixed, ready,
    /// not the system drive) with the most free space. <c>null</c> when nothing qualifies.
    /// </summary>
    public static string? SuggestInstallDir()
    {
        // A failure while reading drives gives null, the same as when no drive qualifies.
        try
        {
            // Example: C: is the system drive, D: has 20 GB free and E: has 50 GB, so the result
            // is E:\Apps\App Updater.
            var best = DriveInfo.GetDrives()
                .Where(d => d.DriveType == DriveType.Fixed && d.IsReady)
                .Where(d => !IsOnCDrive(d.RootDirectory.FullName))
                .OrderByDescending(d => d.AvailableFreeSpace)
                .FirstOrDefault();
            return best is null ? null : Path.Combine(best.RootDirectory.FullName, "Apps", "App Updater");
        }
        catch { return null; }
    }

    /// <summary>True when <paramref name="path"/> lives on this machine's system drive (or we can't tell).</summary>
    public static bool IsOnCDrive(string path)
    {
        try
        {
            string? sysRoot = Path.GetPathRoot(Environment.SystemDirectory);
            string? pathRoot = Path.GetPathRoot(Path.GetFullPath(path));
            // Roots are compared without trailing backslashes and case-insensitively, so "C:\" and
            // "c:" match. Any failure answers true, which makes an unknown path get refused as a
            // system-drive target.
            return sysRoot is not null && pathRoot is not null &&
                   string.Equals(sysRoot.TrimEnd('\\'), pathRoot.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
        }
        catch { return true; }
    }

    /// <summary>The known companion files that actually exist in <paramref name="sourceDir"/>.</summary>
    internal static IEnumerable<string> SelfCompanions(string sourceDir) =>
        KnownCompanions.Select(n => Path.Combine(sourceDir, n)).Where(File.Exists);

    /// <summary>
    /// Copies the running exe (<see cref="Environment.ProcessPath"/>) over
    /// <paramref name="targetExe"/>, plus its known companion files into the same folder,
    /// overwriting what's there. Used by the interactive <c>install</c> bootstrap; does
    /// <b>not</b> chdir, create shortcuts, or relaunch — the caller does.
    /// </summary>
    public static string? RefreshExistingInstall(string targetExe)
    {
        try
        {
            string? src = Environment.ProcessPath;
            string? srcDir = Path.GetDirectoryName(src);
            string? dstDir = Path.GetDirectoryName(targetExe);
            if (src is null || srcDir is null || dstDir is null) return "could not determine paths";
            if (string.Equals(Path.GetFullPath(src), Path.GetFullPath(targetExe), StringComparison.OrdinalIgnoreCase))
                return "source and target are the same file";
            // The exe is copied before the companions, so a failing companion copy still leaves
            // the new exe in place.
            File.Copy(src, targetExe, overwrite: true);
            foreach (var file in SelfCompanions(srcDir))
                File.Copy(file, Path.Combine(dstDir, Path.GetFileName(file)), overwrite: true);
            return null;
        }
        catch (Exception ex) { return ex.Message; }
    }

    /// <summary>
    /// Copies into <paramref name="targetDir"/> → records an override for App Updater →
    /// creates a shortcut → launches the local exe <b>with the passed args</b>. Returns
    /// null on success (the caller should then exit so the file isn't locked), else an
    /// error message. <paramref name="installedTo"/> receives the target folder.
    /// </summary>
    /// <param name="allowSystemDrive">
    /// When <c>false</c> (the default) a system-drive target is <b>refused with an error</b>.
    /// </param>
    /// <param name="relaunchArgs">Args for the relaunched local exe (e.g. <c>[/quickinstall]</c>).</param>
    public static string? InstallLocallyAndRelaunch(AppEntry selfEntry, out string installedTo,
        string? targetDir = null, bool allowSystemDrive = false,
        IEnumerable<string>? relaunchArgs = null)
    {
        // The out value is set before any return, so callers get it even on error paths. A null
        // folder becomes empty and is rejected just below.
        installedTo = targetDir ?? "";
        try
        {
            if (string.IsNullOrWhiteSpace(installedTo)) return "no install folder was chosen";
            if (!allowSystemDrive && IsOnCDrive(installedTo))
                return Localization.T("InstallRefusedSystemDrive");

            string? src = Environment.ProcessPath, srcDir = Path.GetDirectoryName(src);
            if (src is null || srcDir is null) return "could not determine this exe's path";
            Directory.CreateDirectory(installedTo);
            string dst = Path.Combine(installedTo, Path.GetFileName(src)!);
            // Both sides are full paths with any trailing backslash removed, so "D:\Apps\" and
            // "D:\Apps" count as the same folder and the running exe is never copied onto itself.
            if (string.Equals(Path.GetFullPath(srcDir).TrimEnd('\\'), Path.GetFullPath(installedTo).TrimEnd('\\'),
                              StringComparison.OrdinalIgnoreCase))
                return "this copy is already installed there";

            // the exe plus whichever companion files exist next to it
            File.Copy(src, dst, overwrite: true);
            foreach (var file in SelfCompanions(srcDir))
                File.Copy(file, Path.Combine(installedTo, Path.GetFileName(file)), overwrite: true);

            // This only runs after every copy succeeded, because a failed copy jumps to the catch.
            LocalInstallService.SaveOverride(selfEntry.Id, dst);
            ShortcutService.CreateDesktopShortcut(selfEntry, dst, out _);

            var psi = new ProcessStartInfo(dst) { UseShellExecute = true };
            foreach (string a in relaunchArgs ?? []) psi.ArgumentList.Add(a);
            using var proc = Process.Start(psi);
            // Success means a process handle was returned. The caller should then exit.
            return proc is null ? "the installed copy could not be started" : null;
        }
        catch (Exception ex) { return ex.Message; }
    }
}
