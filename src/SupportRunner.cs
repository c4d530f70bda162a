namespace AppUpdater;

using System.Diagnostics;

/// <summary>
/// Executes pending support jobs on the target PC: verify, update, update-all and full-reinstall, plus
/// collect-logs, diagnose, screen-session and sync-entitlements. Each result is written back and reported
/// to the service health.
/// </summary>
public static class SupportRunner
{
    /// <summary>Run every pending job and write its result. <paramref name="screenSession"/> starts the screen
    /// session for a request and hands back the pairing-file path, or an empty string.</summary>
    public static async Task RunPendingAsync(string nasRoot, string? releasesRoot,
        IReadOnlyList<AppStatus> statuses,
        Func<IReadOnlyList<AppStatus>, string, string> screenSession,
        Action<string?> banner,
        Func<Task<string>> syncEntitlements)
    {
        foreach (var req in SupportService.TakePendingRequests(nasRoot))
        {
            // The result is stamped with this machine's name, not the request's TargetHost, so the
            // written result names the PC that actually ran it.
            var host = Environment.MachineName;
            // FinishedUtc here is only provisional; it is set again after the finally block, once
            // the work and the banner change are over.
            var res = new SupportResult { Id = req.Id, Host = host, FinishedUtc = DateTime.UtcNow };
            try
            {
                // Banner-first: visibility comes before the work, not after it.
                banner(Localization.IsFrench ? "Le support Obbetec exécute : " + Describe(req) : "Obbetec support is running: " + Describe(req));
                (res.Ok, res.Detail, res.PairingFile) = await ExecuteAsync(
                    nasRoot, releasesRoot, statuses, req, screenSession, syncEntitlements);
            }
            catch (Exception ex)
            {
                // A throw from the banner or the action becomes a failed result instead of ending
                // the loop, so this request is still written back and later ones still run.
                res.Ok = false;
                res.Detail = ex.Message;
            }
            finally
            {
                // A screen session that was offered keeps its banner; everything else clears it.
                if (req.Action == "screen-session" && res.Ok) banner(ScreenBannerText);
                else banner(null);
            }
            res.FinishedUtc = DateTime.UtcNow;
            await SupportService.WriteResultAsync(nasRoot, res);
            ServiceHealth.Report("support.request", res.Ok ? HealthState.Healthy : HealthState.Error,
                $"{req.Action}: {res.Detail}");
        }
    }

    /// <summary>Shown where the tray is seen: somebody else's screen may be readable.</summary>
    public static string ScreenBannerText => Localization.IsFrench
        ? "Une session d'écran du support est peut-être ouverte - fermez Bureau à distance pour la terminer"
        : "A support screen session may be open - close Remote Desktop to end it";

    /// <summary>How long the banner stays on at most once a session was offered. Bounded so a crash can
    /// never pin it up for good.</summary>
    public static readonly TimeSpan ScreenBannerLimit = TimeSpan.FromHours(4);

    /// <summary>Path of the remote-desktop executable this tray offered, kept so the banner can be cleared once
    /// that window is closed. Null when no session is, or may be, open.</summary>
    public static string? ScreenHostExe { get; private set; }

    /// <summary>When the current offer was made. Starts the safety timeout on the banner.</summary>
    public static DateTime ScreenSessionStartedUtc { get; private set; }

    /// <summary>The banner stays while somebody is still readable: the app is still open and
    /// <see cref="ScreenBannerLimit"/> is not up.</summary>
    internal static bool ScreenBannerStillNeeded(bool hostRunning, DateTime startedUtc, DateTime nowUtc)
        => hostRunning && nowUtc - startedUtc < ScreenBannerLimit;

