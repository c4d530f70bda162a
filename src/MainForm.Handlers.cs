using System.Diagnostics;
using Obbetec;
using Obbetec.Pad;

namespace AppUpdater;

/// <summary>
/// Top-level window for AppUpdater: lists every tracked app with its installed and latest
/// versions, and offers Refresh / Update All / Install / Launch / Open App Folder /
/// Open Release Folder actions.
/// </summary>
public sealed partial class MainForm : Form
{

    private static readonly TimeSpan SyncCooldown = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan SupportReportCooldown = TimeSpan.FromMinutes(5);

    /// <summary>Marks a long-running action as in flight and enables or disables the actions
    /// that must not overlap with it.</summary>
    private void SetBusy(bool busy)
    {
        _busy = busy;
        _btnRefresh.Enabled = !busy;
        // Update All stays available when only AppUpdater itself has an update.
        _btnUpdateAll.Enabled = !busy && (UpdatableStatuses().Any() || SelfHasUpdate);
        _btnUpdateSelected.Enabled = !busy;
        _btnInstallApps.Enabled = !busy && _allStatuses.Any(IsChoosable);
        _btnScanDuplicates.Enabled = !busy && !AppProfile.IsSandbox;
        // Scanning for new apps is offered only on the default releases root with no override in
        // place.
        _btnNewApps.Enabled = !busy && _rootKind == default && ReleasesRootOverride == null;
        _btnVerify.Enabled = !busy;
        _btnInstall.Enabled = !busy && SelectedStatus != null;
        // Full reinstall and delete both need an installed version whose live executable is
        // present.
        _btnFullReinstall.Enabled = !busy && SelectedStatus is { LiveExeMissing: false, InstalledVersion: not null };
        _btnDeleteApp.Enabled = !busy && SelectedStatus is { LiveExeMissing: false, InstalledVersion: not null };
        RefreshSkipButton(SelectedStatus != null);
    }

    /// <summary>Asks the process to close gracefully and kills it if it hasn't within five seconds.</summary>
    private static Task CloseOrKillAsync(Process proc) => Task.Run(() =>
    {
        // Kill is only reached when the graceful close did not finish within five seconds. The
        // whole wait can run to about eight seconds, which is why it runs off the UI thread.
        if (UpdateService.TryCloseGracefully(proc, TimeSpan.FromSeconds(5))) return;
        try
        {
            proc.Kill();
            // Any failure to kill or to wait is logged rather than thrown, so the returned task
            // never faults.
            proc.WaitForExit(3000);
        }
        catch (Exception ex) { Console.Error.WriteLine(ex); }
    });

    private Task GuardAsync(string key, Func<Task> work) => UiGuard.RunAsync(this, key, work);

    private void BeginInvokeIfAlive(Action a) => UiGuard.BeginInvokeIfAlive(this, a);

    private async void OnRefreshClick(object? sender, EventArgs e) => await GuardAsync("ui.refresh", async () =>
    {
        // A deliberate check must actually go look: drop the cached misses too, so apps whose
        // owner simply hadn't released anything yet aren't still hidden after this click.
        LookupCache.ClearAllMisses();
        await RefreshListAsync();
    });

    private void OnUpdateAllClick(object? sender, EventArgs e) => UpdateAllAvailable();

    private async void OnInstallAppsClick(object? sender, EventArgs e) =>
        await GuardAsync("ui.picker", ShowInstallPickerAsync);

    private async void OnScanDuplicatesClick(object? sender, EventArgs e) =>
        await GuardAsync("ui.duplicates", ScanForDuplicatesAsync);

    private async void OnNewAppsClick(object? sender, EventArgs e) =>
        await GuardAsync("ui.newapps", ScanForNewAppsAsync);

    private async void OnVerifyClick(object? sender, EventArgs e) =>
        await GuardAsync("ui.verify", VerifyInstallsAsync);

    private async void OnSyncClick(object? sender, EventArgs e) =>
        await GuardAsync("ui.sync", () => SyncNowAsync(false));

    private void OnExplorerClick(object? sender, EventArgs e)
    {
        // Without a releases root there is nothing to browse.
        if (_releasesRoot == null) return;
        using var explorer = new AppExplorerForm(_releasesRoot);
        explorer.ShowDialog(this);
    }

