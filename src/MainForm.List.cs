using System.ComponentModel;
using System.Diagnostics;

namespace AppUpdater;

/// <summary>
/// The app list and detail column of <see cref="MainForm"/>: filling the list from the last
/// refresh, the filter chips and ticks, the selected app's version picker and actions, and the
/// single-app install with its one retry.
/// </summary>
public sealed partial class MainForm : Form
{
    // The background timer ticks every 30 minutes; a shorter age makes each tick refresh, and an
    // activation refreshes only when the list is at least this old.
    private static readonly TimeSpan StaleAfter = TimeSpan.FromMinutes(15);

    // Shows the selected version's notes over the version picker and the install button.
    private readonly ToolTip _notesTip = new() { AutoPopDelay = 30_000 };

    /// <summary>The app of the selected row, or null when no row is selected.</summary>
    private AppStatus? SelectedStatus =>
        _shown is { } shown && _lvApps.SelectedIndices.Count > 0 && _lvApps.SelectedIndices[0] < shown.Count
            ? shown[_lvApps.SelectedIndices[0]]
            : null;

    /// <summary>
    /// Refills the list from the last refresh through the chosen filter and the search text, and
    /// selects <paramref name="selectId"/> again when it is still shown.
    /// </summary>
    private void RebuildList(string? selectId = null)
    {
        if (_rows is null) return;
        var search = _txtSearch.Text.Trim();
        var shown = _rows.Where(r => PassesFilter(_filter, r.Status)
            && (search.Length == 0
                || r.Status.Entry.DisplayName.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0
                || r.Status.Entry.Name.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0
                || r.Status.Entry.Id.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();

        _rebuilding = true;
        _lvApps.BeginUpdate();
        try
        {
            // Set before the items change, so the selection events raised below read the new rows.
            _shown = shown.Select(r => r.Status).ToList();
            _lvApps.Items.Clear();
            foreach (var (status, installedKb, releaseKb) in shown)
                _lvApps.Items.Add(BuildRow(status, installedKb, releaseKb));
            var index = selectId is null ? -1
                : _shown.FindIndex(s => string.Equals(s.Entry.Id, selectId, StringComparison.OrdinalIgnoreCase));
            if (index >= 0)
            {
                _lvApps.Items[index].Selected = true;
                _lvApps.Items[index].EnsureVisible();
            }
        }
        finally
        {
            _lvApps.EndUpdate();
            _rebuilding = false;
        }
        _lblEmpty.Visible = shown.Count == 0;
        // The selected app may have been filtered out: the detail column then shows nothing.
        if (SelectedStatus is null) OnAppSelectionChanged();
        UpdateChipCounts();
        UpdateSelectedButton();
    }

    /// <summary>One list row: name, installed, latest, status, the two sizes and a health dot.</summary>
    private ListViewItem BuildRow(AppStatus s, long? installedKb, long? releaseKb)
    {
        var latest = s.LatestRelease;
        string status =
            s.PinnedVersion is not null && latest is null ? string.Format(Localization.T("PinMissingStatus"), s.PinnedVersion)
            : s.LiveExeMissing ? Localization.T("StatusNotFound")
            : latest is null ? Localization.T("StatusNoReleases")
            : !s.UpdateAvailable ? Localization.T("StatusUpToDate")
            : IsSkipped(s) ? string.Format(Localization.T("SkippedVersion"), latest.Version)
            : Localization.T("StatusUpdateAvailable");
        // The held-back case already names the pin.
        if (s.PinnedVersion is not null && latest is not null)
            status += "  ·  " + string.Format(Localization.T("PinnedSuffix"), s.PinnedVersion);

        var item = new ListViewItem(s.Entry.DisplayName)
        {
            Tag = s.Entry.Id,
            Checked = _checkedIds.Contains(s.Entry.Id),
            ToolTipText = s.Entry.DisplayBlurb ?? "",
            UseItemStyleForSubItems = false,
        };
        item.SubItems.Add(s.LiveExeMissing ? "-" : s.InstalledVersion ?? "?");
        item.SubItems.Add(latest?.Version ?? "-");
        item.SubItems.Add(status);
        item.SubItems.Add(installedKb is { } a ? $"{a:N0} KB" : "-");
        item.SubItems.Add(releaseKb is { } b ? $"{b:N0} KB" : "-");
        var dot = HasProblem(s) ? Theme.Missing
            : s.UpdateAvailable && !IsSkipped(s) ? Theme.Pending
            : s.LiveExeMissing ? Theme.TextDim
            : Theme.Ok;
        // Empty back colour and font follow the list, so only the dot is coloured.
        item.SubItems.Add("●", dot, Color.Empty, null);
        return item;
    }

    /// <summary>
    /// An install that failed, a recorded install whose exe is gone, or a latest release whose
    /// file the refresh found missing.
    /// </summary>
    private bool HasProblem(AppStatus s) =>
        _failedInstalls.Contains(s.Entry.Id)
        || (s.LiveExeMissing && s.LocalOverridePath is not null)
        || (_missingReleaseFiles?.Contains($"{s.Entry.DisplayName} {s.LatestRelease?.Version}") ?? false);

    private bool PassesFilter(ListFilter filter, AppStatus s) => filter switch
    {
        ListFilter.Updates => s.UpdateAvailable && s.LatestRelease is not null && !IsSkipped(s),
        ListFilter.NotInstalled => s.LiveExeMissing,
        ListFilter.Problems => HasProblem(s),
        _ => true,
    };

    /// <summary>Highlights the chip of the filter in use.</summary>
    private void UpdateChipStyles()
    {
        foreach (var chip in _chips) Theme.Chip(chip.Value, chip.Key == _filter);
    }

    /// <summary>Writes each chip's label with how many apps it holds, once a refresh has run.</summary>
    private void UpdateChipCounts()
    {
        foreach (var chip in _chips)
        {
            var label = Localization.T(chip.Key switch
            {
                ListFilter.Updates => "FilterUpdates",
                ListFilter.NotInstalled => "FilterNotInstalled",
                ListFilter.Problems => "FilterProblems",
                _ => "FilterAll",
            });
            // The constructor calls this before any refresh: the labels then carry no count.
            chip.Value.Text = _rows is null ? label
                : $"{label} ({_rows.Count(r => PassesFilter(chip.Key, r.Status))})";
        }
        // Also lights the start filter's chip, which no click has set yet.
        UpdateChipStyles();
    }

    /// <summary>Apps with a newer (or pinned) release to install, leaving out skipped versions.</summary>
    private IEnumerable<AppStatus> UpdatableStatuses() =>
        (_statuses ?? []).Where(s => s.UpdateAvailable && s.LatestRelease is not null && !IsSkipped(s));

    /// <summary>The ticked apps that have an update to install.</summary>
    private List<AppStatus> CheckedUpdatable() =>
        UpdatableStatuses().Where(s => _checkedIds.Contains(s.Entry.Id)).ToList();

    /// <summary>Gives the app column the width the other columns leave, so the list never scrolls sideways.</summary>
    private void FitAppColumn()
    {
        if (_lvApps.Columns.Count == 0) return;
        int others = 0;
        for (int i = 1; i < _lvApps.Columns.Count; i++) others += _lvApps.Columns[i].Width;
        _lvApps.Columns[0].Width = Math.Max(Theme.Px(120), _lvApps.ClientSize.Width - others);
    }

    /// <summary>Shows "Update selected (n)" while any ticked app has an update.</summary>
    private void UpdateSelectedButton()
    {
        int n = CheckedUpdatable().Count;
        _btnUpdateSelected.Visible = n > 0;
        _btnUpdateSelected.Text = n > 0 ? string.Format(Localization.T("UpdateSelectedCount"), n) : Localization.T("UpdateSelected");
    }

    /// <summary>True when the user chose to skip this app's latest version.</summary>
    private bool IsSkipped(AppStatus s) =>
        SkippedVersionsService.IsSkipped(_skipped, s.Entry.Id, s.LatestRelease?.Version);

    /// <summary>Skips the selected app's latest version, or stops skipping it, and saves the choice.</summary>
    private void ToggleSkipSelected()
    {
        if (SelectedStatus is not { LatestRelease: { } latest } status) return;
        var id = status.Entry.Id;
        if (IsSkipped(status)) _skipped.Remove(id);
        else _skipped[id] = latest.Version;
        SkippedVersionsService.Save(_skipped);
        RebuildList(id);
        RefreshSkipButton(true);
        // A skipped version leaves the Update all count, as it does after a refresh.
        var updatableCount = UpdatableStatuses().Count() + (SelfHasUpdate ? 1 : 0);
        _btnUpdateAll.Enabled = !_busy && updatableCount > 0;
        _btnUpdateAll.Text = updatableCount > 0 ? string.Format(Localization.T("UpdateAllCount"), updatableCount) : Localization.T("UpdateAll");
        UpdateTray(updatableCount, true);
    }

    /// <summary>Skip is offered only for an app with an update; its text follows the saved choice.</summary>
    private void RefreshSkipButton(bool enabled)
    {
        var s = SelectedStatus;
        _btnSkip.Enabled = enabled && !_busy && s is { UpdateAvailable: true };
        _btnSkip.Text = s is { UpdateAvailable: true } && IsSkipped(s)
            ? Localization.T("StopSkipping") : Localization.T("SkipThisVersion");
    }

    /// <summary>Opens a folder in Explorer, or says it isn't there.</summary>
    private void OpenFolder(string? path)
    {
        if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
        {
            UiGuard.Box(this, string.Format(Localization.T("FolderNotFound"), path ?? ""), Localization.T("AppUpdaterTitle"),
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // The path is quoted so spaces don't split it; disposing only releases the handle.
        try { using (Process.Start(new ProcessStartInfo("explorer.exe", $"\"{path}\"") { UseShellExecute = true })) { } }
        catch (Win32Exception ex)
        {
            UiGuard.Box(this, ex.Message, Localization.T("AppUpdaterTitle"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>"Report a bug" about one of the apps on this PC; nothing is recorded before the terms are accepted.</summary>
    private void OpenBugDrop()
    {
        if (!BugConsent.IsAccepted())
        {
            using var terms = new BugTermsForm();
            terms.ShowDialog(this);
            if (!terms.Accepted) return;
        }
        // A sandbox run never writes to the NAS: without a root the report waits on this PC.
        var apps = (_allStatuses ?? []).Where(s => !s.LiveExeMissing).Select(s => s.Entry.DisplayName).OrderBy(n => n);
        using var drop = new BugDropForm(ReleasesRootOverride is null ? RemoteReleasesService.NasReleasesRoot : null, apps);
        drop.ShowDialog(this);
    }

    /// <summary>True when the NAS sets this PC's <paramref name="fileName"/>, so the local switch can't change it.</summary>
    private static bool IsFixedOnNas(string fileName) =>
        // Any value on the NAS wins, as Localization and Theme read it at start.
        NasConfig.Read(ReleasesRootOverride ?? RemoteReleasesService.NasReleasesRoot, Environment.MachineName, fileName) is not null;

    /// <summary>A sidebar entry: the control in a top-docked host with the accent stripe when active.</summary>
    private static Control SidebarEntry(Control c, bool active = false) => SidebarHost(c, active);

    /// <summary>
    /// A band above the list, shown only when this copy runs straight from the release feed, with
    /// a button that installs it on this PC and restarts from there.
    /// </summary>
    private Control BuildRunningFromFeedBanner()
    {
        var banner = new Panel
        {
            Dock = DockStyle.Top, Height = Theme.Px(44), Padding = new Padding(16, 6, 16, 6),
            BackColor = Theme.Surface, Visible = false
        };
        if (!SelfUninstallService.IsRunningFromReleaseFeed(out var feedDir)) return banner;
        banner.Visible = true;
        var text = new Label
        {
            Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true,
            Text = string.Format(Localization.T("RunningFromFeedBanner"), feedDir),
            ForeColor = Theme.Text, BackColor = Color.Transparent, Font = Theme.Ui(9f)
        };
        var install = new Button { Text = Localization.T("InstallLocallyButton"), Dock = DockStyle.Right };
        Theme.Primary(install, 170);
        install.Click += (_, _) => InstallLocallyFromBanner();
        // The button docks first, so the text fills what is left of the band.
        banner.Controls.Add(text);
        banner.Controls.Add(install);
        return banner;
    }

    private void InstallLocallyFromBanner()
    {
        var suggested = LocalSelfInstallService.SuggestInstallDir();
        // Only the Windows drive is left: installing there needs a clear yes.
        bool allowSystemDrive = suggested is null;
        if (allowSystemDrive && UiGuard.Box(this, Localization.T("InstallOnlySystemDriveWarning"), Localization.T("AppUpdaterTitle"),
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;
        using var dialog = new FolderBrowserDialog
        {
            Description = Localization.T("ChooseInstallFolder"),
            SelectedPath = suggested is not null ? Path.GetDirectoryName(suggested)! : "",
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // App Updater gets its own folder under the chosen one, as the suggestion is laid out.
        var error = LocalSelfInstallService.InstallLocallyAndRelaunch(
            new AppEntry { Id = SelfAppId, Name = "App Updater" }, out var installedTo,
            Path.Combine(dialog.SelectedPath, "App Updater"), allowSystemDrive);
        if (error is not null)
        {
            UiGuard.Box(this, string.Format(Localization.T("InstallLocallyFailed"), error), Localization.T("AppUpdaterTitle"),
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        UiGuard.Box(this, string.Format(Localization.T("InstallLocallyDone"), installedTo), Localization.T("AppUpdaterTitle"),
            MessageBoxButtons.OK, MessageBoxIcon.Information);
        // The local copy has started; this one leaves so its files aren't held.
        Application.Exit();
    }

    /// <summary>Refreshes the list when it is older than <see cref="StaleAfter"/> and nothing else runs.</summary>
    private Task RefreshIfStaleAsync()
    {
        if (_busy || !_btnRefresh.Enabled || _releasesRoot is null || DateTime.UtcNow - _lastRefreshUtc < StaleAfter)
            return Task.CompletedTask;
        return RefreshListAsync();
    }

    /// <summary>Turns the selected app's picker and action buttons on or off together.</summary>
    private void SetDetailControlsEnabled(bool on)
    {
        foreach (Control c in new Control[] { _cmbVersions, _btnInstall, _btnSkip, _btnLaunch, _btnOpenAppFolder,
            _btnOpenReleaseFolder, _btnFullReinstall, _btnDeleteApp })
            c.Enabled = on;
    }

    /// <summary>Reloads every app's state and the list.</summary>
    internal async Task RefreshListAsync()
    {
        try { await RefreshListCoreAsync(); }
        finally
        {
            // A refresh that throws halfway would leave Refresh, and with it the background
            // checks, switched off for good.
            if (!IsDisposed && _releasesRoot is not null && !_busy) _btnRefresh.Enabled = true;
        }
    }

    /// <summary>Size in KB of the exe this PC runs for the app, or null when it isn't there.</summary>
    private static long? GetLiveExeSize(string releasesRoot, AppStatus s) =>
        SizeKb(ManifestService.ResolveLiveExePath(releasesRoot, s));

    /// <summary>Size in KB of the latest release's file, or null when it is missing (or there is no release).</summary>
    private static long? GetLatestReleaseSize(AppStatus s) =>
        s.LatestRelease is { } r ? SizeKb(Path.Combine(r.SourceRoot ?? s.ReleasesRootDir, r.File)) : null;

    // Rounded up, as Explorer shows sizes: a small exe reads 1 KB, not 0 KB.
    private static long? SizeKb(string? path) =>
        !string.IsNullOrEmpty(path) && File.Exists(path) ? (new FileInfo(path).Length + 1023) / 1024 : null;

    /// <summary>App Updater's own entry; the list itself leaves it out.</summary>
    private AppStatus? FindSelfStatus() =>
        _allStatuses?.FirstOrDefault(s => string.Equals(s.Entry.Id, SelfAppId, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Installs one release. When the files are in use by the app itself, offers to close it and
    /// tries once more. In a batch each message goes to <paramref name="batchReport"/> (error or
    /// note) instead of a message box, and the batch shows its own progress.
    /// </summary>
    private async Task<bool> TryInstallWithRetryCoreAsync(AppStatus status, ReleaseEntry release, string livePath,
        bool fullReinstall, bool inBatch, Action<string, bool>? batchReport)
    {
        void Report(string message, bool isError)
        {
            if (inBatch) batchReport?.Invoke(message, isError);
            else if (isError) UiGuard.Box(this, message, Localization.T("AppUpdaterTitle"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            else ShowInstallWarning(message);
        }

        if (await EnsureReleaseFileAvailableAsync(status, release) is { } notFound)
        {
            Report(string.Format(Localization.T("CouldntGetReleaseFileNamed"), status.Entry.DisplayName, release.Version, notFound), true);
            return false;
        }

        // Copied so the background install uses what was current when it started.
        var releasesRoot = _releasesRoot!;
        var all = _allStatuses;
        var progress = inBatch ? null : ShowProgress();
        Task<string?> Install() => Task.Run(() => fullReinstall
            ? UpdateService.FullReinstall(releasesRoot, status, release, all, progress, false)
            : UpdateService.InstallVersion(releasesRoot, status, release, progress, false));
        try
        {
            string? note;
            try { note = await Install(); }
            catch (IOException ex)
            {
                using var running = UpdateService.FindRunningInstance(livePath);
                // Nothing of the app runs, so closing it can't free the files.
                if (running is null)
                {
                    Report(string.Format(Localization.T("InUseCouldntReplaceAfterRetry"), ex.Message), true);
                    return false;
                }
                if (UiGuard.Box(this, string.Format(Localization.T("AppIsRunningInstallConfirm"), status.Entry.DisplayName),
                        Localization.T("AppIsRunningTitle"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                {
                    Report(string.Format(Localization.T("InstallFailed"), ex.Message), true);
                    return false;
                }
                await CloseOrKillAsync(running);
                try { note = await Install(); }
                catch (Exception retryEx)
                {
                    Report(string.Format(Localization.T("InstallStillFailedAfterClose"), retryEx.Message), true);
                    return false;
                }
            }
            // A note means the install landed but wasn't verified.
            if (!string.IsNullOrEmpty(note)) Report(note!, false);
            return true;
        }
        catch (Exception ex)
        {
            Report(string.Format(Localization.T("InstallFailed"), ex.Message), true);
            return false;
        }
        finally
        {
            if (!inBatch && !IsDisposed) HideProgress();
        }
    }

    /// <summary>Shows the selected app in the detail column and lists its versions, newest first.</summary>
    private void OnAppSelectionChanged()
    {
        var status = SelectedStatus;
        _lblAppName.Text = status?.Entry.DisplayName ?? Localization.T("SelectedApp");
        _cmbVersions.BeginUpdate();
        _cmbVersions.Items.Clear();
        if (status is not null)
        {
            _cmbVersions.Items.AddRange(status.Releases.OrderByDescending(r => VersionUtil.TryParse(r.Version)).ToArray<object>());
            // The release this PC should run (its pin, else the newest) is the one offered.
            _cmbVersions.SelectedItem = status.LatestRelease;
            if (_cmbVersions.SelectedIndex < 0 && _cmbVersions.Items.Count > 0) _cmbVersions.SelectedIndex = 0;
        }
        _cmbVersions.EndUpdate();
        SetDetailControlsEnabled(status is not null);
        // The same rules as SetBusy: nothing starts while an action runs, and reinstall and delete
        // need an installed app.
        _btnInstall.Enabled = !_busy && status is not null;
        _btnFullReinstall.Enabled = !_busy && status is { LiveExeMissing: false, InstalledVersion: not null };
        _btnDeleteApp.Enabled = !_busy && status is { LiveExeMissing: false, InstalledVersion: not null };
        RefreshSkipButton(status is not null);
        OnVersionSelectionChanged();
    }

    /// <summary>
    /// Names the install button after what installing the picked version does, and puts its notes
    /// (and those of the versions in between) on the picker's tooltip.
    /// </summary>
    private void OnVersionSelectionChanged()
    {
        var status = SelectedStatus;
        if (status is null || _cmbVersions.SelectedItem is not ReleaseEntry release)
        {
            _btnInstall.Text = Localization.T("Update");
            _notesTip.SetToolTip(_cmbVersions, null);
            _notesTip.SetToolTip(_btnInstall, null);
            return;
        }
        var target = VersionUtil.TryParse(release.Version);
        var current = VersionUtil.TryParse(status.InstalledVersion);
        _btnInstall.Text = status.LiveExeMissing || status.InstalledVersion is null ? Localization.T("Install")
            : VersionUtil.Same(target, current) ? string.Format(Localization.T("Reinstall"), release.Version)
            : target is not null && current is not null && target < current ? string.Format(Localization.T("RollBackTo"), release.Version)
            : string.Format(Localization.T("UpdateTo"), release.Version);

        var notes = ReleaseNotesPreview.Build(status.Releases, status.InstalledVersion, release.Version,
                        r => r.LocalizedNotes, Localization.T("NoNotes"))
                    ?? (release.LocalizedNotes.Trim() is { Length: > 0 } own ? own : Localization.T("NoNotes"));
        _notesTip.SetToolTip(_cmbVersions, notes);
        _notesTip.SetToolTip(_btnInstall, notes);
    }

    /// <summary>
    /// Runs on every header layout. The header holds no feed link in this build: the releases
    /// root is shown by the docked root label, which lays itself out.
    /// </summary>
    private void CentreHeaderFeedLink() { }
}
