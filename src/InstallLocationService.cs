using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace AppUpdater;

// Which drive App Updater lives on - the C: choice, made visible and undoable.
// The data folder moves with it.

public static class InstallLocationService
{
    // Passed along when the choice is made: the copy that makes it finishes
    // the move once the old one has gone - its process is still holding its
    // own data open until then.
    public const string MoveDataFlag = "--move-data-from";

    // Just the drive: the install folder under it is fixed.
    public const string ChoiceFileName = "install-drive.txt";
    private const string InstallFolder = @"Apps\App Updater";   // where PreferredDir puts the copy when moved

    // The choice lives in the data folder.
    private static string ChoiceFile => DataDir.File(ChoiceFileName);

    // The drive the user chose, or null - never chosen yet.
    public static string ChosenDrive
    {
        get
        {
            try
            {
                var f = ChoiceFile;
                if (f == null || !File.Exists(f)) return null;
                var text = File.ReadAllText(f).Trim();
                // Anything starting with a letter and a colon is accepted and normalised. "d:"
                // becomes "D:\".
                return text.Length >= 2 && char.IsLetter(text[0]) && text[1] == ':'
                    ? char.ToUpperInvariant(text[0]) + @":\"
                    : null;
            }
            catch (Exception) { return null; }
        }
    }

    // Did they pick C:\ themselves?
    public static bool SystemDriveChosen
    {
        get { var d = ChosenDrive; return d != null && LocalSelfInstallService.IsOnCDrive(d); }
    }

    // Where App Updater goes, given the chosen drive - the home fallback is
    // only for the no-drive-chosen case.
    public static string PreferredDir() =>
        ChosenDrive is { } d ? Path.Combine(d, InstallFolder) : LocalSelfInstallService.SuggestInstallDir();

    // Why the choice isn't offered - also explains it when somebody tries.
    public static bool CanChoose(out string whyNot)
    {
        whyNot = "";
        if (AppProfile.IsSandbox) { whyNot = "sandbox"; return false; }
        if (ManifestService.FindReleasesRoot() != null)
        {
            whyNot = Localization.IsFrench
                ? "Ce PC publie les mises à jour : App Updater doit rester à côté de _releases."
                : "This PC publishes the updates: App Updater has to stay next to _releases.";
            return false;
        }
        if (SelfUninstallService.IsRunningFromReleaseFeed(out _)) { whyNot = "feed copy"; return false; }
        // Fewer than two ready fixed drives leaves nothing to choose between.
        if (FixedDrives().Count < 2)
        {
            whyNot = Localization.IsFrench ? "Ce PC n'a qu'un seul disque." : "This PC has only one drive.";
            return false;
        }
        return true;
    }

    // Ask once, only while no drive has been chosen.
    public static bool ShouldAskOnStart() => ChosenDrive == null && CanChoose(out _);

    // Ready fixed drives; C: lists last, the others by free space, roomiest first.
    public static List<DriveInfo> FixedDrives()
    {
        try
        {
            return DriveInfo.GetDrives()
                .Where(d => d.DriveType == DriveType.Fixed && d.IsReady)
                .OrderBy(d => LocalSelfInstallService.IsOnCDrive(d.RootDirectory.FullName))
                .ThenByDescending(d => d.AvailableFreeSpace)
                .ToList();
        }
        catch (Exception)
        {
            // A drive going away mid-enumeration - an empty list means the
            // same as "none found".
            return new List<DriveInfo>();
        }
    }