    /// <summary>
    /// Passes the selected id so the rebuild restores the selection.
    /// </summary>
    private void OnFilterChanged(object? sender, EventArgs e) => RebuildList(SelectedStatus?.Entry.Id);

    private void OnSelectUpdatesClick(object? sender, EventArgs e)
    {
        // Replaces the current checks rather than adding to them.
        _checkedIds.Clear();
        foreach (var s in UpdatableStatuses()) _checkedIds.Add(s.Entry.Id);
        RebuildList(SelectedStatus?.Entry.Id);
    }

    private void OnSelectNoneClick(object? sender, EventArgs e)
    {
        _checkedIds.Clear();
        RebuildList(SelectedStatus?.Entry.Id);
    }

    private async void OnUpdateSelectedClick(object? sender, EventArgs e) =>
        await GuardAsync("ui.update", () => UpdateAllAsync(CheckedUpdatable()));

    private void OnListResize(object? sender, EventArgs e) => FitAppColumn();

    private void OnAppSelectionChanged(object? sender, EventArgs e) => OnAppSelectionChanged();

    /// <summary>The check box IS the multi-select mechanism — CheckBoxes + ItemChecked is the
    /// standard WinForms idiom. Ignores the programmatic rebuild re-check pass and untagged
    /// items; keeps the Update Selected button in step.</summary>
    private void OnAppItemChecked(object? sender, ItemCheckedEventArgs e)
    {
        // The rebuild re-checks rows from _checkedIds, and those events must not write back into
        // the set.
        if (_rebuilding || e.Item?.Tag is not string id) return;
        if (e.Item.Checked) _checkedIds.Add(id); else _checkedIds.Remove(id);
        UpdateSelectedButton();
    }

    /// <summary>Double-clicking a row (anywhere but its check box) applies that app's update,
    /// unless it is skipped or another action is running.</summary>
    private void OnListMouseDoubleClick(object? sender, MouseEventArgs e)
    {
        var hit = _lvApps.HitTest(e.Location);
        // A hit on the state image is the check box. Double-clicking it only toggles the check and
        // must not install.
        if (hit.Item == null || hit.Location == ListViewHitTestLocations.StateImage) return;
        // Skipped apps and apps with no update are ignored, so a double-click never reinstalls the
        // current build.
        if (_busy || SelectedStatus is not { UpdateAvailable: true } s || IsSkipped(s)) return;
        InstallSelected();
    }

    private void OnVersionSelectionChanged(object? sender, EventArgs e) => OnVersionSelectionChanged();

    private void OnInstallClick(object? sender, EventArgs e) => InstallSelected();

    private void OnSkipClick(object? sender, EventArgs e) => ToggleSkipSelected();

    private void OnLaunchClick(object? sender, EventArgs e) => LaunchSelectedApp();

    // Open what's actually installed RIGHT NOW, not whichever version happened to be the
    // detail-panel selection — "Open App" must always mean the installed build.
    private void OnOpenAppFolderClick(object? sender, EventArgs e) => OpenFolder(
        SelectedStatus is null || _releasesRoot is null
            ? null
            : Path.GetDirectoryName(ManifestService.ResolveLiveExePath(_releasesRoot, SelectedStatus)));

    /// <summary>"Open Release Folder" is the app's full releases folder — pinned versions and all — not a
    /// single version. Follows the row's releases root.</summary>
    private void OnOpenReleaseFolderClick(object? sender, EventArgs e)
    {
        OpenFolder(SelectedStatus?.ReleasesRootDir);
    }

    private void OnFullReinstallClick(object? sender, EventArgs e) => FullReinstallSelected();

    private void OnDeleteAppClick(object? sender, EventArgs e) => DeleteAppSelected();

    private async void OnSelfUpdateLinkClick(object? sender, EventArgs e)
    {
        // The link does nothing unless a self-update is currently offered.
        if (_selfUpdateClickable) await GuardAsync("ui.selfupdate", SelfUpdateNowAsync);
    }

    private void OnSelfUninstallClick(object? sender, EventArgs e) => SelfUninstallClicked();

