using System.Diagnostics;

namespace AppUpdater;

/// <summary>
/// The "Uninstall" a user thinks they asked for: remove App Updater's own install folder,
/// its shortcuts, and its state.
///
/// Refuses to run from a feed folder, because there the uninstaller would delete the
/// releases that folder serves.
/// </summary>
public static class SelfUninstallService
{
    /// <summary>
    /// The folder App Updater is running from.
    /// </summary>
    public static string InstallDir() =>
        Path.GetDirectoryName(Environment.ProcessPath ?? "") ?? "";

    /// <summary>
    /// Why this is refused, or null if it is OK to proceed. Kept in one place so the
    /// dialog can say the same thing the caller is about to act on.
    /// </summary>
    public static string? PreflightRefusal()
    {
        // The sandbox is refused before any path is examined.
        if (AppProfile.IsSandbox)
            return Localization.T("UninstallRefusedSandbox");

        var dir = InstallDir();
        // Empty when the process path is unknown. A missing folder gives the same refusal rather
        // than a guessed location.
        if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
            return Localization.T("UninstallRefusedUnknownDir");

        // A feed folder identifies itself by what it is serving.
        foreach (var marker in new[] { "manifest.json", "releases.json" })
            if (File.Exists(Path.Combine(dir, marker)))
                return string.Format(Localization.T("UninstallRefusedFeedFolder"), dir);

        // Unlike the marker check above, this catches an install folder nested below the feed's
        // own folder.
        if (IsInsideReleaseFeed(dir))
            return string.Format(Localization.T("UninstallRefusedInsideFeed"), dir);

        // Drive root, a link, the user's own folders: each would remove far more than
        // our own files.
        if (string.Equals(dir.TrimEnd('\\'), Path.GetPathRoot(dir)?.TrimEnd('\\'),
                          StringComparison.OrdinalIgnoreCase))
            return string.Format(Localization.T("UninstallRefusedDriveRoot"), dir);

        // This runs after the drive-root check, so a whole drive is never walked.
        var link = FindReparsePoint(dir);
        if (link is not null)
            return string.Format(Localization.T("UninstallRefusedLink"), link);

        if (IsUserFolder(dir))
            return string.Format(Localization.T("UninstallRefusedUserFolder"), dir);

        // Null means every check passed and the caller may proceed.
        return null;
    }

