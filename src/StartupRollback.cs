using System.Diagnostics;

namespace AppUpdater;

/// <summary>
/// The way back from a self-update that does not start: after several starts of this build in a
/// row that never completed, the newest backup of an older build that SelfUpdateService kept
/// beside the exe is put back and started. Never in a --releases-root run.
/// </summary>
public static class StartupRollback
{
    /// <summary>Starts in a row, this one included, that make a rollback due.</summary>
    internal const int StartsBeforeRollback = 3;
    private const string SelfId = "appupdater";

    /// <summary>True when an older build was put back and started: this process should exit.</summary>
    public static bool TryRollbackAndExit()
    {
        if (AppProfile.IsSandbox || StartupGuard.PendingStarts < StartsBeforeRollback) return false;
        string? exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe)) return false;
        try
        {
            if (PickBackup(exe!, BugConsent.CurrentAppVersion) is not { } backup)
            {
                RunLog.Write($"startup rollback: {StartupGuard.PendingStarts} starts did not complete, but no older backup is kept");
                return false;
            }
            Restore(backup, exe!);
            var psi = new ProcessStartInfo(exe!) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exe)! };
            psi.ArgumentList.Add(SelfBootService.NoRelaunchFlag);
            using var started = Process.Start(psi);
            string detail = $"rolled back to {Path.GetFileName(backup)} after {StartupGuard.PendingStarts} starts of {BugConsent.CurrentAppVersion} that never completed";
            RunLog.Write("startup rollback: " + detail);
            ServiceHealth.Issue("startup.guard", detail);
            return started != null;
        }
        catch (Exception e)
        {
            // A rollback that can't happen leaves this build running: better than nothing starting.
            RunLog.Write("startup rollback failed: " + e.Message);
            return false;
        }
    }

    /// <summary>The newest backup folder holding this exe of a build older than
    /// <paramref name="currentVersion"/> (named "&lt;version&gt;_yyyyMMdd_HHmmss"), or null.</summary>
    internal static string? PickBackup(string liveExe, string currentVersion)
    {
        Version? current = VersionUtil.TryParse(currentVersion);
        if (current == null) return null;
        string liveDir = Path.GetDirectoryName(Path.GetFullPath(liveExe))!;
        return UpdateService.LocalBackups(liveDir, SelfId).FirstOrDefault(dir =>
        {
            string name = Path.GetFileName(dir);
            Version? v = name.Length > 16 ? VersionUtil.TryParse(name[..^16]) : null;
            return v != null && VersionUtil.Normalize(v) < VersionUtil.Normalize(current)
                   && File.Exists(Path.Combine(dir, Path.GetFileName(liveExe)));
        });
    }

    /// <summary>Puts the backup's exe (and VERSION.txt) in place of the running one. Windows lets a
    /// running exe be renamed, not overwritten, so it moves aside to .old first and comes back if
    /// the copy fails.</summary>
    internal static void Restore(string backupDir, string liveExe)
    {
        string liveDir = Path.GetDirectoryName(liveExe)!;
        string aside = liveExe + ".old";
        if (File.Exists(aside)) File.Delete(aside);
        File.Move(liveExe, aside);
        try { File.Copy(Path.Combine(backupDir, Path.GetFileName(liveExe)), liveExe); }
        catch
        {
            File.Move(aside, liveExe);
            throw;
        }
        string backupVersion = Path.Combine(backupDir, "VERSION.txt"), liveVersion = Path.Combine(liveDir, "VERSION.txt");
        if (File.Exists(backupVersion)) File.Copy(backupVersion, liveVersion, overwrite: true);
        // A VERSION.txt of the failed build would still name it.
        else if (File.Exists(liveVersion)) File.WriteAllText(liveVersion, Path.GetFileName(backupDir)[..^16] + Environment.NewLine);
    }
}
