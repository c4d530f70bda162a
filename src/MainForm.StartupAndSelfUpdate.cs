using System.Diagnostics;

namespace AppUpdater;

/// <summary>
/// Startup and self-update flow of <see cref="MainForm"/>: resolving the releases root
/// (local dev, machine-specific, shared NAS, GitHub fallback), the headless boot check,
/// updating App Updater itself, the startup/new-app notices, and the background work
/// started by <see cref="InitializeAsync"/>, whose exceptions land in Health by key.
/// </summary>
public sealed partial class MainForm : Form
{
    /// <summary>Where the releases root came from. LocalDev comes first: an unresolved root
    /// reports it, and code tests it as the default value.</summary>
    internal enum RootKind { LocalDev, PerMachineRelease, GitHubMirror, SharedNasMirror }

    /// <summary>
    /// Headless boot check. It returns 0 when there is nothing to do or the reinstall succeeded,
    /// and 1 when no root was found, the statuses failed to load, or any app failed to reinstall.
    /// </summary>
    public async Task<int> RunBootCheckAsync()
    {
        await InitializeAsync(true);
        await AwayStartup.RunAsync(patient: true);
        if (_releasesRoot == null)
        {
            Console.Error.WriteLine("boot-check: no releases root found, nothing to check.");
            return 1;
        }
        bool forLocalSetup = _rootKind == RootKind.LocalDev;
        List<AppStatus> all;
        try
        {
            all = ManifestService.LoadAppStatuses(_releasesRoot, forLocalSetup);
            VersionPinService.Apply(RemoteReleasesService.NasReleasesRoot, Environment.MachineName, all);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"boot-check: failed to load app statuses - {ex.Message}");
            return 1;
        }
        List<AppStatus> tracked = all.Where(s => Entitlements.IsAllowed(s.Entry.Id)).ToList();
        if (tracked.Count == 0)
        {
            Console.WriteLine("boot-check: no entitled apps for this machine, nothing to check.");
            return 0;
        }
        // With the sandbox override, shortcuts are searched for and created only in a
        // "_test-desktop" folder under the override root, never on the real desktops.
        string commonDesktop = ReleasesRootOverride != null
            ? Path.Combine(ReleasesRootOverride, "_test-desktop")
            : Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
        List<string> desktops = ReleasesRootOverride == null
            ? ShortcutService.DesktopsToSearch().ToList()
            : [commonDesktop];
        List<AppStatus> missingAll = tracked.Where(s => !HasIconOrLiveExe(s, desktops)).ToList();
        // Reinstall only on the full-wipe signal: every entitled app has lost both its desktop
        // icon and its live exe. If even one app is still present, nothing is reinstalled. For
        // example, 3 missing out of 4 tracked leaves the profile alone.
        if (missingAll.Count < tracked.Count)
        {
            Console.WriteLine($"boot-check: {missingAll.Count}/{tracked.Count} entitled app(s) missing - " +
                "not every tracked app, so this isn't the full-wipe signal. Leaving as-is.");
            return 0;
        }
        Console.WriteLine($"boot-check: all {tracked.Count} entitled app(s) are missing their icon and live " +
            "exe - treating this as a wiped/reset profile and reinstalling everything entitled.");
        List<string> failures = [];
        foreach (AppStatus status in tracked)
        {
            ReleaseEntry? latest = status.LatestRelease;
            // Apps with no release are skipped and are not counted as failures.
            if (latest == null) continue;
            try
            {
                string? installWarning = UpdateService.InstallVersion(
                    _releasesRoot, status, latest, progress: null, probeIfNoDestination: false);
                if (installWarning != null) Console.WriteLine($"boot-check: {status.Entry.Name}: {installWarning}");
                ShortcutService.CreateDesktopShortcut(
                    status.Entry,
                    ManifestService.ResolveLiveExePath(_releasesRoot, status),
                    out string? shortcutWarning,
                    ReleasesRootOverride != null ? commonDesktop : null);
                if (shortcutWarning != null) Console.WriteLine($"boot-check: {status.Entry.Name}: shortcut warning - {shortcutWarning}");
            }
            catch (Exception ex)
            {
                // One app's failure is recorded and the loop carries on with the rest.
                failures.Add($"{status.Entry.Name}: {ex.Message}");
            }
        }
        if (failures.Count == 0)
        {
            Console.WriteLine("boot-check: reinstall complete, no failures.");
            return 0;
        }
        // Written next to the exe. With no process path this becomes a bare file name, which
        // resolves against the current directory.
        string logPath = Path.Combine(Path.GetDirectoryName(Environment.ProcessPath) ?? "",
            "AppUpdater-bootcheck.log");
        try
        {
            // Overwritten on every failing run: an ISO 8601 timestamp line, then one line per
            // failed app.
            File.WriteAllText(logPath,
                $"{DateTime.Now:O}\n" + string.Join("\n", failures));
        }
        catch (Exception ex)
        {
            // A log that can't be written doesn't change the exit code.
            Console.Error.WriteLine(ex);
        }
        Console.Error.WriteLine($"boot-check: {failures.Count} app(s) failed to reinstall - see {logPath}");
        return 1;
    }

    private bool HasIconOrLiveExe(AppStatus status, IEnumerable<string> desktops)
    {
        // A present live exe counts as installed without looking at any desktop.
        if (!status.LiveExeMissing) return true;
        var names = new[] { status.Entry.Name, status.Entry.DisplayName, status.Entry.Id }
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Select(n =>
            {
                // Invalid file-name characters become spaces, then the name is trimmed. For
                // example, "Foo: Bar" looks for "Foo  Bar.lnk".
                foreach (char c in Path.GetInvalidFileNameChars()) n = n.Replace(c, ' ');
                return n.Trim() + ".lnk";
            })
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // When every name is blank, the list is empty and the app counts as missing.
        return desktops.Any(d => names.Any(n => ShortcutService.FindUnder(d, n) != null));
    }

    /// <summary>
    /// Resolves what a self-update of App Updater would need, without fetching the
    /// release yet. Honours this machine's version pin when one is set.
    /// When <paramref name="announceNothing"/> is true, a manual press with nothing to do
    /// answers instead of a silent refresh.
    /// </summary>
    private async Task<SelfPlan?> PlanSelfUpdateAsync(bool announceNothing = false)
    {
        if (_releasesRoot == null) return null;
        if (string.IsNullOrEmpty(Environment.ProcessPath)) return null;
        AppStatus? selfStatus = FindSelfStatus();
        if (selfStatus == null) return null;
        // Keep the local install override pinned to the running exe so the updater always
        // tracks itself. Only this machine's own, recorded copy qualifies.
        if (LocalInstallService.IsRecordedInstallOrNoneRecorded())
        {
            LocalInstallService.SaveOverride(selfStatus.Entry.Id, Environment.ProcessPath);
        }
        else
        {
            Console.Error.WriteLine("self-update: this copy is not the recorded App Updater install - the install record was left alone");
        }
        // The status is rewritten to describe the running copy: its path, its own file version,
        // and never missing.
        selfStatus.LocalOverridePath = Environment.ProcessPath;
        selfStatus.InstalledVersion = ManifestService.ReadInstalledVersion(Environment.ProcessPath);
        selfStatus.LiveExeMissing = false;
        ReleaseEntry? target;
        if (ReleasesRootOverride == null)
        {
            // App Updater honours its own version pin exactly as it does for every other app:
            // re-read it and drive the update straight to the pinned release, older or newer.
            string? pinnedVersion =
                await VersionPinService.GetPinnedVersionAsync(RemoteReleasesService.NasReleasesRoot,
                    Environment.MachineName, selfStatus.Entry.Id);
            // Reset on every plan so a pin removed since the last check no longer drives the
            // button label.
            _selfPinRelease = null;
            if (pinnedVersion != null)
            {
                // The pin matches either by exact text, ignoring case, or by parsed version as
                // VersionUtil.Same judges it.
                ReleaseEntry? pinned = selfStatus.Releases.FirstOrDefault(r =>
                    string.Equals(r.Version, pinnedVersion, StringComparison.OrdinalIgnoreCase)
                    || VersionUtil.Same(VersionUtil.TryParse(r.Version), VersionUtil.TryParse(pinnedVersion)));
                // A pin naming a release that isn't in the feed means nothing to do. It never
                // falls back to the latest release.
                if (pinned == null) { RefreshSelfUpdateButton(); return NothingToDo(announceNothing, pinnedVersion); }
                _selfPinRelease = pinned;
                Version? installedPin = VersionUtil.TryParse(selfStatus.InstalledVersion);
                Version? wantedPin = VersionUtil.TryParse(pinned.Version);
                if (VersionUtil.Same(installedPin, wantedPin))
                {
                    RefreshSelfUpdateButton();
                    return NothingToDo(announceNothing, pinned.Version);
                }
                // The pinned release can be older than the installed one, which makes this a
                // downgrade.
                target = pinned;
            }
            else
            {
                if (!selfStatus.UpdateAvailable) return NothingToDo(announceNothing, null);
                target = selfStatus.LatestRelease;
            }
        }
        else
        {
            // Sandbox staging has no pin authority; keep the plain latest behaviour there.
            if (!selfStatus.UpdateAvailable) return NothingToDo(announceNothing, null);
            target = selfStatus.LatestRelease;
        }
        // Refreshed only after _selfPinRelease is set, so the label reflects the pin this plan
        // found.
        RefreshSelfUpdateButton();
        return new SelfPlan(selfStatus, target);
    }

    /// <summary>
    /// Always returns null, so callers can return its result directly as "no plan".
    /// </summary>
    private SelfPlan? NothingToDo(bool announce, string? pinnedVersion)
    {
        if (announce)
        {
            UiGuard.Box(this, pinnedVersion == null ? Localization.T("SelfUpdateNothingToDo") : string.Format(Localization.T("SelfUpdateAtPin"), pinnedVersion),
                Localization.T("AppUpdaterTitle"),
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        return null;
    }

    /// <summary>
    /// Checks quietly at startup and stays quiet when there is nothing to do; the only
    /// user-visible feedback is the self-update button's label. On a manual press with
    /// nothing to do, <paramref name="announceNothing"/> is true and says so instead.
    /// </summary>
    private async Task TryAutoSelfUpdateAsync(bool install = true, bool announceNothing = false)
    {
        SelfPlan? plan = await PlanSelfUpdateAsync(announceNothing);
        // With install false this only plans, which refreshes the button label.
        if (plan == null || !install) return;
        await ApplySelfUpdateAsync(plan);
    }

    /// <summary>
    /// Makes sure the release file is available, then asks
    /// <see cref="SelfUpdateService.PreflightRefusal"/> whether the self-update may start.
    /// Returns why not, or null when it may.
    /// </summary>
    private async Task<string?> CheckSelfUpdateReadyAsync(SelfPlan plan)
    {
        string? fetchError = await EnsureReleaseFileAvailableAsync(plan.Status, plan.Release);
        if (fetchError != null) return string.Format(Localization.T("SelfUpdateFailedPrefix"), plan.Release.Version, fetchError);
        // The staged folder is the directory of the release file under SourceRoot, or under the
        // status's releases root when SourceRoot is null. For example, root "R" with file
        // "AppUpdater/1.2/AppUpdater.exe" gives "R/AppUpdater/1.2".
        string? stagedDir = Path.GetDirectoryName(Path.Combine(plan.Release.SourceRoot ?? plan.Status.ReleasesRootDir, plan.Release.File));
        return SelfUpdateService.PreflightRefusal(plan.Status, plan.Release, stagedDir);
    }

    private async Task ApplySelfUpdateAsync(SelfPlan plan)
    {
        AppStatus selfStatus = plan.Status;
        ReleaseEntry release = plan.Release;
        string? why = await CheckSelfUpdateReadyAsync(plan);
        if (why != null)
        {
            UiGuard.Box(this, why, Localization.T("SelfUpdateFailedTitle"),
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        // Other running copies of this same exe are closed first.
        string currentExe = Environment.ProcessPath!;
        string? releaseDir = Path.GetDirectoryName(Path.Combine(release.SourceRoot ?? selfStatus.ReleasesRootDir, release.File));
        int selfPid = Environment.ProcessId;
        // Only processes named AppUpdater whose main module is this exact exe path, compared
        // ignoring case, are closed. Copies run from other folders are left running.
        foreach (Process p in Process.GetProcessesByName("AppUpdater"))
        {
            using (p)
            {
                if (p.Id == selfPid) continue;
                try
                {
                    if (!string.Equals(p.MainModule?.FileName, currentExe, StringComparison.OrdinalIgnoreCase)) continue;
                    // Each copy gets 3 seconds to close on its own before it is killed.
                    if (!UpdateService.TryCloseGracefully(p, TimeSpan.FromSeconds(3))) p.Kill();
                }
                catch (Exception ex) { Console.Error.WriteLine(ex); }
            }
        }
        string? err = SelfUpdateService.BeginSelfUpdateAndExit(selfStatus, release, releaseDir, currentExe, ReleasesRootOverride);
        if (err != null)
        {
            // The self-update could not start: report it and keep running.
            UiGuard.Box(this, err, Localization.T("AppUpdaterTitle"),
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        // A null error means the handoff started, so this process exits.
        Application.Exit();
    }

    private void RefreshSelfUpdateButton()
    {
        AppStatus? selfStatus = FindSelfStatus();
        // The running exe's own file version wins over the version recorded in the status.
        string? rawInstalled = !string.IsNullOrEmpty(Environment.ProcessPath)
            ? ManifestService.ReadInstalledVersion(Environment.ProcessPath) ?? selfStatus?.InstalledVersion
            : selfStatus?.InstalledVersion;
        string installed = rawInstalled ?? "?";
        // In the sandbox the button is never clickable.
        if (ReleasesRootOverride != null)
        {
            _btnSelfUpdate.Text = string.Format(Localization.T("SelfUpdateStaging"), installed);
            SetSelfUpdateState(false, bold: false);
            return;
        }
        if (selfStatus == null)
        {
            _btnSelfUpdate.Text = string.Format(Localization.T("SelfUpdateUnknown"), installed);
            SetSelfUpdateState(false, bold: false);
            return;
        }
        // A version pin takes precedence over LatestRelease, exactly as
        // PlanSelfUpdateAsync decides what this machine is held at.
        ReleaseEntry? wanted = _selfPinRelease ?? selfStatus.LatestRelease;
        Version? wantedVersion = VersionUtil.TryParse(wanted?.Version);
        Version? installedVersion = VersionUtil.TryParse(rawInstalled);
        // The button is clickable when the installed version can't be parsed, or when it differs
        // from the wanted one. Under a pin any difference counts, downgrades included: pin 1.4
        // with 1.5 installed is clickable. Without a pin only a newer release counts: latest 1.4
        // with 1.5 installed reads as up to date.
        if (wanted != null && wantedVersion != null
            && (installedVersion == null
                || (_selfPinRelease != null
                    ? !VersionUtil.Same(wantedVersion, installedVersion)
                    : wantedVersion > installedVersion && !VersionUtil.Same(wantedVersion, installedVersion))))
        {
            _btnSelfUpdate.Text = string.Format(Localization.T("SelfUpdateAvailable"), wanted.Version);
            SetSelfUpdateState(true, bold: true);
        }
        else
        {
            _btnSelfUpdate.Text = string.Format(Localization.T("SelfUpToDate"), installed);
            SetSelfUpdateState(false, bold: false);
        }
    }

    private void SetSelfUpdateState(bool clickable, bool bold)
    {
        _selfUpdateClickable = clickable;
        _btnSelfUpdate.Font = Theme.Ui(8.5f, bold ? FontStyle.Bold : FontStyle.Regular);
        _btnSelfUpdate.ForeColor = clickable ? Theme.OnAccent : Theme.OnAccentDim;
        _btnSelfUpdate.FlatAppearance.BorderColor = clickable ? Theme.OnAccent : Theme.OnAccentDim;
        _btnSelfUpdate.Cursor = clickable ? Cursors.Hand : Cursors.Default;
    }

    private async Task SelfUpdateNowAsync()
    {
        // Self-update from the button is a no-op in the sandbox.
        if (ReleasesRootOverride != null) return;
        AppStatus? selfStatus = FindSelfStatus();
        ReleaseEntry? latest = selfStatus?.LatestRelease;
        if (selfStatus == null || latest == null) return;
        // When other apps also have updates, "update this one now" means updating the
        // whole set at once - handing off to the self-update stage would exit the app
        // before the remaining updates could run.
        if (UpdatableStatuses().Any())
        {
            await UpdateAllAsync();
            return;
        }
        // Deliberate manual press, not a startup check: "up to date" is worth saying here,
        // silence would look like a broken button.
        await TryAutoSelfUpdateAsync(true, announceNothing: true);
    }

    internal static async Task<(string? Path, RootKind Kind)> ResolveReleasesRootAsync()
    {
        if (ReleasesRootOverride != null)
        {
            // The sandbox override always reports LocalDev, so code that must exclude the sandbox
            // also has to test ReleasesRootOverride.
            return (ReleasesRootOverride, RootKind.LocalDev);
        }
        // Sources are tried in order and each later step runs only while root is still null, so
        // the first hit wins: dev tree, this copy's moved root, the per-machine NAS release, the
        // flat NAS mirror, then GitHub.
        string? root = ManifestService.FindReleasesRoot();
        RootKind kind = RootKind.LocalDev;
        // A dev tree present but emptied of apps is treated as not-found.
        if (root != null && ManifestService.CountApps(root) == 0) root = null;
        if (root == null && RemoteReleasesService.NasResolutionFellBack)
        {
            // The NAS share lookup fell back: give it one more try after a short wait.
            await Task.Delay(TimeSpan.FromSeconds(3));
            // The retry runs on the thread pool so the share lookup doesn't block the caller.
            await Task.Run(() => RemoteReleasesService.TryReResolveNasShareRoot(true));
        }
        // This copy's own moved root, when reachable, takes precedence.
        string? ownFeed = root == null ? RemoteReleasesService.MovedOwnRoot : null;
        // A moved root counts only when it is reachable and actually holds a manifest.json.
        if (ownFeed != null && await RemoteReleasesService.IsReachableAsync(ownFeed)
            && File.Exists(Path.Combine(ownFeed, "manifest.json")))
        {
            root = ownFeed;
            kind = RootKind.PerMachineRelease;
        }
        if (root == null && await RemoteReleasesService.IsReachableAsync(RemoteReleasesService.NasReleasesRoot))
        {
            string? nodeRoot = await RemoteReleasesService.TryGetPerMachineReleaseRootAsync(
                RemoteReleasesService.NasReleasesRoot, Environment.MachineName);
            if (nodeRoot != null)
            {
                root = nodeRoot;
                kind = RootKind.PerMachineRelease;
            }
        }
        if (root == null && await RemoteReleasesService.IsReachableAsync(RemoteReleasesService.NasReleasesRoot)
            && File.Exists(Path.Combine(RemoteReleasesService.NasReleasesRoot, "manifest.json")))
        {
            root = RemoteReleasesService.NasReleasesRoot;
            kind = RootKind.SharedNasMirror;
        }
        if (root == null && ReleaseSources.GitHubConfigured)
        {
            // NAS unreachable end to end: build the cache from GitHub rather than opening
            // empty.
            string? github = await ReleaseSources.BuildGitHubFeedAsync();
            if (github != null)
            {
                root = github;
                kind = RootKind.GitHubMirror;
                ServiceHealth.Issue("source.fallback", "NAS not reachable - the app list came from GitHub");
            }
        }
        // When nothing resolved, the path is null and the kind is still LocalDev, so callers must
        // test the path, not the kind.
        return (root, kind);
    }

    // Feed-only discovery: the machine's own share, then the flat folder. Both are merged
    // when reachable; the result says whether either merge succeeded.
    private static async Task<bool> MergeFromNasAsync(List<AppStatus> statuses)
    {
        string flat = RemoteReleasesService.NasReleasesRoot;
        string? own = await Task.Run(() => NasLayout.OwnReleaseRoot(flat, Environment.MachineName));
        bool ownOk = own != null && await RemoteReleasesService.TryMergeAsync(statuses, own);
        // The flat merge runs even when the own-share merge succeeded.
        bool flatOk = await RemoteReleasesService.TryMergeAsync(statuses, flat);
        return ownOk || flatOk;
    }

    /// <summary>
    /// Keeps the mirror health entry current: reports when this machine's own feed is
    /// behind the given releases root, and clears the issue otherwise.
    /// </summary>
    private static void ReportMirrorHealth(string releasesRoot)
    {
        try
        {
            string? own = NasLayout.OwnReleaseRoot(RemoteReleasesService.NasReleasesRoot, Environment.MachineName);
            // With no own feed the entry is removed rather than marked OK.
            if (own == null) { ServiceHealth.Remove("release.mirror"); return; }
            List<string> behind = NasLayout.MirrorBehind(releasesRoot, own);
            if (behind.Count == 0) ServiceHealth.Ok("release.mirror", own);
            else ServiceHealth.Issue("release.mirror", "own feed is behind: " + string.Join("; ", behind.Take(5)));
        }
        catch (Exception ex)
        {
            // Comparison errors become a health issue and are never thrown to the caller.
            ServiceHealth.Issue("release.mirror", "could not compare: " + ex.Message);
        }
    }

    public async Task InitializeAsync(bool headless = false)
    {
        // These start before root resolution so they run even when no root is found. They don't
        // run in headless mode or the sandbox.
        if (!headless && ReleasesRootOverride == null)
        {
            StartMcpKeeper();
            FireAndLog("boot.task", () => Task.Run(BootTaskService.EnsureRegistered));
            FireAndLog("install.targets", () => Task.Run(PostLaunchCheck.Run));
            FireAndLog("logs.collect", () => AppLogCollector.CollectAsync());
        }
        (string? root, RootKind kind) = await ResolveReleasesRootAsync();
        _releasesRoot = root;
        _rootKind = kind;
        if (_releasesRoot == null)
        {
            string message = Localization.T("NoReleasesRoot");
            // Headless runs only print the message; the UI controls are touched only when a window
            // exists.
            if (headless)
            {
                Console.Error.WriteLine(message);
            }
            else
            {
                _lblRoot.Text = message;
                _lblRoot.ForeColor = Theme.Missing;
                _btnRefresh.Enabled = false;
                _btnUpdateAll.Enabled = false;
                _btnInstallApps.Enabled = false;
                _btnScanDuplicates.Enabled = false;
                _btnNewApps.Enabled = false;
                _btnVerify.Enabled = false;
            }
            return;
        }
        if (!headless)
        {
            _lblRoot.Text = _rootKind == RootKind.GitHubMirror
                ? Localization.T("TrackingViaGitHub")
                : _rootKind != RootKind.LocalDev
                    ? string.Format(Localization.T("TrackingViaNas"), _releasesRoot)
                    : string.Format(Localization.T("Tracking"), _releasesRoot);
            // The override check is what keeps New apps off in the sandbox, since the override
            // root also reports LocalDev.
            _btnNewApps.Enabled = _rootKind == RootKind.LocalDev && ReleasesRootOverride == null;
            _btnVerify.Enabled = true;
        }
        // Headless callers stop here. The boot check does its own reinstall work after this
        // returns.
        if (headless) return;
        // The window appears now; refresh, then the notice and the rest of the background
        // work queue behind it.
        StartupGuard.Begin();
        UiWatchdog.Start();
        // Awaited before the notice, which lists UpdatableStatuses() from the list loaded here.
        await RefreshListAsync();
        ShowStartupNoticeIfNeeded();
        FireAndLog("away.startup", () => AwayStartup.RunAsync(patient: false));
        FireAndLog("nasname.check", StartupSequenceAsync);
        FireAndLog("tailscaledns.offer", FirstRunRepairOfferAsync);
        FireAndLog("dns.failsafe", ReportSilenceFindingsAsync);
        if (ReleasesRootOverride == null) FireAndLog("logs.sweep", () => LogSweepService.SweepAsync());
        FireAndLog("startup.guard", () => StartupGuard.CountAutoAsync());
        FireAndLog("tailscaledns.watchdog", NasNameWatcherAsync);
        if (ReleasesRootOverride == null)
            FireAndLog("entitlements.sync", FlushEntitlementsAsync);
    }

    /// <summary>
    /// Fire-and-forget helper for the background work <c>InitializeAsync</c> starts -
    /// every exception lands in Health by key.
    /// </summary>
    private static void FireAndLog(string key, Func<Task> work)
    {
        // Not awaited, so these jobs run in no set order. Only a failure writes the key, and
        // success never clears it.
        _ = Task.Run(async () =>
        {
            try { await work(); }
            catch (Exception ex) { ServiceHealth.Issue(key, ex.Message); }
        });
    }

    /// <summary>
    /// Loads this machine's apps and applies its entitlements (downloads new
    /// entitlements, removes ungranted ones). No-op in the sandbox.
    /// </summary>
    public async Task<string> SyncEntitlementsAsync()
    {
        // Returns a summary string instead of throwing, including when loading fails.
        if (_releasesRoot == null || ReleasesRootOverride != null) return "entitlement sync skipped";
        string releasesRoot = _releasesRoot;
        bool isPublisher = _rootKind == RootKind.LocalDev;
        List<AppStatus> allStatuses;
        try
        {
            allStatuses = await Task.Run(() =>
            {
                List<AppStatus> s = ManifestService.LoadAppStatuses(releasesRoot, isPublisher);
                VersionPinService.Apply(RemoteReleasesService.NasReleasesRoot, Environment.MachineName, s);
                return s;
            });
        }
        catch (Exception ex)
        {
            return "entitlement sync: could not load apps - " + ex.Message;
        }
        return await EntitlementSyncService.ApplyAsync(releasesRoot, allStatuses, isPublisher);
    }

    /// <summary>
    /// Re-reads the machine's entitlements, runs the same sync as refresh does and
    /// refreshes the list, so a newly-granted app shows up right away.
    /// </summary>
    public async Task<string> ApplyMachineListNowAsync()
    {
        if (_releasesRoot == null || ReleasesRootOverride != null) return "entitlement sync skipped (sandbox)";
        await Entitlements.InitializeAsync(RemoteReleasesService.NasReleasesRoot, Environment.MachineName);
        string summary = await SyncEntitlementsAsync();
        // The form may have closed during the awaits above.
        if (!IsDisposed) await RefreshListAsync();
        return summary;
    }

    private void ShowStartupNoticeIfNeeded()
    {
        if (_hasShownStartupNotice) return;
        // Set before showing anything, so the notice appears at most once per session. The new-app
        // pick is queued whether or not updates exist.
        _hasShownStartupNotice = true;
        var updatable = UpdatableStatuses().ToList();
        if (updatable.Count == 0) { QueueNewAppNotice(); return; }
        string list = string.Join("\n",
            updatable.Select(s => $"  {s.Entry.DisplayName}: {s.InstalledVersion ?? "-"} -> {s.LatestRelease!.Version}"));
        string source = _nasReachable ? Localization.T("SourceNasMirror") : Localization.T("SourceLocalHistory");
        UiGuard.Box(this,
            string.Format(Localization.T("UpdatesAvailableBody"), updatable.Count, source, list),
            Localization.T("UpdatesAvailableTitle"),
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);
        QueueNewAppNotice();
    }

    /// <summary>
    /// Single entry point for the new-app pick, run after the main window is visible,
    /// once per session.
    /// </summary>
    private void QueueNewAppNotice()
    {
        if (_hasShownNewAppNotice) return;
        // The flag is set before queuing, so a second call can't queue a second pick.
        _hasShownNewAppNotice = true;
        BeginInvokeIfAlive(async () => await GuardAsync("ui.newapp", ShowNewAppNoticeAsync));
    }

    private async Task ShowNewAppNoticeAsync()
    {
        if (_releasesRoot == null) return;
        List<AppStatus> all = _allStatuses!.Where(IsChoosable).ToList();
        // When the feed is only a subset, add the missing apps so the onboarding candidates
        // stay complete. Skipped in an administrator-managed site.
        bool adminManaged = EntitlementEditService.ListIsAdminManaged();
        if (!adminManaged && OtherAppsService.FeedIsSubset(_rootKind == RootKind.PerMachineRelease))
            all.AddRange((await OtherAppsService.LoadMissingAsync(_allStatuses!)).Where(IsChoosable));
        if (adminManaged)
        {
            // Only the administrator's allowed ids are offered.
            HashSet<string>? adminList = Entitlements.AllowedAppIds;
            // A null allowed list leaves the offer unfiltered.
            if (adminList != null) all = all.Where(s => adminList.Contains(s.Entry.Id)).ToList();
        }
        foreach (AppStatus status in NewAppNoticeService.Pending(
                     all, HiddenAppsService.LoadHidden(), HiddenAppsService.LoadChosen(), Localization.IsFrench))
        {
            if (IsDisposed) return;
            // Marked shown before the dialog opens, so the app is not offered again however the
            // dialog closes.
            NewAppNoticeService.MarkShown(status.Entry.Id);
            using var dlg = new NewAppForm(status);
            // A Yes ends the remaining notices and opens the full install picker instead.
            if (dlg.ShowDialog(this) == DialogResult.Yes)
            {
                // Offer the whole catalog right away.
                await ShowInstallPickerAsync();
                return;
            }
        }
    }

    private static string AppVersion() => System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "?";

    private void WriteSupportReportIfDue()
    {
        if (ReleasesRootOverride != null) return;
        DateTime nowUtc = DateTime.UtcNow;
        // The timestamp moves before the write, so one report per cooldown window is attempted.
        if (nowUtc - _lastSupportReportUtc < SupportReportCooldown) return;
        _lastSupportReportUtc = nowUtc;
        SupportService.WriteReportAsync(RemoteReleasesService.NasReleasesRoot, _allStatuses, AppVersion());
    }

    private void StartMcpKeeper()
    {
        // Homelab link first, then the MCP work: the host makes sure its own server runs,
        // any other machine checks it from afar. A failure is recorded as the timer's ticks record theirs.
        Task.Run(async () =>
        {
            await HomelabLinkService.RunAsync();
            if (McpHostService.IsHost)
            {
                await McpHostService.EnsureRunningAsync();
            }
            else
            {
                await McpPiMigration.RunAsync();
                await McpHostService.CheckFromAfarAsync();
            }
        }).ContinueWith(t => ServiceHealth.Issue("mcp.timer", t.Exception!.GetBaseException().Message), TaskContinuationOptions.OnlyOnFaulted);
        // Recurring checks every 30 seconds, registered once.
        if (_mcpTimer != null) return;
        _mcpTimer = new System.Windows.Forms.Timer { Interval = 30_000 };
        _mcpTimer.Tick += async (_, _) =>
        {
            // A tick can take longer than 30 seconds, and this flag skips ticks while one is still
            // running, so checks never overlap.
            if (_mcpBusy) return;
            _mcpBusy = true;
            try { await Task.Run(McpTickAsync); }
            catch (Exception ex) { ServiceHealth.Issue("mcp.timer", ex.Message); }
            finally { _mcpBusy = false; }
        };
        _mcpTimer.Start();
    }

    /// <summary>One MCP timer tick; the heavier checks run every tenth tick.</summary>
    private async Task McpTickAsync()
    {
        int tick = ++_mcpTicks;
        // Ticks 10, 20, 30 and so on fall every five minutes. The host's restart request is still
        // consumed on every tick.
        bool fiveMinutes = tick % 10 == 0; // every 10th 30s tick: link validation + migration
        if (fiveMinutes) await HomelabLinkService.RunAsync();
        if (McpHostService.IsHost)
        {
            await McpHostService.ConsumeRestartRequestAsync();
            if (fiveMinutes) await McpHostService.EnsureRunningAsync();
        }
        else if (fiveMinutes)
        {
            await McpPiMigration.RunAsync();
            await McpHostService.CheckFromAfarAsync();
        }
    }

    private void EnsureSupportTimer()
    {
        // Only one support timer exists, and none in the sandbox.
        if (_supportTimer != null || ReleasesRootOverride != null) return;
        _supportTimer = new System.Windows.Forms.Timer { Interval = 30_000 };
        _supportTimer.Tick += async (_, _) => await GuardAsync("support.timer", async () =>
        {
            WriteSupportReportIfDue();
            await PollSupportAsync();
            // Close the banner once the screen session has ended.
            if (_supportBanner != null && !_supportBusy && !SupportRunner.ScreenSessionStillOpen())
                ShowSupportBanner(null);
        });
        _supportTimer.Start();
    }

    private async Task PollSupportAsync()
    {
        // The busy flag stops a slow request from overlapping with the next poll.
        if (_supportBusy || !SupportConsent.IsEnabled() || ReleasesRootOverride != null) return;
        _supportBusy = true;
        try
        {
            await SupportRunner.RunPendingAsync(
                RemoteReleasesService.NasReleasesRoot,
                _releasesRoot,
                _allStatuses,
                (statuses, nonce) => SupportRunner.StartScreenSession(
                    RemoteReleasesService.NasReleasesRoot, statuses, _releasesRoot, nonce),
                ShowSupportBanner,
                ApplyMachineListNowAsync);
        }
        catch (Exception ex)
        {
            ServiceHealth.Issue("support.request", ex.Message);
        }
        finally
        {
            _supportBusy = false;
        }
    }
}
