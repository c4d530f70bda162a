using System.Text;
using Microsoft.VisualBasic.FileIO;

namespace AppUpdater;

/// <summary>
/// The log sweep: app logs that sit in the Obbetec app folders but outside the places
/// <see cref="AppLogCollector"/> already sends (its allow-list) are sent to the same NAS log
/// folder, the same way - the masked last 256 KB. Afterwards, local logs whose NAS copy is
/// byte-for-byte the same can be moved to the Recycle Bin.
/// </summary>
public static class LogSweepService
{
    /// <summary>What one sweep did; <see cref="Message"/> is the text shown to the user.</summary>
    public sealed record SweepResult(int Copied, int Already, int Failed, string Message);

    /// <summary>How deep below a search root logs are looked for: app folders, their data and
    /// log folders, not whole installed trees.</summary>
    private const int MaxDepth = 4;

    /// <summary>A local log is offered for removal only once it is this old.</summary>
    internal static readonly TimeSpan RemoveAfter = TimeSpan.FromDays(7);

    /// <summary>Tests: the folders searched instead of the real app folders.</summary>
    internal static string[]? RootsForTest;

    /// <summary>Where Obbetec apps keep their files: the Obbetec folders in the user's local and
    /// roaming app data, and Apps on every fixed drive (installs, data and log folders).</summary>
    private static IEnumerable<string> SearchRoots()
    {
        if (RootsForTest != null) return RootsForTest;
        var roots = new List<string>
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Obbetec"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obbetec"),
        };
        foreach (var d in DriveInfo.GetDrives())
        {
            // A drive that vanishes mid-check is skipped, as in AppLogCollector.
            try { if (d.DriveType == DriveType.Fixed && d.IsReady) roots.Add(Path.Combine(d.RootDirectory.FullName, "Apps")); }
            catch { }
        }
        return roots;
    }

    /// <summary>One log found: the file, the search root it was found under, and its app id
    /// (the NAS folder it goes to).</summary>
    internal sealed record FoundLog(string File, string Root, string AppId);

    /// <summary>Every *.log under the search roots that the collector's allow-list does not cover.</summary>
    internal static List<FoundLog> FindLogs()
    {
        var covered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (dir, pattern) in AppLogCollector.CoveredSources())
        {
            try { if (Directory.Exists(dir)) foreach (var f in Directory.GetFiles(dir, pattern)) covered.Add(Path.GetFullPath(f)); }
            catch (Exception ex) { Console.Error.WriteLine("sweep covered " + dir + ": " + ex.Message); }
        }
        var flowRoots = AppLogCollector.FlowLogRoots(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData))
            .Select(r => Path.GetFullPath(r).TrimEnd('\\', '/')).ToList();
        // App Updater's own data folder (under Apps or the Obbetec folder) holds the crash reports
        // queued for the collector; they are its to send and delete.
        var own = DataDir.Root;
        var found = new List<FoundLog>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in SearchRoots().Where(Directory.Exists))
        {
            foreach (var file in Walk(root, 0))
            {
                var full = Path.GetFullPath(file);
                if (covered.Contains(full) || (own != null && DeleteGuard.IsInside(full, own)) || !seen.Add(full)) continue;
                found.Add(new FoundLog(full, root, AppIdOf(root, full, flowRoots)));
            }
        }
        return found;
    }

    private static IEnumerable<string> Walk(string dir, int depth)
    {
        string[] files, dirs;
        try { files = Directory.GetFiles(dir, "*.log"); dirs = Directory.GetDirectories(dir); }
        catch (Exception ex) { Console.Error.WriteLine("sweep scan " + dir + ": " + ex.Message); yield break; }
        foreach (var f in files) yield return f;
        if (depth >= MaxDepth) yield break;
        foreach (var d in dirs)
        {
            // Links are not followed: they can lead out of the app folders or round in a loop.
            bool link;
            try { link = (File.GetAttributes(d) & FileAttributes.ReparsePoint) != 0; } catch { link = true; }
            if (link) continue;
            foreach (var f in Walk(d, depth + 1)) yield return f;
        }
    }

    /// <summary>The app folder a log belongs to: the first folder below the search root, or below
    /// a log root that holds one folder per app (Apps\Obbetec Logs), lower-cased like the
    /// collector's app ids.</summary>
    private static string AppIdOf(string root, string file, List<string> flowRoots)
    {
        var dir = Path.GetDirectoryName(file)!;
        var flow = flowRoots.FirstOrDefault(r => DeleteGuard.IsInside(dir, r));
        var baseDir = flow ?? Path.GetFullPath(root).TrimEnd('\\', '/');
        var rel = dir.Length > baseDir.Length ? dir.Substring(baseDir.Length).TrimStart('\\', '/') : "";
        var first = rel.Split('\\', '/')[0];
        return (first.Length > 0 ? first : Path.GetFileName(baseDir)).ToLowerInvariant();
    }

    /// <summary>The NAS copy of a log: the collector's app folder, named by the log's own date so
    /// the next sweep finds it again.</summary>
    private static string NasCopy(string nasRoot, FoundLog log) =>
        Path.Combine(AppLogCollector.AppDir(nasRoot, log.AppId),
            $"{File.GetLastWriteTime(log.File):yyyy-MM-dd}_{Path.GetFileName(log.File)}");

    /// <summary>Sweeps to the NAS feed's log folder. Health key "logs.sweep".</summary>
    public static async Task<SweepResult> SweepAsync()
    {
        var nasRoot = RemoteReleasesService.NasReleasesRoot;
        if (!await RemoteReleasesService.IsReachableAsync(nasRoot))
        {
            ServiceHealth.Report("logs.sweep", HealthState.BlockedByUser, "NAS not reachable");
            return new SweepResult(0, 0, 0, Localization.T("SweepOffline"));
        }
        return await Task.Run(() => Sweep(nasRoot));
    }

    internal static SweepResult Sweep(string nasRoot)
    {
        var logs = FindLogs();
        if (logs.Count == 0)
        {
            ServiceHealth.Ok("logs.sweep", "no logs outside the collected places");
            return new SweepResult(0, 0, 0, Localization.T("SweepNone"));
        }
        int copied = 0, already = 0, failed = 0;
        string? firstError = null;
        foreach (var log in logs)
        {
            try
            {
                // The same privacy rule as the collector: the masked tail, never the whole file.
                var bytes = new UTF8Encoding(false).GetBytes(AppLogCollector.Mask(AppLogCollector.ReadTail(log.File)));
                var target = NasCopy(nasRoot, log);
                if (File.Exists(target) && File.ReadAllBytes(target).SequenceEqual(bytes)) { already++; continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.WriteAllBytes(target, bytes);
                copied++;
            }
            catch (Exception ex)
            {
                failed++;
                firstError ??= ex.Message;
                Console.Error.WriteLine("sweep " + log.File + ": " + ex.Message);
            }
        }
        var summary = $"{copied} copied, {already} already there, {failed} failed";
        if (failed > 0 && copied == 0 && already == 0)
        {
            ServiceHealth.Issue("logs.sweep", summary + ": " + firstError);
            return new SweepResult(copied, already, failed, string.Format(Localization.T("SweepFailed"), failed, firstError));
        }
        ServiceHealth.Report("logs.sweep", failed == 0 ? HealthState.Ok : HealthState.Issue, summary);
        return new SweepResult(copied, already, failed, string.Format(Localization.T("SweepDone"), copied, already, failed));
    }

    /// <summary>The swept logs that may go: sent whole (no larger than the collector's tail),
    /// unchanged for <see cref="RemoveAfter"/>, byte-for-byte equal to their NAS copy now (so a
    /// log that masking changed never qualifies), and not open in a program.</summary>
    internal static List<FoundLog> RemovableLogs(string nasRoot, DateTime nowUtc)
    {
        var list = new List<FoundLog>();
        foreach (var log in FindLogs())
        {
            try
            {
                var fi = new FileInfo(log.File);
                if (fi.Length > AppLogCollector.TailBytes || nowUtc - fi.LastWriteTimeUtc < RemoveAfter) continue;
                var target = NasCopy(nasRoot, log);
                if (!File.Exists(target)) continue;
                // Opening it alone fails while a program holds it open for writing.
                byte[] local;
                using (var fs = new FileStream(log.File, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    local = new byte[fs.Length];
                    var read = 0;
                    while (read < local.Length) { var n = fs.Read(local, read, local.Length - read); if (n == 0) break; read += n; }
                }
                if (File.ReadAllBytes(target).SequenceEqual(local)) list.Add(log);
            }
            catch (Exception ex) { Console.Error.WriteLine("sweep check " + log.File + ": " + ex.Message); }
        }
        return list;
    }

    /// <summary>Offers to move the swept logs that are safely on the NAS to the Recycle Bin, and
    /// returns the text to show.</summary>
    public static async Task<string> RunRemoveAsync(IWin32Window owner)
    {
        var nasRoot = RemoteReleasesService.NasReleasesRoot;
        if (!await RemoteReleasesService.IsReachableAsync(nasRoot)) return Localization.T("SweepRemoveNothing");
        var logs = await Task.Run(() => RemovableLogs(nasRoot, DateTime.UtcNow));
        if (logs.Count == 0) return Localization.T("SweepRemoveNothing");
        var kb = (logs.Sum(l => new FileInfo(l.File).Length) + 1023) / 1024;
        if (!Ask(owner, string.Format(Localization.T("SweepRemoveQuestion"), logs.Count, kb)))
            return Localization.T("SweepRemoveCancelled");
        int removed = 0;
        foreach (var log in logs)
        {
            try
            {
                // Only inside the folder it was found in, never a path that drifted elsewhere.
                DeleteGuard.AssertInside(log.File, log.Root);
                FileSystem.DeleteFile(log.File, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                removed++;
            }
            catch (Exception ex) { Console.Error.WriteLine("sweep remove " + log.File + ": " + ex.Message); }
        }
        ServiceHealth.Ok("logs.sweep", $"{removed} swept log(s) moved to the Recycle Bin");
        return string.Format(Localization.T("SweepRemoved"), removed);
    }

    /// <summary>The question with its own button texts ("Move to the Recycle Bin" / "Cancel").</summary>
    private static bool Ask(IWin32Window owner, string question)
    {
        using var form = new Form
        {
            Text = Localization.T("SweepRemoveTitle"),
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false,
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = Theme.Page, ForeColor = Theme.Text, Font = Theme.Ui(9f),
            Padding = new Padding(16),
        };
        var inner = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 1 };
        inner.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(440, 0), Margin = new Padding(0, 0, 0, 12), Text = question });
        var bar = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill };
        var yes = new Button { Text = Localization.T("SweepRemoveYes"), DialogResult = DialogResult.Yes };
        Theme.Primary(yes, 190);
        var no = new Button { Text = Localization.T("SweepRemoveNo"), DialogResult = DialogResult.No };
        Theme.Secondary(no, 110);
        bar.Controls.Add(no);
        bar.Controls.Add(yes);
        inner.Controls.Add(bar);
        form.Controls.Add(inner);
        form.CancelButton = no;
        Theme.ApplyWindow(form);
        return form.ShowDialog(owner) == DialogResult.Yes;
    }
}
