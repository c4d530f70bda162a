/*
 * Action handlers behind the main window's controls: a remote-support banner and settings dialog,
 * pushing the local releases root to the NAS, batch updates, the install picker, install
 * verification and self-uninstall. Most handlers return early when _releasesRoot is null, disable
 * buttons or call SetBusy while they work, report through UiGuard.Box and finish with
 * RefreshListAsync so the status list shows the changes. The _progress bar is shared state:
 * ShowProgress resets and shows it and returns a reporter, and HideProgress hides and zeroes it.
 * SyncNowAsync wraps SyncNowCoreAsync and can run headless, writing to the console instead of
 * opening dialogs.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace AppUpdater;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Borderless, always-on-top strip at the top of the primary screen that tells the user a
    /// support session is active. <c>null</c> closes it. Safe to call from any thread.
    /// </summary>
    private void ShowSupportBanner(string? text)
    {
        // Off the UI thread, the call is queued through BeginInvokeIfAlive and re-enters this
        // method on the UI thread, where InvokeRequired is false. Because the queuing does not
        // wait, the banner changes some time after this call returns.
        if (InvokeRequired)
        {
            BeginInvokeIfAlive(() => ShowSupportBanner(text));
            return;
        }
        if (text is null)
        {
            // Clearing the field means the next non-null call builds a fresh banner.
            _supportBanner?.Close();
            _supportBanner = null;
            return;
        }
        // The banner is built only once. Later calls with text only change the label.
        if (_supportBanner is null)
        {
            _supportBanner = new Form
            {
                FormBorderStyle = FormBorderStyle.None,
                StartPosition = FormStartPosition.Manual,
                TopMost = true,
                ShowInTaskbar = false,
                BackColor = Theme.Accent,
                Height = Theme.Px(40),
                Width = Theme.Px(520),
            };
            Label label = new()
            {
                Dock = DockStyle.Fill,
                ForeColor = Theme.OnAccent,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = Theme.Ui(10f, FontStyle.Bold),
            };
            // The label is the banner's only control, so the Controls[0] cast below always finds
            // it.
            _supportBanner.Controls.Add(label);
            _supportBanner.Show();
            var area = Screen.PrimaryScreen!.WorkingArea;
            // Location is set after Show and centred horizontally in the working area. For
            // example, a working area starting at 0 and 1920 wide with a 520-wide banner gives x =
            // (1920 - 520) / 2 = 700.
            _supportBanner.Location = new Point(area.Left + (area.Width - _supportBanner.Width) / 2, area.Top);
        }
        ((Label)_supportBanner.Controls[0]).Text = text;
        _supportBanner.BringToFront();
    }

    /// <summary>Remote-support settings: shows whether support is on and lets the user read the agreement or switch it.</summary>
    private void ShowSupportSettings()
    {
        // Read once when the dialog opens. The state text, the toggle's caption and the toggle's
        // action all use this snapshot.
        bool enabled = SupportConsent.IsEnabled();
        using Form dlg = new()
        {
            Text = Localization.T("SupportRemoteSupport"),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = false,
            ClientSize = new Size(Theme.Px(420), Theme.Px(170)),
            BackColor = Theme.Page,
            ForeColor = Theme.Text,
            Font = Theme.Ui(9f, FontStyle.Regular),
        };

        Label state = new()
        {
            AutoSize = false,
            Dock = DockStyle.Top,
            Height = Theme.Px(60),
            Padding = new Padding(Theme.Px(16), Theme.Px(16), Theme.Px(16), 0),
            Text = enabled ? Localization.T("SupportOnObbetecSupportCan") : Localization.T("SupportOff"),
            Font = Theme.Ui(10f, FontStyle.Bold),
        };

        // RightToLeft flow puts the first-added button at the right edge, so from right to left
        // the order is Close, agreement, toggle.
        FlowLayoutPanel buttons = new()
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(Theme.Px(12)),
        };

        // DialogResult.Cancel lets this button end the modal dialog without a click handler.
        Button close = new() { Text = Localization.T("SupportClose"), DialogResult = DialogResult.Cancel };
        Theme.Secondary(close, 100);
        buttons.Controls.Add(close);

        Button agreement = new() { Text = Localization.T("SupportReadTheAgreement") };
        Theme.Secondary(agreement, 160);
        agreement.Click += (_, _) =>
        {
            // Opens the same consent form as the turn-on path, but with its flag set to true.
            using var consent = new SupportConsentForm(
                SupportService.ReadPublishedAdminKey(RemoteReleasesService.NasReleasesRoot), true);
            consent.ShowDialog(dlg);
        };
        buttons.Controls.Add(agreement);

        Button toggle = new() { Text = enabled ? Localization.T("SupportTurnOff") : Localization.T("SupportTurnOn") };
        Theme.Primary(toggle, 120);
        toggle.Click += (_, _) =>
        {
            // Turning off reports success to ServiceHealth and shows a warning on failure. Turning
            // on is left to the consent form.
            if (enabled)
            {
                if (SupportConsent.TurnOff())
                    ServiceHealth.Ok("support.consent", "turned off");
                else
                    UiGuard.Box(dlg, Localization.T("SupportRemoteSupportCouldNot"), dlg.Text,
                        icon: MessageBoxIcon.Warning);
            }
            else
            {
                using var consent = new SupportConsentForm(
                    SupportService.ReadPublishedAdminKey(RemoteReleasesService.NasReleasesRoot), false);
                consent.ShowDialog(dlg);
            }
            // The settings dialog closes after every toggle attempt, whatever the outcome, so the
            // next opening reads the state again.
            dlg.DialogResult = DialogResult.OK;
            dlg.Close();
        };
        buttons.Controls.Add(toggle);

        dlg.Controls.Add(state);
        dlg.Controls.Add(buttons);
        Theme.ApplyWindow(dlg);
        dlg.ShowDialog(this);
    }

    // The updater itself has an update, unless it runs against an overridden releases root.
    private bool SelfHasUpdate =>
        ReleasesRootOverride == null && FindSelfStatus() is { UpdateAvailable: true };

    /// <summary>
    /// Pushes this PC's releases root to the NAS releases line - the same operation the
    /// "Sync with NAS" button performs - and refreshes the status list.
    /// </summary>
    public async Task<string> SyncNowAsync(bool headless = false)
    {
        // The finally re-enables the sync button whether the core returns or throws. It is skipped
        // when headless or once the form is disposed.
        try { return await SyncNowCoreAsync(headless); }
        finally
        {
            // Restore the button whenever this sync settles.
            if (!headless && !IsDisposed)
                _btnSyncNow.Enabled = true;
        }
    }

    /// <summary>
    /// A sync outcome is built as a log line; this turns it into text for the result dialog.
    /// </summary>
    internal static string SyncOutcomeText(string outcome)
    {
        // Strips the prefix and trims the rest, so "Not synced: busy " becomes "busy".
        static string Rest(string s, string prefix) => s[prefix.Length..].Trim();

        // Matching uses ordinal prefixes of the English log lines. Anything unmatched is returned
        // unchanged, including the "failed - ..." text that SyncNowCoreAsync produces when the
        // push throws.
        if (outcome == "Synced to NAS.") return Localization.T("SyncOk");
        if (outcome.StartsWith("Synced to NAS (", StringComparison.Ordinal))
        {
            // Captures the digits before " file" inside the parentheses, so "Synced to NAS (3
            // files ...)" yields "3". With no match, "?" is shown instead.
            var n = System.Text.RegularExpressions.Regex.Match(outcome, @"\((\d+) file");
            return string.Format(Localization.T("SyncOkSkipped"),
                n.Success ? n.Groups[1].Value : "?");
        }
        if (outcome.StartsWith("Sync to NAS incomplete:", StringComparison.Ordinal))
            return string.Format(Localization.T("SyncIncomplete"), Rest(outcome, "Sync to NAS incomplete:"));
        if (outcome.StartsWith("Not synced:", StringComparison.Ordinal))
            return string.Format(Localization.T("SyncRefused"), Rest(outcome, "Not synced:"));
        if (outcome.StartsWith("NAS unreachable", StringComparison.Ordinal))
            return Localization.T("SyncUnreachable");
        if (outcome.StartsWith("Sync to NAS failed:", StringComparison.Ordinal))
            return string.Format(Localization.T("SyncFailed"), Rest(outcome, "Sync to NAS failed:"));
        return outcome;
    }

    private async Task<string> SyncNowCoreAsync(bool headless)
    {
        // The guards run in order: no root, then a root that is not per-machine, then an
        // overridden root. Each refusal is written to stderr when headless, shown in a box
        // otherwise, and returned as the outcome.
        if (_releasesRoot is null) return "No releases root - nothing to sync.";
        if (_rootKind != RootKind.PerMachineRelease)
        {
            var msg = Localization.T("MirrorCannotPush");
            if (headless) Console.Error.WriteLine(msg);
            else UiGuard.Box(this, msg, Localization.T("AppUpdaterTitle"));
            return msg;
        }
        if (ReleasesRootOverride is not null)
        {
            var msg = Localization.T("StagingSyncDisabled");
            if (headless) Console.Error.WriteLine(msg);
            else UiGuard.Box(this, msg, Localization.T("AppUpdaterTitle"));
            return msg;
        }

        // Sync and Refresh stay disabled for the whole push so neither can start again meanwhile.
        if (!headless)
        {
            _btnSyncNow.Enabled = false;
            _btnRefresh.Enabled = false;
            _lblStatus.Text = Localization.T("SyncingWithNas");
        }
        else
        {
            Console.WriteLine("Syncing with NAS...");
        }

        // The root is captured before the await, so the push uses the value that held at the
        // start.
        var localRoot = _releasesRoot;
        string outcome;
        try
        {
            outcome = await RemoteReleasesService.SyncReleasesToNasAsync(localRoot, RemoteReleasesService.NasReleasesRoot);
            // Updated only when the push call returns without throwing, whatever outcome text it
            // returns.
            _lastNasSyncUtc = DateTime.UtcNow;
        }
        catch (Exception ex)
        {
            // An exception becomes the outcome string, so callers get a message instead of an
            // exception from the push.
            outcome = "failed - " + ex.Message;
        }

        // The form may have closed during the await. In that case no control is touched.
        if (!headless && IsDisposed) return outcome;

        if (headless)
        {
            Console.WriteLine("Sync complete.");
            Console.WriteLine("NAS: " + outcome);
            return outcome;
        }

        _lblStatus.Text = Localization.T("SyncComplete");
        // The dialog shows the translated text. The headless path prints the raw outcome instead.
        UiGuard.Box(this, "NAS: " + SyncOutcomeText(outcome), Localization.T("SyncNowResult"));
        await RefreshListAsync();
        return outcome;
    }

    /// <summary>Updates every app with an update available, showing per-app progress.</summary>
    private async Task UpdateAllAsync(IReadOnlyList<AppStatus>? only = null)
    {
        if (_releasesRoot is null) return;

        // With only given, exactly those apps are updated. Otherwise every updatable app is
        // included. The updater itself is considered only when only is null.
        var others = (only ?? [.. UpdatableStatuses()]).ToList();
        var self = only is null && SelfHasUpdate ? FindSelfStatus() : null;
        // Returns before touching any UI when there is nothing to update.
        if (others.Count == 0 && self is null) return;

        // Resolve the self-update plan first. Without a plan the self-update is left out; a plan
        // that isn't ready is reported rather than quietly dropped while every other update lands.
        if (self is not null)
        {
            var plan = await PlanSelfUpdateAsync();
            // The readiness check runs only when a plan exists. A non-null result is the message
            // to show.
            var notReady = plan is null ? null : await CheckSelfUpdateReadyAsync(plan);
            if (plan is null)
                self = null;
            else if (notReady is not null)
            {
                UiGuard.Box(this, notReady, Localization.T("SelfUpdateFailedTitle"),
                    icon: MessageBoxIcon.Warning);
                self = null;
            }
            // Checked again because the self-update may just have been dropped, which can leave
            // nothing to do.
            if (others.Count == 0 && self is null) return;
        }

        _btnUpdateAll.Enabled = false;
        SetBusy(true);
        UpdateProgressForm? progressForm = null;
        try
        {
            // The progress rows list the other apps in order, with the updater last.
            var updates = others.Select(s => (s.Entry.Id, s.Entry.DisplayName)).ToList();
            if (self is not null) updates.Add((self.Entry.Id, self.Entry.DisplayName));
            progressForm = new UpdateProgressForm(updates);
            progressForm.Show(this);
            await RunUpdateAllAsync(progressForm, others, self);
        }
        finally
        {
            // These steps run even if the batch throws: checked ids are cleared for every
            // attempted app, including failures, and progress and busy state are reset. The
            // refresh after the finally runs only on normal completion.
            foreach (var s in others) _checkedIds.Remove(s.Entry.Id);
            HideProgress();
            progressForm?.MarkFinished();
            SetBusy(false);
        }
        await RefreshListAsync();
    }

    /// <summary>
    /// Inner loop of <see cref="UpdateAllAsync"/>: resolves missing install locations, asks to
    /// close running copies, then installs the apps that share an install folder one after
    /// another, with up to three such groups running in parallel.
    /// </summary>
    private async Task RunUpdateAllAsync(UpdateProgressForm progressForm,
        List<AppStatus> others, AppStatus? self)
    {
        // This first pass runs one app at a time because it may prompt the user. Only apps that
        // get through it reach the install phase.
        var ready = new List<AppStatus>();
        foreach (var status in others)
        {
            // A missing exe with no local override asks for a location. Cancelling skips the row.
            // An accepted location is saved as an override and used for this run.
            if (status.LiveExeMissing && status.LocalOverridePath is null)
            {
                var loc = PromptForLocalInstallLocation(status);     // this PC only, never the network
                if (loc is null) { progressForm.SetSkipped(status.Entry.Id, Localization.T("SkipNoLocation")); continue; }
                LocalInstallService.SaveOverride(status.Entry.Id, loc);
                status.LocalOverridePath = loc;
            }

            var liveExe = ManifestService.ResolveLiveExePath(_releasesRoot, status);
            // The running-instance handle is disposed at the end of each loop iteration.
            using var running = UpdateService.FindRunningInstance(liveExe);
            if (running is not null)
            {
                // Any answer other than Yes skips the app. Yes closes or kills the running copy
                // before the install.
                if (UiGuard.Box(this, string.Format(Localization.T("AppIsRunningInstallConfirm"), status.Entry.DisplayName),
                              Localization.T("AppIsRunningTitle"),
                              MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                {
                    progressForm.SetSkipped(status.Entry.Id, Localization.T("SkipStillRunning"));
                    continue;
                }
                await CloseOrKillAsync(running);
            }
            ready.Add(status);
        }

        var releasesRoot = _releasesRoot!;
        // Apps are grouped by the folder of their live exe, ignoring case, so apps sharing a
        // folder install one after another. For example, C:\Apps\Tools and c:\apps\tools form one
        // group.
        var groups = ready.GroupBy(s =>
            Path.GetDirectoryName(ManifestService.ResolveLiveExePath(releasesRoot, s))!,
            StringComparer.OrdinalIgnoreCase).ToList();

        // Headline: a determinate bar over the whole batch; the per-row bars carry the detail.
        int done = 0;
        IProgress<int> batchProgress = ShowProgress();
        // Allows at most three groups at once. A group holds its slot until all of its installs
        // have finished.
        using var gate = new SemaphoreSlim(3);
        await Task.WhenAll(groups.Select(async group =>
        {
            await gate.WaitAsync();
            try
            {
                foreach (var status in group)
                {
                    var release = status.LatestRelease!;
                    var liveExe = ManifestService.ResolveLiveExePath(releasesRoot, status);
                    progressForm.SetUpdating(status.Entry.Id);
                    string? problem = null, note = null;
                    // The callback keeps the last error as the problem and the last non-error
                    // message as the note. A note marks the version as not verified.
                    if (await TryInstallWithRetryAsync(status, release, liveExe, false, true,
                            (msg, isError) => { if (isError) problem = msg; else note = msg; }))
                        progressForm.SetDone(status.Entry.Id,
                            note is null ? release.Version
                                         : release.Version + " (" + Localization.T("NotVerifiedShort") + ")");
                    else
                        progressForm.SetFailed(status.Entry.Id, problem ?? Localization.T("FailedNoDetail"));
                    // Groups finish concurrently, so the counter is incremented atomically. For
                    // example, the third of 8 completions reports 300 / 8 = 37.
                    batchProgress.Report(100 * Interlocked.Increment(ref done) / Math.Max(1, ready.Count));
                }
            }
            finally { gate.Release(); }
        }));

        // The batch bar is hidden before the self-update step.
        HideProgress();
        if (self is not null)
        {
            // The updater is handled only after every group has completed, so its own update never
            // overlaps another install.
            progressForm.SetRestarting(self.Entry.Id);
            progressForm.MarkFinished();
            await TryAutoSelfUpdateAsync();
            // Genuine failure only: if we got here the update wasn't accepted.
            progressForm.SetFailed(self.Entry.Id, Localization.T("SelfUpdateNotDone"));
        }
    }

    /// <summary>
    /// Every app but this updater itself (<see cref="SelfAppId"/>) can be chosen in the install picker.
    /// </summary>
    private bool IsChoosable(AppStatus s) =>
        !string.Equals(s.Entry.Id, SelfAppId, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Lets the user choose which apps they want on this PC, remove apps from it, and install
    /// chosen apps that are missing into a folder of their choice.
    /// </summary>
    private async Task ShowInstallPickerAsync()
    {
        if (_releasesRoot is null) return;
        // The button is re-enabled below on the no-apps and cancel paths.
        _btnInstallApps.Enabled = false;

        // All the feed's apps (this machine or not).
        var choosable = _allStatuses.Where(IsChoosable).ToList();
        // This one flag decides both whether apps missing from the feed are loaded and whether the
        // admin allowlist filters the list.
        bool adminManaged = EntitlementEditService.ListIsAdminManaged();
        // an installer can add to this PC a program that isn't available to it from the share
        if (!adminManaged &&
            OtherAppsService.FeedIsSubset(_rootKind == RootKind.PerMachineRelease))
        {
            // The wait cursor covers the load and is reset even if the load throws.
            UseWaitCursor = true;
            try { choosable.AddRange((await OtherAppsService.LoadMissingAsync(_allStatuses)).Where(IsChoosable)); }
            finally { UseWaitCursor = false; }
        }

        // an admin's allowlist pins that list to the apps the admin set up.
        if (adminManaged)
        {
            // A null allowlist leaves the list unfiltered.
            var adminList = Entitlements.AllowedAppIds;
            if (adminList is not null)
                choosable = choosable.Where(s => adminList.Contains(s.Entry.Id)).ToList();
        }

        if (choosable.Count == 0)
        {
            _btnInstallApps.Enabled = true;
            // The message differs depending on whether an admin manages the list.
            UiGuard.Box(this, adminManaged
                ? Localization.T("MainThereAreNoOther")
                : Localization.T("MainThereAreNoApps2"), Text);
            return;
        }

        // Changes are collected, then applied one by one.
        var setUpHere = Entitlements.AllowedAppIds;
        // The picker receives the choosable apps, the saved hidden and chosen sets, and the
        // allowlist, which may be null.
        using var dlg = new InstallPickerForm(choosable, HiddenAppsService.LoadHidden(),
            HiddenAppsService.LoadChosen(), setUpHere);
        if (dlg.ShowDialog(this) != DialogResult.OK)
        {
            _btnInstallApps.Enabled = true;
            return;
        }
        // The chosen and not-chosen sets are saved as soon as the picker closes with OK, before
        // any removal or install.
        HiddenAppsService.SaveChoice(dlg.Chosen.Select(s => s.Entry.Id), dlg.NotChosen.Select(s => s.Entry.Id));

        // Only chosen apps whose exe is missing are installed, and only when the picker asked to
        // install now.
        var selected = dlg.InstallNow ? dlg.Chosen.Where(s => s.LiveExeMissing).ToList() : [];

        var toRemove = dlg.ToRemove;

        var addedToThisPc = dlg.AddedToThisPc;
        var removedFromThisPc = new List<string>();

        // Removals run one at a time without a per-app prompt. A removed app is saved as not
        // chosen, and if it was on the allowlist it is queued for the entitlement write.
        foreach (var status in toRemove)
        {
            if (await DeleteAppAsync(status, promptConfirm: false))
            {
                HiddenAppsService.SaveChoice([], [status.Entry.Id]);
                if (setUpHere is not null && setUpHere.Contains(status.Entry.Id))
                    removedFromThisPc.Add(status.Entry.Id);
            }
        }

        // One write for the whole batch.
        if (addedToThisPc.Count > 0 || removedFromThisPc.Count > 0)
            _lblStatus.Text = await EntitlementEditService.ApplyAsync(
                addedToThisPc.Select(s => s.Entry.Id), removedFromThisPc);

        // With nothing to install, the list is refreshed and no folder is asked for.
        if (selected.Count == 0) { await RefreshListAsync(); return; }

        // The folder defaults to the parent of the suggested install directory, or to
        // LocalApplicationData\Apps when there is no suggestion.
        using var dialog = new FolderBrowserDialog
        {
            Description = Localization.T("ChooseBaseFolderDesc"),
            UseDescriptionForTitle = true,
            SelectedPath = LocalSelfInstallService.SuggestInstallDir() is { } remembered
                ? Path.GetDirectoryName(remembered)!
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Apps"),
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) { await RefreshListAsync(); return; }

        SetBusy(true);
        var results = new List<string>();
        try
        {
            foreach (var status in selected)
            {
                var release = status.LatestRelease;
                if (release is null)
                {
                    results.Add(string.Format(Localization.T("SkippedNoRelease"), status.Entry.DisplayName));
                    continue;
                }

                // Each app gets its own subfolder named from its sanitised name. The exe keeps the
                // file name from the manifest's live path.
                var appInstallDir = Path.Combine(dialog.SelectedPath, AppInstallLocator.SanitizeForPath(status.Entry.Name));
                Directory.CreateDirectory(appInstallDir);
                var liveExe = Path.Combine(appInstallDir, Path.GetFileName(status.Entry.LiveExePath));

                // The override is saved before the install, so ResolveLiveExePath below picks up
                // the new location.
                LocalInstallService.SaveOverride(status.Entry.Id, liveExe);
                status.LocalOverridePath = liveExe;

                var livePath = ManifestService.ResolveLiveExePath(_releasesRoot!, status);
                var ok = await TryInstallWithRetryAsync(status, release, livePath, false, false, null);
                results.Add(ok
                    ? string.Format(Localization.T("InstalledVersionResult"), status.Entry.DisplayName, release.Version)
                    : string.Format(Localization.T("FailedSeePreviousError"), status.Entry.DisplayName));
            }
        }
        finally { SetBusy(false); }
        // The summary has one line per selected app: installed, skipped or failed.
        UiGuard.Box(this, string.Join("\n", results), Localization.T("InstallAppsResults"));
        await RefreshListAsync();
    }

    /// <summary>
    /// "Verify" button: checks every app against the manifest, restores missing shortcut icons
    /// and reports the result.
    /// </summary>
    private async Task VerifyInstallsAsync()
    {
        // Nothing can be verified without a root and at least one app.
        if (_releasesRoot is null || _statuses.Count == 0)
        {
            UiGuard.Box(this, Localization.T("MainThereAreNoApps3"), Text);
            return;
        }

        // Captured as locals so the background work uses the lists that existed when it started.
        var releasesRoot = _releasesRoot;
        var statuses = _statuses;
        SetBusy(true);
        _lblStatus.Text = Localization.T("Verifying");
        List<VerificationService.VerificationOutcome> outcomes;
        List<string> repaired;
        try
        {
            // Both steps run on the thread pool, verification first and then icon repair.
            outcomes = await Task.Run(() => VerificationService.VerifyAll(releasesRoot, statuses));
            repaired = await Task.Run(() => ShortcutService.RepairMissingIcons(releasesRoot, statuses, force: true));
        }
        finally { SetBusy(false); }

        _lblStatus.Text = string.Format(Localization.T("LastChecked"), DateTime.Now.ToShortTimeString());
        var lines = outcomes.Select(o => $"{o.Status.Entry.DisplayName}: {o.Detail}").ToList();
        if (repaired.Count > 0)
            lines.Add(string.Format(Localization.T("RestoredIcons"), repaired.Count, string.Join(", ", repaired)));
        // Only Mismatch results count as problems. Other results are listed but do not change the
        // title or icon.
        var problems = outcomes.Count(o => o.Result == VerificationService.Result.Mismatch);
        UiGuard.Box(this, string.Join("\n", lines),
                   problems > 0 ? string.Format(Localization.T("ProblemsFound"), problems) : Localization.T("AllClear"),
                   icon: problems > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
    }

    /// <summary>
    /// The reporter is created here on the UI thread, so reports from the parallel install groups
    /// are posted back to it. Values are clamped to the 0 to 100 range.
    /// </summary>
    private IProgress<int> ShowProgress()
    {
        _progress.Value = 0;
        _progress.Visible = true;
        return new Progress<int>(pct => _progress.Value = Math.Clamp(pct, 0, 100));
    }

    /// <summary>
    /// Hides and zeroes the bar so the next ShowProgress starts from an empty bar.
    /// </summary>
    private void HideProgress()
    {
        _progress.Visible = false;
        _progress.Value = 0;
    }

    /// <summary>
    /// Uninstalling needs a passed preflight check and two Yes answers, the second naming the
    /// install folder. BeginUninstallAndExit returns an error message, or null, in which case the
    /// application exits.
    /// </summary>
    private void SelfUninstallClicked()
    {
        var refusal = SelfUninstallService.PreflightRefusal();
        if (refusal is not null)
        {
            UiGuard.Box(this, refusal, Localization.T("AppUpdaterTitle"),
                icon: MessageBoxIcon.Warning);
            return;
        }
        if (UiGuard.Box(this, Localization.T("ConfirmUninstallBody"), Localization.T("ConfirmUninstallTitle"),
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;

        var dir = SelfUninstallService.InstallDir();
        if (UiGuard.Box(this, string.Format(Localization.T("ConfirmUninstallFinal"), dir), Localization.T("ConfirmUninstallTitle"),
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;

        var launchError = SelfUninstallService.BeginUninstallAndExit();
        if (launchError is not null)
            UiGuard.Box(this, launchError, Localization.T("AppUpdaterTitle"),
                icon: MessageBoxIcon.Error);
        else
            Application.Exit();
    }
}