    /// <summary>Says whether the remote-desktop window is still open, forgetting the session once it is
    /// closed or the limit is up.</summary>
    public static bool ScreenSessionStillOpen()
    {
        var exe = ScreenHostExe;
        if (exe == null) return false;
        bool running;
        using (var p = UpdateService.FindRunningInstance(exe)) running = p != null;
        // Either the host exited or ScreenBannerLimit ran out; clearing ScreenHostExe makes later
        // calls return false at once without searching for the process.
        if (ScreenBannerStillNeeded(running, ScreenSessionStartedUtc, DateTime.UtcNow)) return true;
        ScreenHostExe = null;
        return false;
    }

    /// <summary>Why the last screen session could not start.</summary>
    public static string LastScreenSessionProblem { get; private set; } = "";

    /// <summary>
    /// Upper bound for the polling loop in StartScreenSession, which checks every 250 ms, so about
    /// 80 checks at most.
    /// </summary>
    static readonly TimeSpan PairingWait = TimeSpan.FromSeconds(20);

    /// <summary>
    /// For example, "update" with Arg "notes" gives "update notes"; a null or empty Arg gives just
    /// the action.
    /// </summary>
    static string Describe(SupportRequest r) => string.IsNullOrEmpty(r.Arg) ? r.Action : $"{r.Action} {r.Arg}";

    static async Task<(bool ok, string detail, string? payload)> ExecuteAsync(
        string nasRoot, string? releasesRoot, IReadOnlyList<AppStatus> statuses, SupportRequest req,
        Func<IReadOnlyList<AppStatus>, string, string> screenSession,
        Func<Task<string>> syncEntitlements)
    {
        // Actions in this first switch return before the releases-root check, so they also run on
        // a PC without one.
        switch (req.Action)
        {
            case "collect-logs":
                return (true, SupportService.CollectLogs(nasRoot), null);
            case "diagnose":
                // Read-only, always reported as done
                return (true, await DiagnoseService.RunAsync(nasRoot, 30), null);
            case "screen-session":
                // Runs on the thread pool: starting the session may wait for the remote-desktop app to answer,
                // and the caller must not freeze in that wait.
                var pairing = await Task.Run(() => screenSession(statuses, req.Nonce));
                // An empty path means the start failed; the reason is read from
                // LastScreenSessionProblem, which StartScreenSession sets on every failing path.
                return pairing.Length > 0 ? (true, "screen session offered - waiting for the person here to click Allow", pairing)
                                          : (false, "could not start the screen session: " + LastScreenSessionProblem, null);
            case "sync-entitlements":
                // Works with no releases root too.
                var counts = await syncEntitlements();
                // Success is judged from the text only: a failed install ("<name>: not installed - ...")
                // or "failed" marks the job failed; a skip ("<id> not installed: hidden ...") does not.
                return (!counts.Contains(": not installed") && !counts.Contains("failed"), counts, null);
        }
        // Every action below needs the releases root; an unknown action also ends here with this
        // message when the root is missing.
        if (releasesRoot == null) return (false, "no releases root on this PC", null);
        switch (req.Action)
        {
            case "verify":
                var outcomes = VerificationService.VerifyAll(releasesRoot, statuses);
                // Icon repair runs even when verification finds mismatches; only the mismatch
                // count decides Ok, not the repair count.
                var repaired = ShortcutService.RepairMissingIcons(releasesRoot, statuses, force: true);
                var bad = outcomes.Count(o => o.Result == VerificationService.Result.Mismatch);
                return (bad == 0, $"{outcomes.Count} checked, {bad} mismatch, {repaired.Count} icon(s) repaired", null);
            case "update-all":
                var skipped = SkippedVersionsService.Load();
                // Versions the user chose to skip are left out. For example, 3 apps with updates
                // and 1 skipped gives "updated 2/2".
                var pending = statuses.Where(s => s.UpdateAvailable && s.LatestRelease != null
                                                  && !SkippedVersionsService.IsSkipped(skipped, s.Entry.Id, s.LatestRelease.Version)).ToList();
                int okCount = 0, badCount = 0;
                var failures = new List<string>();
                foreach (var s in pending)
                {
                    // The installs run one at a time off the calling thread; a failure is recorded
                    // and the loop goes on to the next app.
                    try { await Task.Run(() => UpdateService.InstallVersion(releasesRoot, s, s.LatestRelease, null, false)); okCount++; }
                    catch (Exception ex) { badCount++; failures.Add(s.Entry.Name + ": " + ex.Message); }
                }
                // For example, 2 of 3 succeeding gives "updated 2/3 - Name: message" and Ok false;
                // an empty list gives "updated 0/0" and Ok true.
                return (badCount == 0, $"updated {okCount}/{pending.Count}" + (failures.Count > 0 ? " - " + string.Join("; ", failures) : ""), null);
            case "update":
            case "full-reinstall":
                // The app id is matched against Arg without regard to case.
                var target = statuses.FirstOrDefault(s => string.Equals(s.Entry.Id, req.Arg, StringComparison.OrdinalIgnoreCase));
                var rel = target?.LatestRelease;
                // This covers both an unknown app and an app with no latest release.
                if (rel == null) return (false, "app not found or no release: " + req.Arg, null);
                await Task.Run(() =>
                {
                    if (req.Action == "full-reinstall")
                        UpdateService.FullReinstall(releasesRoot, target!, rel, statuses, null, false);
                    else
                        UpdateService.InstallVersion(releasesRoot, target!, rel, null, false);
                });
                // Install exceptions propagate to RunPendingAsync, which records them as a failed
                // result, so reaching this line means success.
                return (true, $"{req.Action} {target!.Entry.Name} done", null);
            default:
                return (false, "unhandled action", null);
        }
    }

