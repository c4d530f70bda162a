/*
 * Handles the actions a user takes on the app selected in the list: installing a picked version, a
 * full reinstall, deleting, launching, and opening the status page that launches the other tools.
 * Each button handler is an async void wrapper that hands a labelled Core task to GuardAsync.
 * Installs and deletes follow the same path: read SelectedStatus and _releasesRoot, resolve the
 * live exe, refuse or divert when that exe is this running program, confirm with the user, then
 * bracket the work with SetBusy(true/false). A successful install or delete ends with
 * RefreshListAsync. Install outcomes are recorded in _failedInstalls and ServiceHealth.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AppUpdater;

/// <summary>
/// The main window: the app's own version and a list of every app in the releases
/// folder with its update state.
/// </summary>
public sealed partial class MainForm : Form
{
    /// <summary>
    /// The app list on the main window; SelectedStatus presumably reads its selection.
    /// </summary>
    private readonly ListView _lvApps;
    /// <summary>
    /// Holds ReleaseEntry items; the install and full-reinstall paths use its SelectedItem as the
    /// target version.
    /// </summary>
    private readonly ComboBox _cmbVersions;
    /// <summary>
    /// Action buttons. OpenStatusPage reads the Enabled state and Text of the tool buttons (verify,
    /// duplicates, new apps, sync, explorer) to build its tool list.
    /// </summary>
    private readonly Button _btnInstall, _btnFullReinstall, _btnDeleteApp, _btnLaunch, _btnOpenAppFolder, _btnOpenReleaseFolder,
        _btnRefresh, _btnUpdateAll, _btnInstallApps, _btnScanDuplicates, _btnNewApps, _btnVerify, _btnSyncNow, _btnAppExplorer,
        _btnSelfUpdate, _btnSelfUninstall;
    private readonly ThemedProgressBar _progress;
    private bool _selfUpdateClickable;
    private readonly Label _lblStatus, _lblRoot;
    /// <summary>
    /// The list opens showing only apps that need an update.
    /// </summary>
    private ListFilter _filter = ListFilter.NeedUpdate;
    private TextBox _txtSearch;
    private readonly Dictionary<ListFilter, Button> _chips = new();
    private Label _lblEmpty;
    private Label _lblAppName;
    /// <summary>
    /// Each row pairs a status with optional installed and release sizes, in kilobytes going by the
    /// names.
    /// </summary>
    private List<(AppStatus Status, long? InstalledKb, long? ReleaseKb)>? _rows;
    private List<AppStatus>? _shown;              // The filter list → list row order.
    private Dictionary<string, string> _skipped = [];
    // App ids checked for the update batch, independent of list selection.
    private readonly HashSet<string> _checkedIds = [];
    // True while the list is repopulating.
    private bool _rebuilding;
    private Button _btnUpdateSelected, _btnSkip;
    private Panel _cmdBarPanel, _listHostPanel, _detailPanel;
    private TrayService _tray;
    private System.Windows.Forms.Timer _backgroundCheck;
    private Panel _sidebarPanel;
    private bool _compact;
    private Button _btnSelectUpdates, _btnSelectNone;
    private string? _releasesRoot;
    private List<AppStatus>? _statuses;
    private List<AppStatus>? _allStatuses;
    /// <summary>
    /// Startup state kept apart from the list itself.
    /// </summary>
    private bool _nasReachable, _hasShownStartupNotice;
    // Apps whose last install/update ended in failure.
    private readonly HashSet<string> _failedInstalls = [];
    private RootKind _rootKind;
    private DateTime _lastRefreshUtc;
    private DateTime _lastNasSyncUtc;
    private DateTime _lastMachineStatusUtc;
    private DateTime _lastSupportReportUtc;
    private System.Windows.Forms.Timer _supportTimer;
    private bool _supportBusy;
    private Form? _supportBanner;
    /// <summary>
    /// When set, OpenStatusPage disables the remote PCs and remote support tools, and
    /// InstallSelectedCore passes it to the self-update handoff.
    /// </summary>
    public static string? ReleasesRootOverride;
    public static string? IdentityOverride;
    /// <summary>
    /// The id this updater uses for itself among the apps it manages.
    /// </summary>
    private const string SelfAppId = "appupdater";
    private ReleaseEntry? _selfPinRelease;
    /// <summary>
    /// Starts when the form is constructed, so it measures time since the window was created.
    /// </summary>
    private readonly Stopwatch _openClock = Stopwatch.StartNew();
    private bool _hasShownNewAppNotice;
    private bool _trimmedWhileMinimized;
    private bool _mcpBusy;
    private List<string>? _missingReleaseFiles;
    /// <summary>
    /// While true, install, delete and the status-page tools refuse to start. SetBusy sets it
    /// around installs and deletes.
    /// </summary>
    private bool _busy;
    private System.Windows.Forms.Timer _mcpTimer;
    private int _mcpTicks;

    /// <summary>Ask before installing an older version over a newer one.</summary>
    private bool ConfirmRollBack(string appName, string version, string verb)
    {
        // Upper-cases only the first character, e.g. "roll back" becomes "Roll back". The verb
        // must be non-empty, or verb[0] throws. The method returns true only when the user picks
        // Yes.
        var capitalisedVerb = char.ToUpper(verb[0]) + verb.Substring(1);
        return UiGuard.Box(this,
            string.Format(Localization.T("ConfirmUpdateBody"), capitalisedVerb, appName, version),
            Localization.T("ConfirmTitle"), MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.Yes;
    }

    /// <summary>Install <see cref="SelectedStatus"/> at the version picked in the drop-down.</summary>
    private async void InstallSelected()
    {
        // The label names this action to GuardAsync; the real work is in InstallSelectedCore.
        await GuardAsync("ui.install", InstallSelectedCore);
    }

    internal async Task InstallSelectedCore()
    {
        // Returns before touching the button, so a click made during another operation changes
        // nothing.
        if (_busy) return;
        var status = SelectedStatus;
        if (status is null || _releasesRoot is null) return;
        // No version is picked in the drop-down, so there is nothing to install.
        if (_cmbVersions.SelectedItem is not ReleaseEntry release) return;
        _btnInstall.Enabled = false;

        // We don't know where this machine keeps that app — ask before the install.
        if (status.LiveExeMissing && status.LocalOverridePath is null)
        {
            // When the user cancels the folder dialog, the button is re-enabled and nothing is
            // installed.
            var chosenPath = PromptForLocalInstallLocation(status);
            if (chosenPath is null) { _btnInstall.Enabled = true; return; }
            // The chosen path is saved persistently and also set on the in-memory status before
            // the live path is resolved from that status.
            LocalInstallService.SaveOverride(status.Entry.Id, chosenPath);
            status.LocalOverridePath = chosenPath;
        }
        var livePath = ManifestService.ResolveLiveExePath(_releasesRoot, status);

        // A rollback is assumed only when both versions parse. For example, target 1.2.0 over
        // installed 1.3.0 is a rollback and asks first; an unparseable installed version is
        // treated as a plain install with no prompt.
        var target = VersionUtil.TryParse(release.Version);
        var current = VersionUtil.TryParse(status.InstalledVersion);
        var isRollback = target is not null && current is not null && target < current;
        var verb = isRollback ? Localization.T("VerbRollBack") : Localization.T("VerbInstall");

        // Installing over this very running exe goes through the self-update path.
        if (UpdateService.WouldOverwriteRunningSelf(livePath))
        {
            // Self-updates get the same rollback confirmation as the normal path, asked before
            // anything is fetched.
            if (isRollback && !ConfirmRollBack(status.Entry.DisplayName, release.Version, verb)) { _btnInstall.Enabled = true; return; }
            // Fetch the release file now if it isn't on hand, so the update never finds it missing.
            if (await EnsureReleaseFileAvailableAsync(status, release) is { } notFound)
            {
                UiGuard.Box(this, string.Format(Localization.T("CouldntGetReleaseFileV"), release.Version, notFound), Localization.T("AppUpdaterTitle"), MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1); _btnInstall.Enabled = true; return;
            }
            // The folder holding the release file: the downloaded source root if one was set,
            // otherwise the app's releases folder.
            var releaseDir = Path.GetDirectoryName(Path.Combine(release.SourceRoot ?? status.ReleasesRootDir, release.File));
            // A non-null return is an error message to show. Null means the handoff has started
            // and this process should exit.
            if (SelfUpdateService.BeginSelfUpdateAndExit(status, release, releaseDir, livePath, ReleasesRootOverride) is { } selfError)
            {
                UiGuard.Box(this, selfError, Localization.T("AppUpdaterTitle"), MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1); _btnInstall.Enabled = true; return;
            }
            System.Windows.Forms.Application.Exit();
            return;
        }

        if (isRollback && !ConfirmRollBack(status.Entry.DisplayName, release.Version, verb)) { _btnInstall.Enabled = true; return; }

        // SetBusy brackets the install. On failure the method stops without refreshing, since
        // TryInstallWithRetryAsync has already recorded the outcome.
        SetBusy(true);
        var ok = await TryInstallWithRetryAsync(status, release, livePath);
        SetBusy(false);
        if (!ok) return;

        await RefreshListAsync();
        // Prepended after the refresh so that it comes before the status text the refresh wrote.
        _lblStatus.Text = string.Format(Localization.T("NowOnVersion"), status.Entry.DisplayName, release.Version) + "  |  " + _lblStatus.Text;
    }

    /// <summary>"Reinstall from scratch…" — install a fresh copy of <see cref="SelectedStatus"/>
    /// at the version picked in the drop-down.</summary>
    private async void FullReinstallSelected()
    {
        // The label names this action to GuardAsync; the work is in FullReinstallSelectedCore.
        await GuardAsync("ui.fullreinstall", FullReinstallSelectedCore);
    }

    private async Task FullReinstallSelectedCore()
    {
        var status = SelectedStatus; if (status is null || _releasesRoot is null) return;
        // A full reinstall needs an existing install; apps not on this machine go through the
        // normal install instead.
        if (status.LiveExeMissing || status.InstalledVersion is null) return;
        var release = _cmbVersions.SelectedItem as ReleaseEntry; if (release is null) return;
        _btnFullReinstall.Enabled = false;

        var livePath = ManifestService.ResolveLiveExePath(_releasesRoot, status);
        // This program cannot replace itself from scratch, so the running self is refused here,
        // unlike the self-update path in InstallSelectedCore.
        if (UpdateService.WouldOverwriteRunningSelf(livePath))
        {
            UiGuard.Box(this, Localization.T("CantFullReinstallSelf"), Localization.T("AppUpdaterTitle"), MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
            _btnFullReinstall.Enabled = true;
            return;
        }

        // The default button is Yes (Button1), so pressing Enter confirms.
        var confirm = UiGuard.Box(this,
            string.Format(Localization.T("ConfirmFullReinstallBody"), status.Entry.DisplayName, release.Version),
            Localization.T("ConfirmFullReinstallTitle"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
        if (confirm != DialogResult.Yes) { _btnFullReinstall.Enabled = true; return; }

        SetBusy(true);
        // The same install path as a normal install, with fullReinstall set.
        var ok = await TryInstallWithRetryAsync(status, release, livePath, fullReinstall: true);
        SetBusy(false);
        if (!ok) return;

        // The confirmation is shown before the refresh, so the user sees it while the list still
        // shows the old state.
        UiGuard.Box(this, string.Format(Localization.T("FullyReinstalledAt"), status.Entry.DisplayName, release.Version), Localization.T("AppUpdaterTitle"), MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
        await RefreshListAsync();
    }

    /// <summary>Delete <see cref="SelectedStatus"/> off this machine — the live program, plus (per a dialog) other
    /// installed copies and its settings/profile data.</summary>
    private async void DeleteAppSelected()
    {
        await GuardAsync("ui.delete", DeleteAppSelectedCore);
    }

    private async Task DeleteAppSelectedCore()
    {
        var status = SelectedStatus; if (status is null || _releasesRoot is null) return;
        // Nothing here is installed — deleting wants one.
        if (status.LiveExeMissing || status.InstalledVersion is null) return;
        _btnDeleteApp.Enabled = false;
        try
        {
            // keepInList true makes DeleteAppAsync unhide the app, so it stays listed as not
            // installed. The list refreshes only when the delete reports success.
            if (await DeleteAppAsync(status, keepInList: true)) await RefreshListAsync();
        }
        finally
        {
            // Recomputed from the current selection instead of just being set back to true,
            // because the selection may have changed during the dialogs and refresh. The
            // IsDisposed check covers the form closing during an await.
            if (!IsDisposed) _btnDeleteApp.Enabled = !_busy && SelectedStatus is { LiveExeMissing: false, InstalledVersion: not null };
        }
    }

    /// Delete one app off this machine: the live program, plus (per a dialog) other installed copies and its
    /// settings/profile data. Returns true when the app is gone. <paramref name="keepInList"/> unhides the app
    /// again so it stays in the list. <paramref name="promptConfirm"/> false removes only the live program, without the dialog.
    private async Task<bool> DeleteAppAsync(AppStatus status, bool keepInList = false, bool promptConfirm = true)
    {
        // Returns false for every case in which nothing was deleted, so callers can skip their
        // refresh.
        if (_releasesRoot is null || _busy) return false;

        var livePath = ManifestService.ResolveLiveExePath(_releasesRoot, status);
        // Deleting the running updater's own exe is refused outright.
        if (UpdateService.WouldOverwriteRunningSelf(livePath))
        {
            UiGuard.Box(this, Localization.T("CantDeleteSelf"), Localization.T("AppUpdaterTitle"), MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
            return false;
        }

        // Copied into a local so the background lambda uses this call's root even if the field
        // changes meanwhile.
        var releasesRoot = _releasesRoot;
        // The plan is built on a pool thread; its result feeds both the confirmation dialog and
        // the delete itself.
        var plan = await Task.Run(() => UpdateService.PlanDelete(releasesRoot, status, _allStatuses));
        // With promptConfirm false, both flags stay false, so only the live program is removed.
        // The using below is the body of the if, so the dialog is created only when prompting.
        bool alsoOthers = false, alsoSettings = false;
        if (promptConfirm)
        using (var confirm = new DeleteConfirmForm(status.Entry.DisplayName, plan))
        {
            if (confirm.ShowDialog(this) != DialogResult.OK) return false;
            alsoOthers = confirm.AlsoOtherCopies;
            alsoSettings = confirm.AlsoSettings;
        }

        SetBusy(true);
        List<string>? cleaned;
        try { cleaned = await TryDeleteWithRetryAsync(status, livePath, plan, alsoOthers, alsoSettings); }
        finally { SetBusy(false); }
        // Null means TryDeleteWithRetryAsync failed or was cancelled and has already shown its
        // message.
        if (cleaned is null)
        {
            // The live copy is gone even though the delete didn't finish: finish up and say so.
            if (!File.Exists(plan.LivePath))
            {
                UpdateService.FinishDelete(plan);
                UiGuard.Box(this, string.Format(Localization.T("DelPartial"), Path.GetDirectoryName(plan.LivePath)), Localization.T("AppUpdaterTitle"), MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                return true;
            }
            return false;
        }

        if (keepInList) // Keep the app in the list.
            HiddenAppsService.Unhide(status.Entry.Id);
        var doneMessage = string.Format(Localization.T("WasDeleted"), status.Entry.DisplayName);
        // Cleanup problems are listed one per line under the done message. For example, two
        // leftover paths give two lines and switch the icon to Warning.
        if (cleaned.Count > 0) doneMessage += "\n\n" + string.Format(Localization.T("DelProblems"), string.Join("\n", cleaned));
        UiGuard.Box(this, doneMessage, Localization.T("AppUpdaterTitle"), MessageBoxButtons.OK,
            cleaned.Count > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
        return true;
    }

    /// <summary>
    /// Tries the delete once. On an IOException it looks for a running copy of the live exe; if one
    /// is found and the user agrees, it closes or kills that copy and retries once. Every failure
    /// or cancel shows its own message and returns null; success returns the list of cleanup
    /// problems.
    /// </summary>
    private async Task<List<string>?> TryDeleteWithRetryAsync(AppStatus status, string livePath, UpdateService.DeletePlan plan, bool alsoOthers, bool alsoSettings)
    {
        try
        {
            return UpdateService.DeleteApp(plan, alsoOthers, alsoSettings);
        }
        catch (IOException)
        {
            // The returned process handle is disposed when this catch block ends.
            using var running = UpdateService.FindRunningInstance(livePath);
            if (running is null)
            {
                // The file is locked but no running copy of the exe was found, so there is nothing
                // to close; the delete gives up.
                UiGuard.Box(this, Localization.T("InUseCouldNotRemove"), Localization.T("AppUpdaterTitle"), MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                return null;
            }
            if (UiGuard.Box(
                    this, string.Format(Localization.T("AppIsRunningDeleteConfirm"), status.Entry.DisplayName),
                    Localization.T("AppIsRunningTitle"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1)
                != DialogResult.Yes)
                return null;

            // The retry waits until the running copy has been closed or killed.
            await CloseOrKillAsync(running);
            try
            {
                return UpdateService.DeleteApp(plan, alsoOthers, alsoSettings);
            }
            catch (OperationCanceledException)
            {
                UiGuard.Box(this, Localization.T("DelCancelled"), Localization.T("AppUpdaterTitle"), MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
                return null;
            }
            catch (Exception retryEx)
            {
                UiGuard.Box(this, string.Format(Localization.T("DeleteFailedAfterClose"), retryEx.Message), Localization.T("AppUpdaterTitle"), MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                return null;
            }
        }
        catch (OperationCanceledException)
        {
            // Cancelled on purpose.
            UiGuard.Box(this, Localization.T("DelCancelled"), Localization.T("AppUpdaterTitle"), MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
            return null;
        }
        catch (Exception ex)
        {
            UiGuard.Box(this, string.Format(Localization.T("DeleteFailed"), ex.Message), Localization.T("AppUpdaterTitle"), MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
            return null;
        }
    }

    /// <summary>Update every app that has a newer version available.</summary>
    private async void UpdateAllAvailable()
    {
        // The lambda runs UpdateAllAsync with its default arguments.
        await GuardAsync("ui.updateall", () => UpdateAllAsync());
    }

    /// <summary>Open the status page and run whichever tool was chosen there.</summary>
    private void OpenStatusPage(StatusPage page = StatusPage.Status)
    {
        // Maps each tool id to the button it mirrors and the action it runs. The panel only
        // returns an id, and that id is looked up here again after the dialog closes.
        var byId = new Dictionary<string, (Button Btn, Func<Task> Run)>
        {
            ["verify"] = (_btnVerify, VerifyInstallsAsync),
            ["duplicates"] = (_btnScanDuplicates, ScanForDuplicatesAsync),
            ["newapps"] = (_btnNewApps, ScanForNewAppsAsync),
            ["sync"] = (_btnSyncNow, () => SyncNowAsync(false)),
            ["explorer"] = (_btnAppExplorer, () => { if (_releasesRoot is not null) using (var explorer = new AppExplorerForm(_releasesRoot)) explorer.ShowDialog(this); return Task.CompletedTask; }),
        };
        // The app explorer is offered only when the releases root is a local dev drive.
        bool localDrive = _rootKind == RootKind.LocalDev;
        if (!localDrive) byId.Remove("explorer");
        // A tool is enabled only when its button is enabled, nothing is busy and a releases root
        // is known.
        var tools = byId.Select(kv => new StatusTool(kv.Key, kv.Value.Btn.Text, kv.Value.Btn.Enabled && !_busy && _releasesRoot is not null)).ToList();
        // Remote PCs needs a local dev root. Both remote tools are disabled when a releases-root
        // override is in effect.
        if (localDrive)
            tools.Add(new StatusTool("remotepcs", Localization.IsFrench ? "PC à distance…" : "Remote PCs…",
                ReleasesRootOverride is null));
        tools.Add(new StatusTool("support", Localization.IsFrench ? "Assistance à distance…" : "Remote support…",
            ReleasesRootOverride is null));
        // Where apps install on this machine.
        tools.Add(new StatusTool("location", Localization.IsFrench ? "Disque d'installation…" : "Install drive…",
            InstallLocationService.CanChoose(out _) && !_busy));
        string? chosen;
        // The panel is disposed before the chosen tool runs, so every tool runs after the status
        // page has closed.
        using (var panel = new SelfStatusForm(FindSelfStatus(), _allStatuses, _releasesRoot, tools, page))
        {
            panel.ShowDialog(this);
            chosen = panel.ChosenTool;
        }
        // Remote PCs opens the admin window.
        if (chosen == "remotepcs")
        {
            // Admin mode is the same local-dev test that made this tool visible.
            using var form = new RemotePcsForm(RemoteReleasesService.NasReleasesRoot, isAdmin: _rootKind == RootKind.LocalDev);
            form.SetContext(() => _allStatuses, _releasesRoot ?? "");
            form.ShowDialog(this);
            return;
        }
        if (chosen == "support") { ShowSupportSettings(); return; }
        if (chosen == "location")
        {
            // Busy is checked again because the state may have changed while the panel was open.
            // The app exits after an accepted change of install drive.
            if (!_busy && InstallLocationService.Ask(this)) System.Windows.Forms.Application.Exit();
            return;
        }
        // The button and busy checks are repeated at the moment of choosing. The tool runs without
        // being awaited; RunToolAsync turns its errors into a message box.
        if (chosen is not null && byId.TryGetValue(chosen, out var tool) && tool.Btn.Enabled && !_busy)
            _ = RunToolAsync(tool.Run);
    }

    /// <summary>Open the release notes.</summary>
    private void OpenReleaseNotes()
    {
        using var panel = new ReleaseNotesForm(_allStatuses, FindSelfStatus(), WhatsNewDir());
        panel.ShowDialog(this);
    }

    private async Task RunToolAsync(Func<Task> run)
    {
        // Any exception from the tool is shown as its message, so the discarded task in
        // OpenStatusPage never carries an error.
        try { await run(); }
        catch (Exception ex) { UiGuard.Box(this, ex.Message, Localization.T("AppUpdaterTitle"), MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1); }
    }

    /// <summary>Make sure the release file is on hand, fetching it from GitHub when it isn't and
    /// that source is set up. Returns null when it's ready, otherwise why it isn't.</summary>
    internal static async Task<string?> EnsureReleaseFileAvailableAsync(AppStatus status, ReleaseEntry release)
    {
        // The expected location is the release's source root when set, otherwise the app's
        // releases folder.
        var sourcePath = Path.Combine(release.SourceRoot ?? status.ReleasesRootDir, release.File);
        // The existence check runs on a pool thread; a file that is already there returns null at
        // once.
        if (await Task.Run(() => File.Exists(sourcePath))) return null;

        var notHere = string.Format(Localization.T("ReleaseFileNotFoundHere"), sourcePath);
        // Without a GitHub source, the only answer is where the file was looked for.
        if (!ReleaseSources.GitHubConfigured) return notHere;

        var (downloaded, error) = await ReleaseSources.DownloadReleaseAsync(status.Entry.Id, release);
        if (downloaded is null)
        {
            // A failed download is logged in ServiceHealth, and the GitHub error is appended to
            // the not-found text.
            ServiceHealth.Broken("source.github.install", $"{status.Entry.DisplayName} {release.Version}: {error}");
            return notHere + "\n\nGitHub: " + error;
        }
        var sourceRoot = ReleaseSources.SourceRootFor(downloaded, release.File);
        if (sourceRoot is null) return notHere + "\n\nGitHub: unexpected file layout for " + release.File + ".";

        // Changes the shared release object, so later path building in the install, such as
        // releaseDir in InstallSelectedCore, points at the downloaded copy.
        release.SourceRoot = sourceRoot;
        ServiceHealth.Ok("source.github.install", $"{status.Entry.DisplayName} {release.Version} came from GitHub");
        return null;
    }

    private void ShowInstallWarning(string? warning)
    {
        // A null or empty warning shows no dialog.
        if (string.IsNullOrEmpty(warning)) return;
        UiGuard.Box(this, warning, Localization.T("InstallNotVerifiedTitle"), MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
    }

    /// <summary>Install one release, recording the outcome so failures stay visible in the Status panel.</summary>
    private async Task<bool> TryInstallWithRetryAsync(AppStatus status, ReleaseEntry release, string livePath, bool fullReinstall = false, bool inBatch = false, Action<string, bool>? batchReport = null)
    {
        // Success clears the app from _failedInstalls and failure adds it. Either way the last
        // outcome is also written to ServiceHealth under "install".
        var ok = await TryInstallWithRetryCoreAsync(status, release, livePath, fullReinstall, inBatch, batchReport);
        if (ok)
        {
            _failedInstalls.Remove(status.Entry.Id);
            ServiceHealth.Ok("install", $"{status.Entry.DisplayName} {release.Version}");
        }
        else
        {
            _failedInstalls.Add(status.Entry.Id);
            ServiceHealth.Broken("install", $"{status.Entry.DisplayName} {release.Version} failed");
        }
        return ok;
    }

    /// <summary>Ask where to install an app this machine doesn't have yet; returns the live exe path, or null when cancelled.</summary>
    private string? PromptForLocalInstallLocation(AppStatus status)
    {
        // The dialog opens at the app's default folder if it exists. Otherwise it opens at the
        // parent of the suggested self-install directory, or at LocalApplicationData when there is
        // no suggestion.
        var defaultDir = AppInstallLocator.DefaultInstallDir(status.Entry);
        using var dialog = new FolderBrowserDialog
        {
            Description = string.Format(Localization.T("ChooseInstallLocationDesc"), status.Entry.DisplayName),
            UseDescriptionForTitle = true,
        };
        if (Directory.Exists(defaultDir))
            dialog.SelectedPath = defaultDir;
        else
        {
            var suggested = LocalSelfInstallService.SuggestInstallDir();
            dialog.SelectedPath = suggested is not null
                ? Path.GetDirectoryName(suggested)
                : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        }

        if (dialog.ShowDialog(this) != DialogResult.OK) return null;
        // The result is the chosen folder plus a sanitised app name plus the exe's file name. For
        // example, picking D:\Apps puts the exe in a subfolder of D:\Apps named after the app.
        var exeName = Path.GetFileName(status.Entry.LiveExePath);
        var appDir = Path.Combine(dialog.SelectedPath, AppInstallLocator.SanitizeForPath(status.Entry.Name));
        // The folder is created here, before any install runs, so it exists even if the install
        // later fails.
        Directory.CreateDirectory(appDir);
        return Path.Combine(appDir, exeName);
    }

    private void LaunchSelectedApp()
    {
        var status = SelectedStatus;
        if (status is null || _releasesRoot is null) return;
        var livePath = ManifestService.ResolveLiveExePath(_releasesRoot, status);
        // An app with no live exe on this machine cannot be launched, so the user is told instead.
        if (!File.Exists(livePath))
        {
            UiGuard.Box(this, Localization.T("NoLiveExeYet"), Localization.T("AppUpdaterTitle"), MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
            return;
        }
        try
        {
            // The shell starts the exe, and the returned Process handle is disposed immediately
            // without waiting for the app.
            using (Process.Start(new ProcessStartInfo(livePath) { UseShellExecute = true })) { }
        }
        catch (Win32Exception ex)
        {
            UiGuard.Box(this, string.Format(Localization.T("LaunchFailed"), status.Entry.DisplayName, ex.Message), Localization.T("AppUpdaterTitle"), MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
        }
    }
}
