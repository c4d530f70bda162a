/*
 * Rebuilds the app list and runs the follow-up chores of a refresh, plus two scans the operator
 * starts. RefreshListCoreAsync loads statuses off the UI thread and may add allowed apps from
 * another feed. It then sizes every row and records release-file health. It keeps every loaded app
 * in _allStatuses and the filtered, displayed ones in _statuses and _rows, then updates buttons,
 * tray and status text. After that it runs NAS sync and machine-status writes under a cooldown,
 * support polling, icon repair, a self-update check and source probes, appending to the status
 * label as each finishes. The duplicate and new-app scans reuse _releasesRoot and _allStatuses and
 * call RefreshListAsync when they change something.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace AppUpdater;

public sealed partial class MainForm : Form
{
    private async Task RefreshListCoreAsync()
    {
        // With no releases root there is nothing to load, so buttons and status text are left as
        // they are.
        if (_releasesRoot is null) return;
        // Copied into a local so the thread-pool work and every later step use the same root, even
        // if the field changes during an await.
        var releasesRoot = _releasesRoot;
        var refreshClock = Stopwatch.StartNew();
        // Kept so a failed load can put the previous text back instead of leaving the checking
        // message shown.
        var statusBefore = _lblStatus.Text;
        _btnRefresh.Enabled = false;
        _btnUpdateAll.Enabled = false;
        _lblStatus.Text = Localization.T("Checking");

        // Manifest paths are trusted only when running against the local dev root.
        bool trustManifestPaths = _rootKind == RootKind.LocalDev;

        List<AppStatus> loadedStatuses;
        try
        {
            loadedStatuses = await Task.Run(() =>
            {
                // Reading the manifest and applying per-machine version pins both touch files, so
                // they run on the thread pool, and the pins are applied before the list is
                // returned.
                var apps = ManifestService.LoadAppStatuses(releasesRoot, trustManifestPaths);
                VersionPinService.Apply(RemoteReleasesService.NasReleasesRoot, Environment.MachineName, apps);
                return apps;
            });

            // Runs only when the feed is a subset and an allowed-ID list exists. Apps that are
            // allowed but not loaded are fetched and appended, with a case-insensitive ID match.
            // If every wanted ID is already present, no extra load happens.
            if (OtherAppsService.FeedIsSubset(_rootKind == RootKind.PerMachineRelease)
                && Entitlements.AllowedAppIds is { } wanted)
            {
                var have = loadedStatuses.Select(s => s.Entry.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
                if (wanted.Any(id => !have.Contains(id)))
                    loadedStatuses.AddRange(await OtherAppsService.LoadMissingAsync(
                        loadedStatuses, wanted.Contains));
            }
        }
        catch (Exception ex)
        {
            // A failure while loading, pinning or fetching extra apps ends the refresh here.
            // Refresh is re-enabled and the old status restored, while Update All stays disabled.
            UiGuard.Box(this, string.Format(Localization.T("FailedReadManifest"), ex.Message),
                Localization.T("AppUpdaterTitle"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            _btnRefresh.Enabled = true;
            _lblStatus.Text = statusBefore;
            return;
        }

        // A GitHub mirror never counts as reachable, and other non-dev roots always do. In dev
        // mode without an override, the NAS merge result decides. Because of short-circuiting,
        // MergeFromNasAsync runs only in that last case.
        _nasReachable = _rootKind != RootKind.GitHubMirror
            && (_rootKind != RootKind.LocalDev || ReleasesRootOverride is not null
                || await MergeFromNasAsync(loadedStatuses));

        // Size every row on the thread pool — every app, not just the rows in view. The work
        // happens once here and is kept on the row below, so scrolling can never trigger
        // more of it.
        var rows = await Task.Run(() => loadedStatuses
            .Select(s => (Status: s,
                LiveSize: GetLiveExeSize(releasesRoot, s),
                NasSize: GetLatestReleaseSize(s)))
            .ToList());

        // Lists latest releases that have no SourceRoot and no NAS size, formatted as display name
        // and version. This is computed only for the dev root without an override; otherwise the
        // list is empty.
        _missingReleaseFiles = _rootKind == RootKind.LocalDev && ReleasesRootOverride is null
            ? rows.Where(r => r.Status.LatestRelease is { SourceRoot: null } && r.NasSize is null)
                .Select(r => $"{r.Status.Entry.DisplayName} {r.Status.LatestRelease!.Version}")
                .ToList()
            : [];                                       // judged against a NAS the app doesn't use
        // The release.files health entry is removed for other roots, raised as an issue naming the
        // missing files, or marked OK when none are missing.
        if (_rootKind != RootKind.LocalDev || ReleasesRootOverride is not null)
            ServiceHealth.Remove("release.files");       // the local copies aren't what ships
        else if (_missingReleaseFiles.Count > 0)
            ServiceHealth.Issue("release.files", string.Format(Localization.T("MissingReleaseFiles"),
                string.Join(", ", _missingReleaseFiles)));
        else
            ServiceHealth.Ok("release.files", Localization.T("ReleaseFilesOk"));

        _skipped = await Task.Run(SkippedVersionsService.Load);
        // Taken before the display filter, so it still includes this updater and hidden apps;
        // later steps such as the status snapshot and icon repair use this full list.
        _allStatuses = rows.Select(r => r.Status).ToList();
        var hiddenIds = HiddenAppsService.LoadHidden();
        // A shown row must be allowed and must not be this updater itself. A row whose live exe is
        // missing is dropped only if the user hid that app, so an allowed app with no exe that is
        // not hidden stays visible.
        rows = rows.Where(r => Entitlements.IsAllowed(r.Status.Entry.Id)
            && !string.Equals(r.Status.Entry.Id, SelfAppId, StringComparison.OrdinalIgnoreCase)
            && (!r.Status.LiveExeMissing || !hiddenIds.Contains(r.Status.Entry.Id))).ToList();
        _statuses = rows.Select(r => r.Status).ToList();
        // Read before _rows is replaced so RebuildList can reselect the same app.
        var previousSelectedId = SelectedStatus?.Entry.Id;
        _rows = rows;
        RebuildList(previousSelectedId);

        // The updater's own pending update counts as one more; two updatable apps plus a self
        // update shows 3 on Update All.
        var updatableCount = UpdatableStatuses().Count() + (SelfHasUpdate ? 1 : 0);
        _btnUpdateAll.Enabled = updatableCount > 0;
        _btnUpdateAll.Text = updatableCount > 0 ? string.Format(Localization.T("UpdateAllCount"), updatableCount) : Localization.T("UpdateAll");
        RefreshSelfUpdateButton();
        UpdateTray(updatableCount, false);

        var chosenIds = HiddenAppsService.LoadChosen();
        // Counts visible apps with no live exe that the user has not already chosen; the number is
        // shown on the choose-apps button.
        int missingCount = _statuses.Count(s => s.LiveExeMissing && !chosenIds.Contains(s.Entry.Id));
        _btnInstallApps.Enabled = _allStatuses.Any(IsChoosable);
        _btnInstallApps.Text = missingCount > 0
            ? string.Format(Localization.T("ChooseMyAppsCount"), missingCount)
            : Localization.T("ChooseMyApps");

        _btnRefresh.Enabled = true;
        // The duplicate scan stays unavailable in the sandbox profile.
        _btnScanDuplicates.Enabled = !AppProfile.IsSandbox;
        _lastRefreshUtc = DateTime.UtcNow;
        var connLabel = _nasReachable ? Localization.T("NasConnected") : Localization.T("NasUnreachable");
        _lblStatus.Text = string.Format(Localization.T("LastChecked"), DateTime.Now.ToShortTimeString())
            + $"  |  {connLabel}"
            + (AppProfile.IsSandbox ? $"  |  {AppProfile.Describe()}" : "")
            + (_missingReleaseFiles.Count > 0
                ? $"  |  {string.Format(Localization.T("MissingReleaseFiles"), string.Join(", ", _missingReleaseFiles))}"
                : "");

    // If the list has items and nothing is selected, the first item is selected and scrolled into
    // view. An empty list disables the detail controls.
    if (_lvApps.Items.Count > 0)
    {
        if (_lvApps.SelectedIndices.Count == 0)
        {
            _lvApps.Items[0].Selected = true;
                _lvApps.Items[0].EnsureVisible();
        }
    }
        else
        {
            SetDetailControlsEnabled(false);
        }

        // Runs only until the startup notice has been shown. It records the time from opening to
        // the list being shown, and passes the notice to BeginInvokeIfAlive rather than calling it
        // inline.
        if (!_hasShownStartupNotice)
        {
            ServiceHealth.Ok("startup", $"list shown {_openClock.ElapsedMilliseconds} ms after start");
            BeginInvokeIfAlive(ShowStartupNoticeIfNeeded);
        }

        // NAS sync runs only in dev mode without an override, at most once per SyncCooldown. The
        // time is taken before the sync starts.
        var syncNow = DateTime.UtcNow;
        if (_rootKind == RootKind.LocalDev && ReleasesRootOverride is null
            && (syncNow - _lastNasSyncUtc) >= SyncCooldown)
        {
            var syncResult = await RemoteReleasesService.SyncReleasesToNasAsync(releasesRoot, RemoteReleasesService.NasReleasesRoot);
            // Only the exact "Synced to NAS." result counts as full success; any other text is
            // appended to the status label. Results starting with "Synced" or "Sync to NAS
            // incomplete" are not marked broken, and mirror health is reported whenever the result
            // starts with "Synced".
            if (syncResult != "Synced to NAS.")
                _lblStatus.Text += $"  |  {string.Format(Localization.T("NasSyncStatus"), SyncOutcomeText(syncResult))}";
            if (syncResult == "Synced to NAS.")
                ServiceHealth.Ok("nas.sync", syncResult);
            else if (!syncResult.StartsWith("Synced") && !syncResult.StartsWith("Sync to NAS incomplete"))
                ServiceHealth.Broken("nas.sync", syncResult);
            if (syncResult.StartsWith("Synced"))
                await Task.Run(() => ReportMirrorHealth(releasesRoot));
            // Set after a failed sync too, so a retry also waits out the cooldown.
            _lastNasSyncUtc = syncNow;
        }

        // Same cooldown as the catalog sync: machine status is bookkeeping, not
        // something that needs to land within the same second as every refresh.
        var statusNow = DateTime.UtcNow;
        if (ReleasesRootOverride is null
            && (statusNow - _lastMachineStatusUtc) >= SyncCooldown)
        {
            // Captures this refresh's list for the background write.
            var snapshotStatuses = _allStatuses;
            // Only claim healthy when the snapshot actually landed — otherwise the Health
            // screen keeps showing the last score.
            if (await Task.Run(() => MachineStatusService.WriteSnapshotAsync(
                    RemoteReleasesService.NasReleasesRoot, releasesRoot, snapshotStatuses)))
                ServiceHealth.Ok("machine.status", null);
            else
                ServiceHealth.Issue("machine.status", "status.json was not written (NAS unreachable or write failed)");
            // Stamped whether or not the write succeeded, so the next attempt waits a full
            // cooldown.
            _lastMachineStatusUtc = statusNow;
        }

        // Opt-in diagnostics. The report is written on every refresh outside the sandbox: with
        // consent off, that removes an old one from the NAS.
        WriteSupportReportIfDue();
        // Support polling and its timer start only with consent given and no releases-root
        // override.
        if (ReleasesRootOverride is null && SupportConsent.IsEnabled())
        {
            EnsureSupportTimer();
            await PollSupportAsync();
        }

        // Icon repair runs on the thread pool. The updater's own icon is added by name when
        // RepairSelfIcon returns non-null, and the count is always reported, including zero.
        var repairedIcons = await Task.Run(() => ShortcutService.RepairMissingIcons(
            releasesRoot, _allStatuses, false));
        if (await Task.Run(() => ShortcutService.RepairSelfIcon(out _, false)) is not null)
            repairedIcons.Add("Obbetec Updater");
        ServiceHealth.Ok("icons.repair", $"{repairedIcons.Count} restored");
        if (repairedIcons.Count > 0)
            _lblStatus.Text += $"  |  {string.Format(Localization.T("RestoredIconsStatus"), repairedIcons.Count, string.Join(", ", repairedIcons))}";

        // Checks for a self update without installing it.
        await TryAutoSelfUpdateAsync(install: false, announceNothing: false);

        // The GitHub probe can only finish after the whole list is shown, so wait for it instead
        // of writing over the last-checked timestamp afterwards.
        if (ReleasesRootOverride is null)
        {
            // Both probes start before either is awaited, so they run side by side. Reading
            // .Result afterwards cannot block because WhenAll has completed both.
            var nasTask = ReleaseSources.ProbeNasAsync();
            var ghTask = ReleaseSources.ProbeGitHubAsync();
            await Task.WhenAll(nasTask, ghTask);
            var nasCheck = nasTask.Result;
            var ghCheck = ghTask.Result;
            _lblStatus.Text += $"  |  {SourceLabel(nasCheck)}   {SourceLabel(ghCheck)}";
            ServiceHealth.Report("source.nas", nasCheck.State, nasCheck.Detail);
            ServiceHealth.Report("source.github", ghCheck.State, ghCheck.Detail);
        }
        // Counts only the displayed apps, not _allStatuses.
        ServiceHealth.Ok("refresh", $"{_statuses.Count} apps in {refreshClock.ElapsedMilliseconds} ms");
    }

    private static string SourceLabel(SourceCheck c)
    {
        // Any state other than Ok, Issue or Broken reads as not configured, in French or English.
        string state = c.State switch
        {
            HealthState.Ok => Localization.IsFrench ? "en ligne" : "up",
            HealthState.Issue => Localization.IsFrench ? "problème" : "issue",
            HealthState.Broken => Localization.IsFrench ? "hors ligne" : "down",
            _ => Localization.IsFrench ? "non configuré" : "not configured",
        };
        // Latency is appended only for an OK probe that measured a time, giving for example
        // "<source> ● up 42 ms".
        return $"{c.Source} ● {state}" + (c.State == HealthState.Ok && c.Milliseconds is { } ms ? $" {ms} ms" : "");
    }

    /// <summary>Scans for duplicate or overlapping installs (Obbetec apps and,
    /// after a full scan, anything else that looks like a matching install) and opens
    /// a dialog where the operator can pick which to remove.</summary>
    private async Task ScanForDuplicatesAsync()
    {
        // The finally clears the busy state even when the scan throws, but skips it if the form
        // was disposed during the await.
        try { await ScanForDuplicatesCoreAsync(); }
        finally { if (!IsDisposed) SetBusy(false); }
    }

    private async Task ScanForDuplicatesCoreAsync()
    {
        // In the sandbox the scan quietly does nothing.
        if (AppProfile.IsSandbox) return;
        if (_allStatuses.Count == 0 || _releasesRoot is null)
        {
            UiGuard.Box(this, Localization.T("MainThereAreNoApps"), Text,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        _btnScanDuplicates.Enabled = false;
        // Yes runs the full disk scan, No the quick scan, and Cancel re-enables the button and
        // stops.
        var fullAnswer = UiGuard.Box(this, Localization.T("ScanDuplicatesPrompt"), Localization.T("ScanDuplicatesTitle"), MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
        if (fullAnswer == DialogResult.Cancel)
        {
            _btnScanDuplicates.Enabled = true;
            return;
        }
        bool fullScan = fullAnswer == DialogResult.Yes;
        // Captured before the awaits so the scan works on the list as it was when started.
        var releasesRoot = _releasesRoot;
        var statuses = _allStatuses;

        SetBusy(true);
        _lblStatus.Text = fullScan
            ? Localization.T("FullDiskScanStarting")
            : Localization.T("ScanningDuplicateInstalls");
        List<DuplicateEntry> groups;
        if (fullScan)
            groups = await Task.Run(() => DuplicateFinder.FindDuplicatesFull(releasesRoot, statuses));
        else
            groups = await Task.Run(() => DuplicateFinder.FindDuplicates(releasesRoot, statuses));
        SetBusy(false);
        _lblStatus.Text = string.Format(Localization.T("LastChecked"), DateTime.Now.ToShortTimeString());

        if (groups.Count == 0)
        {
            UiGuard.Box(this,
                fullScan
                    ? Localization.T("NoDuplicatesFullScan")
                    : Localization.T("NoDuplicatesQuickScan"),
                Localization.T("AppUpdaterTitle"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        using var dlg = new DuplicateCleanupForm(groups);
        dlg.ShowDialog(this);
        // The list is reloaded only if the dialog removed something.
        if (dlg.AnyDeleted)
            await RefreshListAsync();
    }

    private async Task ScanForNewAppsAsync()
    {
        // Same wrapper as the duplicate scan: busy is always cleared unless the form is gone.
        try { await ScanForNewAppsCoreAsync(); }
        finally { if (!IsDisposed) SetBusy(false); }
    }

    private async Task ScanForNewAppsCoreAsync()
    {
        // GitHubMirror has no _releasesRoot, and non-merged dev mode runs against a screenshot
        // manifest with no NAS — temp install folders would look "untracked" there.
        if (_releasesRoot is null || _rootKind != RootKind.LocalDev || ReleasesRootOverride is not null)
            return;
        var releasesRoot = _releasesRoot;
        _btnNewApps.Enabled = false;
        _lblStatus.Text = Localization.T("ScanningUntracked");
        SetBusy(true);

        var extraRoots = new List<string>();
        // Extra scan roots are added only when the NAS releases root answers.
        if (await RemoteReleasesService.IsReachableAsync(RemoteReleasesService.NasReleasesRoot))
            extraRoots.AddRange(NewAppScanner.ExtraScanRoots);

        _lblStatus.Text = Localization.T("CheckingPublished");
        // Published IDs go to the scanner, which decides how they affect the candidates.
        var publishedIds = await RemoteReleasesService.GetPublishedAppIdsAsync();

        _lblStatus.Text = Localization.T("ScanningUntracked");
        List<NewAppCandidate> candidates;
        ManifestFile manifest;
        try
        {
            // This manifest object is kept; the loop below adds entries to it and it is saved once
            // at the end.
            manifest = await Task.Run(() => ManifestService.LoadManifest(releasesRoot));
            candidates = await Task.Run(() =>
                NewAppScanner.ScanForUntrackedApps(releasesRoot, manifest, extraRoots, publishedIds));
        }
        catch (Exception ex)
        {
            SetBusy(false);
            _btnNewApps.Enabled = true;
            UiGuard.Box(this, string.Format(Localization.T("ScanFailed"), ex.Message),
                Localization.T("AppUpdaterTitle"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        SetBusy(false);
        _lblStatus.Text = string.Format(Localization.T("LastChecked"), DateTime.Now.ToShortTimeString());

        if (candidates.Count == 0)
        {
            _btnNewApps.Enabled = true;
            UiGuard.Box(this, Localization.T("NoUntrackedFound"),
                Localization.T("AppUpdaterTitle"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        List<NewAppCandidate> selected;
        using (var dlg = new RegisterAppsForm(candidates))
        {
            if (dlg.ShowDialog(this) != DialogResult.OK)
            {
                _btnNewApps.Enabled = true;
                return;
            }
            selected = dlg.SelectedCandidates;
        }
        if (selected.Count == 0) { _btnNewApps.Enabled = true; return; }

        SetBusy(true);
        var results = new List<string>();
        foreach (var c in selected)
        {
            try
            {
                // An existing releases.json under the chosen ID means the app is already
                // registered, so it is reported as skipped rather than overwritten.
                var id = NewAppScanner.SlugifyId(c.FolderName, manifest);
                var appReleases = Path.Combine(releasesRoot, id);
                if (File.Exists(Path.Combine(appReleases, "releases.json")))
                {
                    results.Add(string.Format(Localization.T("RegisterSkippedExists"), c.FolderName, id));
                    continue;
                }

                // Falls back to 1.0.0 when no installed version can be read. SafeSegment turns the
                // version into the folder name, and the exe is copied there with overwrite.
                var version = UpdateService.SafeSegment(
                    ManifestService.ReadInstalledVersion(c.ExePath) ?? "1.0.0");
                var versionDir = Path.Combine(appReleases, version);
                Directory.CreateDirectory(versionDir);
                var exeName = Path.GetFileName(c.ExePath);
                var releaseExePath = Path.Combine(versionDir, exeName);
                File.Copy(c.ExePath, releaseExePath, overwrite: true);

                // The single release records its file relative to the app's releases folder, such
                // as 1.0.0\App.exe. It also records the exe's SHA-256 and hashes of companion
                // files in the same folder.
                var releases = new ReleasesFile
                {
                    Releases = new List<ReleaseEntry>
                    {
                        new()
                        {
                            Version = version,
                            File = Path.Combine(version, exeName),
                            Date = DateTime.Now.ToString("yyyy-MM-dd"),
                            Notes = Localization.T("FirstReleaseNote"),
                            Sha256 = VerificationService.ComputeSha256(releaseExePath),
                            Files = VerificationService.HashCompanions(versionDir, exeName)
                        }
                    }
                };
                ManifestService.SaveReleases(appReleases, releases);

                // Projects inside the dev tree are stored relative to the releases root;
                // anything outside keeps its project dir as-is and gets a live exe path
                // under the device's local install root.
                var parentDir = Path.GetFullPath(Path.Combine(releasesRoot, "..")).TrimEnd('\\') + Path.DirectorySeparatorChar;
                var isDevMachine = (Path.GetFullPath(c.ProjectDir).TrimEnd('\\') + Path.DirectorySeparatorChar)
                    .StartsWith(parentDir, StringComparison.OrdinalIgnoreCase);
                // Dev-tree projects store project and exe paths relative to the releases root.
                // Others keep the absolute project dir and get a live exe in a sanitized folder
                // beside the releases root.
                manifest.Apps.Add(new AppEntry
                {
                    Id = id,
                    Name = c.FolderName,
                    ProjectDir = isDevMachine ? Path.GetRelativePath(releasesRoot, c.ProjectDir) : c.ProjectDir,
                    LiveExePath = isDevMachine ? Path.GetRelativePath(releasesRoot, c.ExePath) : Path.Combine("..", AppInstallLocator.SanitizeForPath(c.FolderName), exeName),
                    ReleasesDir = id
                });

                results.Add(string.Format(Localization.T("RegisteredAs"), c.FolderName, id));
            }
            catch (Exception ex)
            {
                // A failure for one candidate is recorded and the loop moves on to the next.
                results.Add(string.Format(Localization.T("RegisterFailed"), c.FolderName, ex.Message));
            }
        }
        // Saved once, even if every candidate was skipped or failed.
        ManifestService.SaveManifest(releasesRoot, manifest);

        _lblStatus.Text = Localization.T("SyncingToNas");
        // The sync result text is shown as the last line of the results dialog.
        var sync = await RemoteReleasesService.SyncReleasesToNasAsync(releasesRoot, RemoteReleasesService.NasReleasesRoot);
        results.Add(sync);
        SetBusy(false);
        _btnNewApps.Enabled = true;

        UiGuard.Box(this, string.Join("\n", results), Localization.T("RegisterResults"),
            MessageBoxButtons.OK, MessageBoxIcon.Information);
        // Reloads the list after the results dialog closes, so newly registered apps appear.
        await RefreshListAsync();
    }
}
