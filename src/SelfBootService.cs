/*
 * Decides whether this process should start the live executable listed in the release manifest
 * instead of carrying on, and launches it. ResolveKeeperPath loads the manifest and any local
 * overrides, builds an AppStatus for each entry and matches entries on this process's file name.
 * TryHandOffToKeeper starts the match with --no-relaunch unless this process already has that flag
 * or already runs from that file. Because of the flag, the launched copy never hands off again.
 * NoteForeignCopy logs when a --no-relaunch process is not the recorded install.
 */
using System.Diagnostics;

namespace AppUpdater;

public static class SelfBootService
{
    public const string NoRelaunchFlag = "--no-relaunch";

    public static bool IsRunningFrom(string path)
    {
        var mine = Environment.ProcessPath;
        if (string.IsNullOrEmpty(mine))
            return false;
        try
        {
            // Both paths are normalised and compared without case; a path that GetFullPath rejects
            // counts as no match.
            return string.Equals(Path.GetFullPath(path), Path.GetFullPath(mine), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static string? ResolveKeeperPath()
    {
        try
        {
            var releases = ManifestService.FindReleasesRoot();
            if (releases is null)
                return null;
            var me = Environment.ProcessPath;
            if (string.IsNullOrEmpty(me))
                return null;
            var myName = Path.GetFileName(me);
            var overrides = LocalInstallService.LoadOverrides();
            // Only the file name is matched. The first entry whose live exe has this process's
            // name decides the result, and if that file is missing the method returns null without
            // checking later entries.
            foreach (var entry in ManifestService.LoadManifest(releases).Apps)
            {
                var status = new AppStatus
                {
                    Entry = entry,
                    ReleasesRootDir = Path.Combine(releases, entry.ReleasesDir),
                    LocalOverridePath = overrides.TryGetValue(entry.Id, out var p) ? p : null,
                };
                var exe = ManifestService.ResolveLiveExePath(releases, status);
                if (!string.Equals(Path.GetFileName(exe), myName, StringComparison.OrdinalIgnoreCase))
                    continue;
                return File.Exists(exe) ? Path.GetFullPath(exe) : null;
            }
        }
        catch (Exception)
        {
        }
        return null;
    }

    public static bool NoteForeignCopy(string[] args)
    {
        try
        {
            // Returns true only when the flag is present and IsRecordedInstallOrNoneRecorded
            // returns false.
            if (!Array.Exists(args, a => string.Equals(a, NoRelaunchFlag, StringComparison.OrdinalIgnoreCase)))
                return false;
            if (LocalInstallService.IsRecordedInstallOrNoneRecorded())
                return false;
            RunLog.Write("started with --no-relaunch from a copy that is not the recorded App Updater install: install record, start-up task and shortcuts stay untouched");
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static bool TryHandOffToKeeper(string[] args)
    {
        if (Array.Exists(args, a => string.Equals(a, NoRelaunchFlag, StringComparison.OrdinalIgnoreCase)))
            return false;

        // With no keeper found, or when this process is already the keeper, the caller stays in
        // this process.
        if (ResolveKeeperPath() is not { } keeper || IsRunningFrom(keeper))
            return false;

        try
        {
            var psi = new ProcessStartInfo(keeper, NoRelaunchFlag) { UseShellExecute = true };
            // The working directory is set to the keeper's folder, so relative paths resolve
            // there.
            psi.WorkingDirectory = Path.GetDirectoryName(keeper) ?? "";
            // The handle is released right away. True is returned whenever Process.Start does not
            // throw, even if it returns null.
            using var started = Process.Start(psi);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