    /// <summary>
    /// Fills a fixed-height, top-docked host with the given control and a thin stripe on its left edge,
    /// tinted with the accent when active. Returns the host.
    /// </summary>
    internal static Panel SidebarHost(Control c, bool active = false)
    {
        c.Dock = DockStyle.Fill;
        // The stripe is added after the filling control so it is docked first and claims the left
        // edge. The filling control then takes what is left; in the reverse order it would cover
        // the stripe.
        var stripe = new Panel { Dock = DockStyle.Left, Width = 4, BackColor = active ? Theme.Accent : Theme.Surface };
        var host = new Panel { Dock = DockStyle.Top, Height = Theme.Px(34), BackColor = Theme.Surface };
        host.Controls.Add(c);
        host.Controls.Add(stripe);
        return host;
    }

    private void OnStatusAreaMouseClick(object? sender, EventArgs e) => OpenStatusPage(StatusPage.Status);
    private void OnServicesStatClick(object? sender, EventArgs e) => OpenStatusPage(StatusPage.Services);
    private void OnToolsPillClick(object? sender, EventArgs e) => OpenStatusPage(StatusPage.Tools);
    private void OnBugDropClick(object? sender, EventArgs e) => OpenBugDrop();
    private void OnReleaseNotesClick(object? sender, EventArgs e) => OpenReleaseNotes();

    /// <summary>Shows the current version's release notes once per in-place update —
    /// <see cref="Obbetec.WhatsNew.ShouldAutoShow"/> decides.</summary>
    private void ShowWhatsNewIfUpdated()
    {
        try
        {
            var dir = WhatsNewDir();
            // ToString(3) keeps major.minor.build, for example "2.4.1". With no version an empty
            // string is passed.
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "";
            if (Obbetec.WhatsNew.ShouldAutoShow(dir, version)) OpenReleaseNotes();
        }
        catch { } // a notes glitch must never block startup
    }

    private static string WhatsNewDir() => AppProfile.StateDir(DataDir.BaseOr(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AppUpdater")));

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _backgroundCheck?.Dispose();
            _backgroundCheck = null;
            _tray?.Dispose();
            _tray = null;
            _mcpTimer?.Stop();
            _mcpTimer?.Dispose();
            _mcpTimer = null;
            _supportTimer?.Stop();
            _supportTimer?.Dispose();
            _supportTimer = null;
            _supportBanner?.Dispose();
            _supportBanner = null;
        }
        base.Dispose(disposing);
    }

    private void SetupTray()
    {
        // Sandbox runs get no tray icon.
        if (AppProfile.IsSandbox) return;
        try
        {
            _tray = new TrayService(Localization.T("AppUpdaterTitle"), Localization.T("TrayOpen"),
                Localization.T("CheckForUpdates"), Localization.T("UpdateAll"), Localization.T("TrayExit"));
            _tray.OpenRequested += ShowAndActivateFromTray;
            _tray.CheckRequested += OnTrayCheckRequested;
            _tray.UpdateAllRequested += OnTrayUpdateAllRequested;
            _tray.ExitRequested += OnTrayExitRequested;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("tray: " + ex.Message);
            // A tray that failed to start is left null, so UpdateTray and the tray handlers become
            // no-ops.
            _tray = null;
        }
    }

    private void UpdateTray(int count, bool suppressBalloon = false)
    {
        if (_tray == null) return;
        var text = count > 0 ? string.Format(Localization.T("TrayUpdates"), count) : Localization.T("TrayUpToDate");
        var updateAllText = count > 0 ? string.Format(Localization.T("UpdateAllCount"), count) : Localization.T("UpdateAll");
        // The balloon shows only when Update reports a change and the caller has not suppressed
        // it.
        if (_tray.Update(count, text, updateAllText) && !suppressBalloon)
            _tray.Balloon(Localization.T("AppUpdaterTitle"), text);
    }

    /// <summary>Re-applies the compact or wide layout when the window is resized.</summary>
    private void OnLayoutModeChanged(object? sender, EventArgs e) => ApplyLayoutMode();

    /// <summary>The pad-mode text flip resizes buttons/labels in place — the per-status panel renderer
    /// bakes its own sizes, so a rebuild is what keeps it fitting.</summary>
    private void OnPadModeFlip()
    {
        UpdateChipCounts();
        OnVersionSelectionChanged();
    }

    private void OnFormShown(object? sender, EventArgs e) => ShowWhatsNewIfUpdated();