    /// <summary>
    /// Walk for a junction, symlink, or other reparse point. A recursive delete follows
    /// one straight out of the tree. A folder that cannot be read is returned as well,
    /// since it cannot be shown to be safe.
    /// </summary>
    internal static string? FindReparsePoint(string dir)
    {
        var stack = new Stack<string>();
        stack.Push(dir);
        while (stack.Count > 0)
        {
            var path = stack.Pop();
            try
            {
                foreach (var entry in new DirectoryInfo(path).EnumerateFileSystemInfos())
                {
                    if ((entry.Attributes & FileAttributes.ReparsePoint) != 0)
                        return entry.FullName;

                    // A linked directory has already been returned above, so the walk never
                    // descends through a link into another tree.
                    if (entry is DirectoryInfo)
                        stack.Push(entry.FullName);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The unreadable folder itself is returned, and the caller reports it as a link
                // refusal.
                return path;
            }
        }
        return null;
    }

    /// <summary>
    /// True when the folder is one where a person keeps files, a system root, the folder
    /// holding the profiles, or one of the profiles in it.
    /// </summary>
    internal static bool IsUserFolder(string dir)
    {
        // Trailing separators are trimmed so that C:\Users\ and C:\Users compare equal.
        string Norm(string p) => Path.GetFullPath(p).TrimEnd('\\');

        var full = Norm(dir);

        var refused = new[]
        {
            Environment.SpecialFolder.UserProfile,
            Environment.SpecialFolder.Desktop,
            Environment.SpecialFolder.DesktopDirectory,
            Environment.SpecialFolder.MyDocuments,
            Environment.SpecialFolder.MyPictures,
            Environment.SpecialFolder.MyMusic,
            Environment.SpecialFolder.MyVideos,
            // The shared Desktop. One folder deleted out from under it breaks every
            // profile on the machine, not just the one that asked.
            Environment.SpecialFolder.CommonDesktopDirectory,
        }.Select(Environment.GetFolderPath).Where(p => p.Length > 0).Select(Norm).ToList();

        // Environment.SpecialFolder has no Downloads value, so the path is built from the profile
        // folder.
        refused.Add(Path.Combine(Norm(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)), "Downloads"));

        // The system roots themselves are never a folder of ours to delete.
        foreach (var root in new[]
        {
            Environment.SpecialFolder.ProgramFiles,
            Environment.SpecialFolder.ProgramFilesX86,
            Environment.SpecialFolder.CommonApplicationData,
            Environment.SpecialFolder.Windows,
        })
        {
            var p = Environment.GetFolderPath(root);
            if (p.Length > 0) refused.Add(Norm(p));
        }

        // For a profile at C:\Users\me this is C:\Users. Both that folder and any direct child of
        // it are refused.
        var parentOfProfile = Path.GetDirectoryName(Norm(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)));
        if (!string.IsNullOrEmpty(parentOfProfile))
        {
            if (string.Equals(full, Norm(parentOfProfile), StringComparison.OrdinalIgnoreCase))
                return true;

            // Any profile beside ours, such as C:\Users\Public.
            if (string.Equals(Path.GetDirectoryName(full), Norm(parentOfProfile), StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return refused.Any(f => string.Equals(full, f, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// True when this process is running out of a feed folder.
    /// </summary>
    public static bool IsRunningFromReleaseFeed(out string dir)
    {
        // The out value is set before any early return, so callers get the folder even when the
        // answer is false.
        dir = InstallDir();
        if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
            return false;

        // Ours may always be removed in the sandbox.
        if (AppProfile.IsSandbox)
            return false;

        // The feed's own markers beside the exe, as PreflightRefusal checks them, or a feed above.
        foreach (var marker in new[] { "manifest.json", "releases.json" })
            if (File.Exists(Path.Combine(dir, marker)))
                return true;
        return IsInsideReleaseFeed(dir);
    }

    /// <summary>
    /// True when this folder sits inside a feed folder: a manifest.json two levels up.
    /// </summary>
    internal static bool IsInsideReleaseFeed(string dir)
    {
        try
        {
            // This looks two levels up. For example, C:\feed\stable\app checks
            // C:\feed\manifest.json.
            var parent = Directory.GetParent(dir)?.Parent?.FullName;
            return parent is not null && File.Exists(Path.Combine(parent, "manifest.json"));
        }
        catch
        {
            return false;      // unreadable is not proof; the tree walk still gets a say
        }
    }

    /// <summary>
    /// Hand teardown to a detached PowerShell process.
    ///
    /// Deleting our own install folder is not possible from inside it while it still
    /// holds the executable, so the delete is done by a process that waits for this
    /// process (by pid) to exit, then removes the shortcut, the state folders and the
    /// install folder.
    ///
    /// Returns an error string, or null once that process has been started.
    /// </summary>
    public static string? BeginUninstallAndExit()
    {
        try
        {
            var dir = InstallDir();
            var shortcut = ShortcutFileName();

            // Clean only our own tracked icons.
            ShortcutService.UnrouteAllIcons(null);

            // The script outlives this process, so it is written to a file and run with -File.
            var scriptDir = Path.Combine(Path.GetTempPath(), "AppUpdater-uninstall");
            // This does nothing if the folder already exists from an earlier run.
            Directory.CreateDirectory(scriptDir);
            // A fresh name per run keeps two uninstall attempts from overwriting each other's
            // script.
            var script = Path.Combine(scriptDir, $"{Guid.NewGuid():N}.ps1");
            File.WriteAllText(script, BuildScript());

            // Legacy roots come first, then the current root when one is set. All of them are
            // removed by the script.
            var stateDirs = DataDir.LegacyRoots
                .Concat(DataDir.Root is { } root ? new[] { root } : Array.Empty<string>())
                .ToArray();

            // ArgumentList quotes each entry separately, so paths with spaces arrive as single
            // arguments.
            var psi = new ProcessStartInfo(SelfUpdateService.PowerShellPath)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            // -NoProfile keeps the user's profile scripts out of the teardown. Bypass lets the
            // freshly written, unsigned script run.
            psi.ArgumentList.Add("-NoProfile");
            psi.ArgumentList.Add("-ExecutionPolicy");
            psi.ArgumentList.Add("Bypass");
            psi.ArgumentList.Add("-File");
            psi.ArgumentList.Add(script);
            // Positional order must match the script's param block: process id, install folder,
            // shortcut path, then every remaining argument binds to $StateDirs.
            psi.ArgumentList.Add(Environment.ProcessId.ToString());
            psi.ArgumentList.Add(dir);
            psi.ArgumentList.Add(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
                shortcut));
            // These bind through ValueFromRemainingArguments. With no state folders the array is
            // empty and the script's loop does nothing.
            foreach (var extra in stateDirs)
                psi.ArgumentList.Add(extra);

            // Disposing only releases this process's handle on the child. The script keeps running
            // after this process exits.
            using (var _ = Process.Start(psi)) { /* detached: we do not wait on it */ }

            // Sweep the desktop shortcuts under the names shipped before and after the rename.
            foreach (var name in new[] { "Obbetec Updater", "App Updater" })
                ShortcutService.RemoveDesktopShortcut(new AppEntry { Id = "appupdater", Name = name });

            return null;
        }
        catch (Exception ex)
        {
            return "Could not start the uninstaller: " + ex.Message
                + "\n\nNothing was removed.";
        }
    }

    /// <summary>
    /// The desktop shortcut's file name, with anything the filesystem refuses replaced
    /// by a space.
    /// </summary>
    private static string ShortcutFileName()
    {
        var name = "App Updater";
        foreach (var c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, ' ');
        return name.Trim() + ".lnk";
    }

    /// <summary>
    /// The teardown script run by <see cref="BeginUninstallAndExit"/>.
    /// </summary>
    private static string BuildScript() => """
        param(
          [int]$ProcId,
          [string]$InstallDir,
          [string]$ShortcutPath,
          [Parameter(ValueFromRemainingArguments = $true)][string[]]$StateDirs
        )

        # The app is still shutting down when this starts. Without the wait, the very first
        # Remove-Item hits a locked exe and the uninstall silently does nothing.
        try { Wait-Process -Id $ProcId -Timeout 30 -ErrorAction SilentlyContinue } catch {}

        if ($ShortcutPath -and (Test-Path -LiteralPath $ShortcutPath)) {
          try { Remove-Item -LiteralPath $ShortcutPath -Force -ErrorAction SilentlyContinue } catch {}
        }

        foreach ($d in $StateDirs) {
          if ($d -and (Test-Path -LiteralPath $d)) {
            try { Remove-Item -LiteralPath $d -Recurse -Force -ErrorAction SilentlyContinue } catch {}
          }
        }

        # The install folder last: it holds the exe this script waited on, so anything that still
        # has a handle on it has had the longest possible time to let go.
        if ($InstallDir -and (Test-Path -LiteralPath $InstallDir)) {
          try { Remove-Item -LiteralPath $InstallDir -Recurse -Force -ErrorAction SilentlyContinue } catch {}
        }

        # Self-delete. Start-Process rather than Remove-Item on $PSCommandPath: a running script
        # cannot reliably delete its own file while PowerShell still has it open.
        try {
          Start-Process -WindowStyle Hidden -FilePath 'cmd.exe' `
            -ArgumentList '/c','timeout','/t','3','>nul','&','del','/q',"`"$PSCommandPath`""
        } catch {}
        """;
}