    public static bool Ask(IWin32Window owner)
    {
        if (!CanChoose(out var whyNot))
        {
            if (owner != null)
                MessageBox.Show(owner, whyNot, "App Updater",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }
        string chosen;
        using (var dialog = new InstallLocationForm(FixedDrives(), ChosenDrive == null ? null : CurrentDrive()))
        {
            if (dialog.ShowDialog(owner) != DialogResult.OK) return false;
            chosen = dialog.ChosenDrive;
        }
        // true means the new copy was launched and this one should exit; false means nothing
        // moved.
        return chosen != null && MoveTo(chosen, owner);
    }

    private static string CurrentDrive()
    {
        try
        {
            var p = Environment.ProcessPath;
            return p == null ? null : Path.GetPathRoot(Path.GetFullPath(p));
        }
        catch (Exception) { return null; }
    }

    internal static bool MoveTo(string driveRoot, IWin32Window owner)
    {
        var self = Environment.ProcessPath;
        var oldData = DataDir.Root;
        var installDir = Path.Combine(driveRoot, InstallFolder);
        // Kept so a failed move takes the CHOICE back too.
        string oldChoice = null;
        var choiceFile = ChoiceFile;
        try { if (choiceFile != null && File.Exists(choiceFile)) oldChoice = File.ReadAllText(choiceFile); }
        catch { }
        try
        {
            // The choice is saved before anything moves. "D:\" is stored as "D:".
            if (choiceFile != null) AtomicFile.WriteAllText(choiceFile, driveRoot.TrimEnd('\\'));
            // An unknown process path is treated like already being there: the choice stays and
            // nothing moves.
            if (self == null || string.Equals(Path.GetDirectoryName(Path.GetFullPath(self))?.TrimEnd('\\'),
                                              Path.GetFullPath(installDir).TrimEnd('\\'),
                                              StringComparison.OrdinalIgnoreCase))
            {
                ServiceHealth.Ok(
                    "self.location",
                    "App Updater stays in " + installDir);
                return false;   // already there: nothing to move
            }
            // --moved-from lets the new copy wait for this exe to exit, and the data flag is
            // passed only when a data folder exists.
            var args = new List<string> { "--no-relaunch", "--moved-from", self };
            if (oldData != null) { args.Add(MoveDataFlag); args.Add(oldData); }
            var error = LocalSelfInstallService.InstallLocallyAndRelaunch(
                new AppEntry{ Id = "appupdater", Name = "App Updater" }, out _,
                installDir, true, args);
            // Turning the error into an exception sends it through the rollback below.
            if (error != null) throw new IOException(error);
            return true;   // this copy exits now - its own folder goes with it
        }
        catch (Exception ex)
        {
            try
            {
                if (choiceFile != null)
                {
                    // Deleting the file when there was none before makes ChosenDrive null again,
                    // so the question can be asked on a later start.
                    if (oldChoice == null) File.Delete(choiceFile); else AtomicFile.WriteAllText(choiceFile, oldChoice);
                }
            }
            catch (Exception ex2) { Console.Error.WriteLine("drive choice not restored: " + ex2.Message); }
            var app = "App Updater";
            ServiceHealth.Issue("self.location", $"not moved to {installDir}: {ex.Message}");
            MessageBox.Show(owner, (Localization.IsFrench ? $"{app} n'a pas été déplacé :\n\n" : $"{app} was not moved:\n\n") + ex.Message,
                app, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
    }

    // Run by the moved copy at start: once the old copy has exited, its data
    // folder is moved next to this one.
    public static void FinishMove(string[] args)
    {
        var flag = Array.IndexOf(args, MoveDataFlag);
        // The flag must be followed by a value, and a process path is needed to find the new
        // drive.
        if (flag < 0 || flag + 1 >= args.Length || Environment.ProcessPath is not { } self) return;
        var oldData = args[flag + 1];
        var root = Path.GetPathRoot(Path.GetFullPath(self));
        if (root == null || !Directory.Exists(oldData)) return;
        // The data folder's place is fixed, on the drive the new exe runs from.
        var newData = Path.Combine(root, @"Apps\App Updater Data");
        if (string.Equals(Path.GetFullPath(oldData).TrimEnd('\\'),
                          Path.GetFullPath(newData).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return;
        var movedFrom = Array.IndexOf(args, "--moved-from");
        var exe = movedFrom >= 0 && movedFrom + 1 < args.Length ? args[movedFrom + 1] : null;
        // The wait is up to 30 s; after that the move goes ahead anyway.
        if (exe != null) WaitForExit(exe, 30000);   // the old copy must let go of its files first
        var (detail, allMoved) = MoveData(oldData, newData, null);   // null: the real desktops
        if (allMoved) ServiceHealth.Ok("self.location", detail);
        else ServiceHealth.Issue("self.location", detail);
    }

    // Moves the data folder and re-points the shortcut icons that lived in it;
    // desktops null means the real ones. Returns the health detail and whether
    // everything was moved.
    internal static (string detail, bool allMoved) MoveData(string oldData, string newData, string[] desktops)
    {
        Directory.CreateDirectory(newData);
        // Icons go first, while the old icon folder still exists, because MigrateShortcutIcons
        // does nothing if it is gone.
        var (repointed, _, iconIssues) = IconCacheService.MigrateShortcutIcons(
            desktops, Path.Combine(oldData, "icons"), Path.Combine(newData, "icons"));
        var (moved, _, dataIssues) = DataDir.Migrate(new[] { oldData }, newData);
        var detail = $"data moved to {newData}: {moved} file(s), {repointed} icon(s) re-pointed";
        // Data issues are listed before icon issues, and only the first three appear in the
        // detail.
        var issues = dataIssues.Concat(iconIssues).ToList();
        if (issues.Count > 0)
            return (detail + " - left behind: " + string.Join("; ", issues.Take(3)), false);
        return (detail, true);
    }

    // Waits until the old copy's exe can be opened exclusively, i.e. it has exited.
    private static void WaitForExit(string exe, int ms)
    {
        var sw = Stopwatch.StartNew();
        // The loop ends on timeout or once the exe is gone, and returns silently either way.
        while (sw.ElapsedMilliseconds < ms && File.Exists(exe))
        {
            // A running exe cannot be opened exclusively for read-write, so success means the old
            // process has exited.
            try { using var probe = new FileStream(exe, FileMode.Open, FileAccess.ReadWrite, FileShare.None); return; }
            catch (IOException) { System.Threading.Thread.Sleep(300); }
            catch (UnauthorizedAccessException) { System.Threading.Thread.Sleep(300); }
        }
    }
}