    /// <summary>Start the on-demand Remote Desktop app in its host mode and hand back the pairing-file path
    /// for the remote viewer. Empty when the app is not installed (optional) or the host did not come up
    /// within <see cref="PairingWait"/>.</summary>
    public static string StartScreenSession(string nasRoot, IReadOnlyList<AppStatus> statuses,
                                            string? releasesRoot, string nonce)
    {
        // This is set first so every early empty return below reports it; only a failed process
        // start and the timeout replace it.
        LastScreenSessionProblem = "Remote Desktop is not installed on this PC";
        if (releasesRoot == null) return "";
        // Either app id counts; the first match in statuses wins.
        var app = statuses.FirstOrDefault(s => s.Entry.Id == "remote-desktop-app" || s.Entry.Id == "remote-desktop-app-rose");
        if (app == null) return "";   // optional on demand download
        string exe;
        // A path that cannot be resolved is treated like an app that is not installed.
        try { exe = ManifestService.ResolveLiveExePath(releasesRoot, app); }
        catch { return ""; }
        if (!File.Exists(exe)) return "";

        var pairing = SupportService.ScreenPairingPath(nasRoot, Environment.MachineName, nonce);
        // The host writes its pairing file into this folder, so the folder must exist before the
        // host starts.
        Directory.CreateDirectory(Path.GetDirectoryName(pairing)!);
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = exe,
                UseShellExecute = true,
                ArgumentList = { "--host-support", pairing, "--viewer", "Obbetec support" }
            })?.Dispose();
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("start screen session: " + ex.Message);
            LastScreenSessionProblem = "Remote Desktop could not be started (" + ex.Message + ")";
            return "";
        }
        // Wait for the host to publish its pairing file.
        var deadline = DateTime.UtcNow + PairingWait;
        while (!File.Exists(pairing) && DateTime.UtcNow < deadline) Thread.Sleep(250);
        // Checked again after the loop, because the file can appear during the last sleep.
        if (File.Exists(pairing))
        {
            LastScreenSessionProblem = "";
            // Recorded only on success, so ScreenSessionStillOpen and the banner track only a host
            // that published its pairing file.
            ScreenHostExe = exe;
            ScreenSessionStartedUtc = DateTime.UtcNow;
            return pairing;
        }
        LastScreenSessionProblem = $"Remote Desktop did not answer within {PairingWait.TotalSeconds:0} s " +
            "(update it to 0.3.10 or newer, or close an old copy that is still open)";
        return "";
    }
}