    private async void OnFormLoad(object? sender, EventArgs e)
    {
        // The handler checks IsDisposed because the event can still fire after this form is gone.
        PadUi.ActiveChanged += on =>
        {
            if (!IsDisposed) PadUi.ApplyScale(this, on, 1.3f);
        };
        PadUi.Start(PadUi.Mode);
        // Applies the scale once for a mode that is already active when the form loads.
        if (PadUi.Active) PadUi.ApplyScale(this, true, 1.3f);
        ApplyLayoutMode();
        SetupTray();
        if (Environment.GetCommandLineArgs().Contains("--flip-test"))
        {
            // A one-shot timer: the tick stops it, so theme and language flip exactly once, six
            // seconds after load.
            var flip = new System.Windows.Forms.Timer { Interval = 6000 };
            flip.Tick += (_, _) =>
            {
                flip.Stop();
                Theme.ApplyLive(Theme.Current, Theme.IsDark ? Theme.Appearance.Light : Theme.Appearance.Dark);
                Localization.SetLanguageLive(!Localization.IsFrench);
            };
            flip.Start();
        }
        // 30 × 60 × 1000 = 1,800,000 ms, which is one check every thirty minutes.
        _backgroundCheck = new System.Windows.Forms.Timer { Interval = 30 * 60 * 1000 };
        _backgroundCheck.Tick += async (_, _) =>
        {
            // Skips the tick while an action runs or Refresh is disabled, rather than queueing
            // behind it.
            if (!_busy && _btnRefresh.Enabled) await GuardAsync("ui.background", RefreshIfStaleAsync);
        };
        _backgroundCheck.Start();
        await InitializeAsync(false);
    }

    private void OnMainFormClosed(object? sender, FormClosedEventArgs e)
    {
        _backgroundCheck?.Dispose();
        _tray?.Dispose();
    }

    private async void OnFormActivated(object? sender, EventArgs e) =>
        await GuardAsync("ui.activated", RefreshIfStaleAsync);

    private void ApplyLayoutMode()
    {
        var compact = ClientSize.Width < Theme.Px(1300);
        // Layout is only redone when the width crosses the threshold. Resizing from 1400 to 1350
        // scaled pixels changes nothing.
        if (compact == _compact) return;
        _compact = compact;
        _sidebarPanel.Width = Theme.Px(compact ? 184 : 216);
        _detailPanel.Width = Theme.Px(compact ? 290 : 330);
        _btnSelectUpdates.Visible = !compact;
        _btnSelectNone.Visible = !compact;
        var btnFont = compact ? Theme.Ui(8.25f) : Theme.Ui(9f);
        foreach (var b in new[] { _btnInstall, _btnSkip, _btnLaunch, _btnOpenAppFolder, _btnOpenReleaseFolder,
            _btnFullReinstall, _btnDeleteApp })
            if (!ReferenceEquals(b, _btnInstall))
                b.Font = btnFont;
        FitAppColumn();
    }

