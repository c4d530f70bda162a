using System.Diagnostics;
using System.Net;
using System.Text.RegularExpressions;

namespace AppUpdater;

/// <summary>
/// Close the loop after a relocation: the shortcuts and the start-up task of this machine must open
/// the installed copy, not an old one. This checks the final targets after launch and re-points
/// those that may be repaired. Sandbox runs are exempt.
/// </summary>
public static class PostLaunchCheck
{
    /// <summary>Test seam, as with the Programs dir: the sandbox must never read the real
    /// Programs folder or the real task of the machine running the tests.</summary>
    internal static string[]? ExtraLinkDirsForTest;

    /// <summary>Test seams: the argument read and the registration the healing would run.
    /// RepairedTaskForTest proves the repair branch is reachable, not just counted.</summary>
    internal static Func<string?>? TaskArgumentsForTest;
    internal static bool RepairedTaskForTest;
    public static void Run()
    {
        try
        {
            // Sandbox runs never touch real shortcuts or the real task.
            if (AppProfile.IsSandbox)
            {
                return;
            }
            string? running = Environment.ProcessPath;
            if (string.IsNullOrEmpty(running))
            {
                return;
            }
            string? recorded = LocalInstallService.LoadOverrides().TryGetValue("appupdater", out var r) ? r : null;
            // With no recorded install, the running exe itself is taken as the expected target.
            string expected = string.IsNullOrWhiteSpace(recorded) ? running : recorded!;
            // (link, current target) for every shortcut on the searched desktops.
            List<(string Path, string Target)> targets = [];
            // Desktops are deduplicated case-insensitively, so one folder listed twice cannot
            // produce duplicate findings.
            foreach (string desktop in ShortcutService.DesktopsToSearch().Distinct(StringComparer.OrdinalIgnoreCase))
            {
                foreach (string link in ShortcutService.LinksIncludingFolders(desktop))
                {
                    using ShellLink? s = ShellLink.Open(link, out _);
                    if (s != null)
                    {
                        // A link without a target gets an empty string, which Evaluate skips.
                        targets.Add((link, s.Get("TargetPath") ?? ""));
                    }
                }
            }
            // The user's and the common Start menu Programs folders.
            foreach (string? root in ExtraLinkDirsForTest ?? [Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms)])
            {
                if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
                {
                    continue;
                }
                string[] rootLinks;
                // Only links whose name contains "Updater" are read from Programs. A folder that
                // cannot be listed is skipped rather than failing the whole check.
                try { rootLinks = Directory.GetFiles(root, "*Updater*.lnk"); }
                catch { continue; }
                foreach (string link in rootLinks)
                {
                    using ShellLink? s = ShellLink.Open(link, out _);
                    if (s != null)
                    {
                        targets.Add((link, s.Get("TargetPath") ?? ""));
                    }
                }
            }
            string? taskExe = TaskExeFromArguments(TaskArgumentsForTest != null ? TaskArgumentsForTest() : ReadTaskArguments());
            List<Finding> findings = Evaluate(expected, targets, taskExe);
            if (findings.Count == 0)
            {
                ServiceHealth.Ok("install.targets", "App Updater's shortcuts and start-up task point at the installed copy");
                return;
            }
            foreach (Finding f in findings)
            {
                RunLog.Write($"INSTALL-TARGETS {f.Where} points at {f.Found}, the installed App Updater is {f.Expected}");
            }
            // Repair only from the recorded install, or, with no recorded install, what points at a
            // sibling copy next to this one. Everything else is reported only.
            bool mayRepair = MayRepair(recorded, running, AppProfile.IsSandbox, File.Exists);
            // When repair is allowed every finding is repairable. Otherwise, and only with no
            // recorded install, a finding is repairable when it points at an AppUpdater*.exe in
            // the running copy's folder.
            List<Finding> repairable = findings.Where(f =>
                mayRepair || (!AppProfile.IsSandbox && string.IsNullOrWhiteSpace(recorded) && IsSiblingCopy(f.Found, running, File.Exists))).ToList();
            if (repairable.Count == 0)
            {
                ServiceHealth.Issue("install.targets",
                    findings.Count + " App Updater link(s) point at another copy (" + findings[0].Where + "); not repaired because this copy is not the recorded install");
                return;
            }
            int fixedCount = 0;
            // Re-point by shell-link metadata, not text; shortcuts with arguments are left alone.
            foreach (Finding f in repairable)
            {
                // The task is handled once, after the links, because it is not a shell link.
                if (f.Where.StartsWith("start-up task", StringComparison.Ordinal))
                {
                    continue;
                }
                using ShellLink? s = ShellLink.Open(f.Where, out _);
                if (s == null)
                {
                    continue;
                }
                if (!string.IsNullOrWhiteSpace(s.Get("Arguments")))
                {
                    continue;
                }
                // The new target is the normalized full path of the expected exe.
                s.Set("TargetPath", f.Expected);
                s.Save();
                fixedCount++;
                RunLog.Write("INSTALL-TARGETS repaired " + f.Where);
            }
            if (repairable.Any(f => f.Where.StartsWith("start-up task", StringComparison.Ordinal)))
            {
                // Re-registering points it back at the recorded install.
                BootTaskService.EnsureRegistered();
                RepairedTaskForTest = true;
                fixedCount++;
                RunLog.Write("INSTALL-TARGETS start-up task re-pointed");
            }
            // left counts only findings outside the repairable set. A repairable link skipped
            // above lowers fixedCount, not left.
            int left = findings.Count - repairable.Count;
            if (left > 0)
            {
                ServiceHealth.Issue("install.targets", $"{fixedCount} link(s) repaired, {left} still point at another copy and were left alone (this copy is not the recorded install)");
            }
            else
            {
                ServiceHealth.Ok("install.targets", $"{fixedCount} App Updater link(s) pointed at another copy and were repaired");
            }
        }
        catch (Exception ex)
        {
            // A failure only reaches the run log, and no health status is recorded for this run.
            RunLog.Write("INSTALL-TARGETS check failed: " + ex.Message);
        }
    }

    /// <summary>The start-up task's action arguments, or null when it is absent (per-user
    /// install) or unreadable - neither blocks the link check, only the task part of it.</summary>
    private static string? ReadTaskArguments()
    {
        // ArgumentList, not a raw argument string, so the task name with its spaces stays one argument.
        try
        {
            ProcessStartInfo psi = new("schtasks.exe") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (string a in new[] { "/query", "/tn", "App Updater Startup", "/xml" })
            {
                psi.ArgumentList.Add(a);
            }
            using Process? p = Process.Start(psi);
            if (p == null)
            {
                return null;
            }
            // stdout is read before waiting, so a full output pipe cannot block schtasks from
            // exiting.
            Task<string> outTask = p.StandardOutput.ReadToEndAsync();
            // The query is capped at 8 seconds, and a process still running after that is killed.
            if (!p.WaitForExit(8000))
            {
                try { p.Kill(); } catch { }
                return null;
            }
            // A non-zero exit, for example when the task does not exist, means there is no task to
            // check.
            if (p.ExitCode != 0)
            {
                return null;
            }
            // The lazy match takes the first Arguments element, and Singleline lets it span line
            // breaks. HtmlDecode turns XML entities such as &quot; back into characters, so the
            // quoted exe path can be found.
            Match m = Regex.Match(outTask.Result, @"<Arguments>(.*?)</Arguments>", RegexOptions.Singleline);
            return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value) : null;
        }
        catch
        {
            return null;
        }
    }

    private static readonly Regex Quoted = new("\"([^\"]+)\"", RegexOptions.Compiled);

    /// <summary>
    /// The exe a start-up task's saved arguments point at: the content of the first double-quoted
    /// token, or null when there is none.
    /// </summary>
    internal static string? TaskExeFromArguments(string? arguments)
    {
        if (string.IsNullOrWhiteSpace(arguments))
        {
            return null;
        }
        Match m = Quoted.Match(arguments);
        if (!m.Success)
        {
            return null;
        }
        return m.Groups[1].Value;
    }

    /// <summary>
    /// True only outside a sandbox, when the running copy is the recorded install and that file
    /// exists. An unrecorded user copy is deliberately preserved.
    /// </summary>
    internal static bool MayRepair(string? recorded, string running, bool sandbox, Func<string, bool> exists)
    {
        if (sandbox || string.IsNullOrWhiteSpace(recorded) || string.IsNullOrWhiteSpace(running))
        {
            return false;
        }
        try
        {
            // Compare full paths, case-insensitively, so separator or case differences between the
            // recorded path and the running path do not hide the same copy.
            return string.Equals(Norm(recorded!), Norm(running), StringComparison.OrdinalIgnoreCase) && exists(recorded!);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A same-name App Updater sibling in the running copy's directory. This lets prelaunch relocation
    /// update a link/task after restarting from the copy it just prepared. Ordinary old user copies
    /// elsewhere still keep their old targets.
    /// </summary>
    internal static bool IsSiblingCopy(string found, string running, Func<string, bool> exists)
    {
        if (string.IsNullOrWhiteSpace(found) || string.IsNullOrWhiteSpace(running))
        {
            return false;
        }
        try
        {
            string foundPath = Norm(found);
            string runningPath = Norm(running);
            if (string.Equals(foundPath, runningPath, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            string foundName = Path.GetFileName(foundPath);
            if (!foundName.StartsWith("AppUpdater", StringComparison.OrdinalIgnoreCase) ||
                !foundName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            string? foundDir = Path.GetDirectoryName(foundPath);
            string? runningDir = Path.GetDirectoryName(runningPath);
            if (string.IsNullOrEmpty(foundDir) || !string.Equals(foundDir, runningDir, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // This checks the running copy's file, not the found one.
            return exists(runningPath);
        }
        catch
        {
            return false;
        }
    }

    private static string Norm(string p)
    {
        try
        {
            // Surrounding spaces and quotes are stripped, and relative paths resolve against the
            // current directory. Text that cannot be resolved is compared as trimmed, instead of
            // failing.
            return Path.GetFullPath(p.Trim().Trim('"'));
        }
        catch
        {
            return p.Trim().Trim('"');
        }
    }

    internal sealed record Finding(string Where, string Found, string Expected);

    /// <summary>
    /// The findings for a set of (link, target) pairs and the start-up task's exe: every link whose
    /// target has the installed exe's file name but another path, and the task when it points elsewhere.
    /// </summary>
    internal static List<Finding> Evaluate(string expectedExe, IEnumerable<(string Path, string Target)> shortcuts, string? taskExe)
    {
        List<Finding> findings = [];
        string expected = Norm(expectedExe);
        string exeName = Path.GetFileName(expected);
        foreach ((string path, string rawTarget) in shortcuts)
        {
            if (string.IsNullOrWhiteSpace(rawTarget))
            {
                continue;
            }
            string target = rawTarget.Trim().Trim('"');
            if (!string.Equals(Path.GetFileName(target), exeName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            if (!string.Equals(Norm(rawTarget), expected, StringComparison.OrdinalIgnoreCase))
            {
                // The finding keeps the normalized target, which is the form reported and compared
                // later.
                findings.Add(new Finding(path, Norm(rawTarget), expected));
            }
        }
        // The start-up task counts as one more finding when it points elsewhere.
        if (!string.IsNullOrWhiteSpace(taskExe) && !string.Equals(Norm(taskExe!), expected, StringComparison.OrdinalIgnoreCase))
        {
            // Unlike links, the task is not filtered by file name, so any other exe counts.
            findings.Add(new Finding("start-up task App Updater Startup", Norm(taskExe!), expected));
        }
        return findings;
    }
}
