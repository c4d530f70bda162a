using System.Diagnostics;

namespace AppUpdater;

/// <summary>
/// The start-up steps that keep App Updater running from its install on this PC: a copy started
/// straight from the release feed brings the recorded install up to itself and hands over to it,
/// and a copy that moved cleans up the folder it left.
/// </summary>
public static class FeedBootstrapService
{
    private static readonly AppEntry SelfEntry = new() { Id = "appupdater", Name = "App Updater" };

    /// <summary>
    /// True when this process handed over to the recorded install and should exit: it runs from the
    /// release feed, and this PC has an install of App Updater elsewhere. The install first gets
    /// this (published) copy's files unless it already holds a newer version, and its icon is
    /// healed. False leaves this copy running (no install recorded, or the hand-over failed).
    /// </summary>
    public static bool EnsureRunningLocally(string[] args)
    {
        try
        {
            // A copy started on purpose (keeper, self-update relaunch, moved copy) stays.
            if (args.Contains(SelfBootService.NoRelaunchFlag, StringComparer.OrdinalIgnoreCase)) return false;
            if (!SelfUninstallService.IsRunningFromReleaseFeed(out string feedDir)) return false;
            if (!LocalInstallService.LoadOverrides().TryGetValue(SelfEntry.Id, out string? target)
                || !File.Exists(target) || SelfBootService.IsRunningFrom(target)) return false;

            Version? mine = VersionUtil.TryParse(BugConsent.CurrentAppVersion);
            Version? theirs = VersionUtil.TryParse(ManifestService.ReadInstalledVersion(target));
            if (mine != null && (theirs == null || VersionUtil.Normalize(theirs) < VersionUtil.Normalize(mine)))
            {
                if (LocalSelfInstallService.RefreshExistingInstall(target) is { } error)
                {
                    // A stale install is not started; this feed copy runs instead.
                    RunLog.Write($"feed bootstrap: {target} not refreshed from {feedDir}: {error}");
                    return false;
                }
                // VERSION.txt beside the install must name what it now runs.
                string versionFile = Path.Combine(Path.GetDirectoryName(target)!, "VERSION.txt");
                if (File.Exists(versionFile)) File.WriteAllText(versionFile, BugConsent.CurrentAppVersion + Environment.NewLine);
                RunLog.Write($"feed bootstrap: {target} refreshed to {mine} from {feedDir}");
            }
            ShortcutService.CreateDesktopShortcut(SelfEntry, target, out string? iconError);
            if (iconError != null) RunLog.Write("feed bootstrap: icon not healed: " + iconError);

            var psi = new ProcessStartInfo(target) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(target)! };
            psi.ArgumentList.Add(SelfBootService.NoRelaunchFlag);
            using var started = Process.Start(psi);
            return started != null;
        }
        catch (Exception e)
        {
            // Start-up goes on in this copy rather than ending with nothing running.
            RunLog.Write("feed bootstrap: " + e.Message);
            return false;
        }
    }

    /// <summary>The user's and the common desktop that exist on this system (Mono has no common one).</summary>
    public static IEnumerable<string> Desktops() =>
        new[] { Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.CommonDesktopDirectory }
            .Select(Environment.GetFolderPath)
            .Where(d => !string.IsNullOrEmpty(d))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// After a move (--moved-from): waits up to <paramref name="waitMs"/> for the old copy to exit,
    /// then sends its exe and companion files to the Recycle Bin, and with
    /// <paramref name="removeFolderIfEmpty"/> its folder once nothing else is left in it. Never this
    /// copy and never a file of the release feed.
    /// </summary>
    public static void CleanUpOldCopy(string oldExe, int waitMs, bool removeFolderIfEmpty)
    {
        try
        {
            if (!File.Exists(oldExe) || SelfBootService.IsRunningFrom(oldExe) || AppInstallLocator.IsInReleasesTree(oldExe)) return;
            using (var old = UpdateService.FindRunningInstance(oldExe))
                if (old != null && !old.WaitForExit(waitMs))
                {
                    RunLog.Write($"old copy {oldExe} still running after {waitMs} ms: left in place");
                    return;
                }
            string dir = Path.GetDirectoryName(Path.GetFullPath(oldExe))!;
            foreach (string file in LocalSelfInstallService.SelfCompanions(dir).Append(oldExe))
                UpdateService.Recycle(file, dir, unattended: true);
            if (removeFolderIfEmpty && !Directory.EnumerateFileSystemEntries(dir).Any())
                UpdateService.Recycle(dir, Path.GetDirectoryName(dir) ?? "", unattended: true);
            RunLog.Write("old copy removed: " + oldExe);
        }
        catch (Exception e)
        {
            RunLog.Write($"old copy {oldExe} not removed: {e.Message}");
        }
    }
}