    /// <summary>Returns freed managed heap to the OS while the window sits minimized. Runs once per
    /// minimize, two seconds after the window was minimized.</summary>
    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        // Restore must be able to re-arm the trim, or the SECOND minimize onward never trims.
        if (WindowState != FormWindowState.Minimized) { _trimmedWhileMinimized = false; return; }
        if (_trimmedWhileMinimized) return;
        // The flag is set before the trim is queued, so further size-change events while still
        // minimized queue nothing more. Only a restore clears it.
        _trimmedWhileMinimized = true;
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(2000); // let any leftover modal/render work actually finish first
                // A forced, blocking, compacting full collection runs first, so the heap has given
                // back what it can before the working set is trimmed.
                GC.Collect(2, GCCollectionMode.Forced, blocking: true, compacting: true);
                using var self = Process.GetCurrentProcess();
                NativeTrim.EmptyWorkingSet(self.Handle);
            }
            catch (Exception ex) { Console.Error.WriteLine("working-set trim skipped: " + ex.Message); }
        });
    }

    private sealed record SelfPlan(AppStatus Status, ReleaseEntry Release);

    /// <summary>Applies pending entitlement edits and syncs entitlements, refreshing the list when
    /// the sync changed anything and no other action is running.</summary>
    private async Task FlushEntitlementsAsync()
    {
        await EntitlementEditService.FlushPendingAsync();
        // Only the exact result "nothing to do" skips the refresh; any other result triggers one.
        if (await SyncEntitlementsAsync() != "nothing to do")
            BeginInvokeIfAlive(async () =>
            {
                // Busy and disposed are checked again when the queued call runs, because either
                // may have changed since the sync finished.
                if (!IsDisposed && !_busy) await RefreshListAsync();
            });
    }

    private void ShowAndActivateFromTray()
    {
        Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }

    private async void OnTrayCheckRequested()
    {
        // Uses the same guard as the background check and, like Refresh, clears cached misses
        // first.
        if (_busy || !_btnRefresh.Enabled) return;
        LookupCache.ClearAllMisses();
        await RefreshListAsync();
    }

    private void OnTrayUpdateAllRequested()
    {
        if (_busy || !_btnUpdateAll.Enabled) return;
        UpdateAllAvailable();
    }

    private void OnTrayExitRequested()
    {
        // Exiting mid-action is refused; the user is told and the window stays open.
        if (_busy)
        {
            UiGuard.Box(this,
                Localization.T("CantExitBusy"),
                Localization.T("AppUpdaterTitle"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        Close();
    }

    /// <summary>Every two minutes while idle, runs the DNS fail-safe tick and shows its message when it has one.</summary>
    private async Task ReportSilenceFindingsAsync()
    {
        // The first tick comes 90 seconds after start and later ones every two minutes. Ticks are
        // skipped while busy. The loop ends at the first check after the form is disposed, which
        // can be up to two minutes late.
        await Task.Delay(TimeSpan.FromSeconds(90));
        while (!IsDisposed)
        {
            if (!_busy)
            {
                var message = await Task.Run(NasNameService.DnsFailSafeTick);
                if (message != null) BeginInvokeIfAlive(() => UiGuard.Box(this, message, Localization.T("NasNameTailscaleDNSTitle")));
            }
            await Task.Delay(TimeSpan.FromMinutes(2));
        }
    }

    /// <summary>
    /// Offers the guided NAS name-lookup fix at startup, unless the previous start failed or the
    /// service sees nothing to offer.
    /// </summary>
    private async Task StartupSequenceAsync()
    {
        // After a failed start the offer is skipped, so the same step is not repeated at every
        // launch.
        if (StartupGuard.PreviousStartFailed)
            return;
        var shouldOffer = await Task.Run(NasNameService.ShouldOfferAtStartup);
        if (!shouldOffer) return;
        BeginInvokeIfAlive(async () => await UiGuard.RunAsync(this, "nasname.guided", async () =>
        {
            var message = await NasNameService.RunGuidedAsync(this);
            UiGuard.Box(this, message, Localization.T("MainFixNASNameLookup"));
        }));
    }

    private async Task FirstRunRepairOfferAsync()
    {
        // Out of the paint path: the offer fires 20 s in, and the startup guard is always completed.
        await Task.Delay(TimeSpan.FromSeconds(20));
        // Set before the offer runs, so the service can see whether another action is in flight.
        NasNameService.BusyCheck = () => _busy;
        bool skip = StartupGuard.PreviousStartFailed
            || !await Task.Run(NasNameService.ShouldOfferTailscaleDns);
        // StartupGuard.Complete runs on every path: here when there is nothing to offer, and in
        // the finally below once the offer has run or failed.
        if (skip) { StartupGuard.Complete(); return; }
        BeginInvokeIfAlive(async () =>
        {
            try
            {
                await UiGuard.RunAsync(this, "tailscaledns.offer", async () =>
                {
                    var message = await NasNameService.RunTailscaleDnsOfferAsync(this);
                    UiGuard.Box(this, message, Localization.T("NasNameTailscaleDNSTitle"));
                });
            }
            finally { StartupGuard.Complete(); }
        });
    }

    private async Task NasNameWatcherAsync()
    {
        // Waits 40 seconds before checking whether the name-lookup change needs reverting.
        await Task.Delay(TimeSpan.FromSeconds(40));
        var message = await Task.Run(NasNameService.RevertIfBroken);
        if (message != null) BeginInvokeIfAlive(() => UiGuard.Box(this, message, Localization.T("NasNameTailscaleDNSTitle")));
    }
}
