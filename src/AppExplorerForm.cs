/*
 * Shows each app from the manifest under the releases root with its version, install state,
 * variant, running flag, last change and folder. On Load and on Refresh, LoadAppsAsync scans on a
 * worker thread. FillList then replaces _apps and rebuilds the rows in the same order, so a row
 * index maps straight into _apps. Selecting a row enables Open folder, and a double-click does the
 * same thing. The other two buttons open bug reports and the machine manager; the machine manager
 * first loads app statuses off the UI thread.
 */
namespace AppUpdater;

/// <summary>Explorateur d'applications — parcourt le Releases Root, identifie les apps gérées, affiche leur état réel.</summary>
public sealed class AppExplorerForm : Form
{
    private readonly ListView _lv;
    private readonly Button _btnOpenFolder;
    private readonly Button _btnRefresh;
    private readonly Label _lblSummary;
    private readonly string _releasesRoot;
    /// <summary>
    /// FillList replaces this list wholesale. Its order must match the ListView rows, because
    /// SelectedApp indexes it by row position.
    /// </summary>
    private List<AppExplorerService.AppInfo> _apps = new();
    /// <summary>
    /// Guards against overlapping scans: a Refresh click made while the Load scan is still running
    /// returns at once instead of starting a second scan.
    /// </summary>
    private bool _loadingApps;

    public AppExplorerForm(string releasesRoot)
    {
        _releasesRoot = releasesRoot;
        Text = Localization.T("AppExplorerTitle");
        Width = 900; Height = 600;
        MinimumSize = new Size(700, 400);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Theme.Page; ForeColor = Theme.Text;
        Font = Theme.Ui();

        var header = new Theme.Header();
        var title = new Label { Text = Localization.T("AppExplorerHeading"), AutoSize = true, Left = 16, Top = 8, ForeColor = Theme.OnAccent, BackColor = Color.Transparent, Font = Theme.Heading(14f) };
        var sub = new Label { Text = Localization.T("AppExplorerSubtitle"), AutoSize = true, Left = 18, Top = 30, ForeColor = Theme.OnAccentDim, BackColor = Color.Transparent, Font = Theme.Ui(8.5f) };
        header.Controls.Add(title); header.Controls.Add(sub);

        var toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 42, WrapContents = false, Padding = new Padding(12, 6, 12, 6), BackColor = Theme.Page };
        _btnRefresh = new Button { Text = Localization.T("Refresh") };
        Theme.Secondary(_btnRefresh, 80);
        // A scan that throws (a feed that cannot be read) is reported, not left to the message loop.
        _btnRefresh.Click += async (_, _) => await UiGuard.RunAsync(this, "ui.explorer.refresh", LoadAppsAsync);

        _btnOpenFolder = new Button { Text = Localization.T("OpenFolder") };
        Theme.Secondary(_btnOpenFolder, 100);
        _btnOpenFolder.Enabled = false;
        _btnOpenFolder.Click += (_, _) => OpenSelectedFolder();

        var btnTickets = new Button { Text = Localization.T("BugReports") };
        Theme.Secondary(btnTickets, 110);
        // Uses the override root when one is set, otherwise the default remote releases root, not
        // the _releasesRoot this form was built with. The modal form is disposed when it closes.
        btnTickets.Click += (_, _) => { using var f = new BugReportsForm(MainForm.ReleasesRootOverride ?? RemoteReleasesService.NasReleasesRoot); f.ShowDialog(this); };

        var btnMachineManager = new Button { Text = Localization.T("MmHeading") };
        Theme.Secondary(btnMachineManager, 130);
        btnMachineManager.Click += async (_, _) =>
        {
            var nasRoot = MainForm.ReleasesRootOverride ?? RemoteReleasesService.NasReleasesRoot;
            // The button stays disabled and the wait cursor shows while statuses load on a worker
            // thread, so repeated clicks cannot start parallel loads.
            btnMachineManager.Enabled = false;
            UseWaitCursor = true;
            List<AppStatus> appStatuses;
            try
            {
                appStatuses = await Task.Run(() => ManifestService.LoadAppStatuses(nasRoot, force: false));
            }
            catch (Exception ex)
            {
                // The form can be closed while the load is awaited, so no message box is shown on
                // a disposed form.
                if (!IsDisposed)
                    UiGuard.Box(this, string.Format(Localization.T("AeManifestFail"), ex.Message),
                        Localization.T("MmHeading"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                // The finally block still runs after this return and restores the button and
                // cursor.
                return;
            }
            finally
            {
                if (!IsDisposed)
                {
                    UseWaitCursor = false;
                    btnMachineManager.Enabled = true;
                }
            }

            // Checked again after finally, because closing the form during the load must not lead
            // to a dialog owned by a disposed form.
            if (IsDisposed) return;

            using var mf = new MachineManagerForm(nasRoot, appStatuses);
            mf.ShowDialog(this);
        };

        toolbar.Controls.AddRange([_btnRefresh, _btnOpenFolder, btnTickets, btnMachineManager]);

        _lv = new ListView
        {
            Dock = DockStyle.Fill,
            View = View.Details,
            FullRowSelect = true,
            GridLines = false,
            BackColor = Theme.Surface,
            ForeColor = Theme.Text,
            Font = Theme.Ui(9f),
        };
        _lv.Columns.Add(Localization.T("ColName"), 180);
        _lv.Columns.Add(Localization.T("ColVersion"), 80);
        _lv.Columns.Add(Localization.T("ColStatus"), 110);
        _lv.Columns.Add(Localization.T("ColVariant"), 70);
        _lv.Columns.Add(Localization.T("ColRunning"), 70);
        _lv.Columns.Add(Localization.T("ColLastModified"), 140);
        _lv.Columns.Add(Localization.T("ColPath"), 200);

        // Only enables the button; OpenSelectedFolder repeats its own checks, because a
        // double-click reaches it without the button.
        _lv.SelectedIndexChanged += (_, _) =>
        {
            var has = _lv.SelectedIndices.Count > 0;
            _btnOpenFolder.Enabled = has;
        };

        _lv.DoubleClick += (_, _) => OpenSelectedFolder();

        _lblSummary = new Label { Dock = DockStyle.Bottom, Height = 28, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(16, 0, 16, 0), ForeColor = Theme.TextDim, BackColor = Theme.Surface, Font = Theme.Ui(8.5f) };

        var line = new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = Theme.Line };

        // WinForms docks the last-added control first. So header sits above toolbar at the top,
        // the summary sits at the very bottom with the 1-pixel line above it, and the ListView
        // fills the rest.
        Controls.Add(_lv);
        Controls.Add(line);
        Controls.Add(_lblSummary);
        Controls.Add(toolbar);
        Controls.Add(header);

        // Unlike Refresh, a failure in the first load is only written to standard error; no dialog
        // is shown.
        Load += async (_, _) => { try { await LoadAppsAsync(); } catch (Exception ex) { Console.Error.WriteLine(ex); } };
        Theme.ApplyWindow(this);
    }

    /// <summary>
    /// Returns null when nothing is selected; when several rows are selected, only the first one
    /// counts.
    /// </summary>
    private AppExplorerService.AppInfo? SelectedApp =>
        _lv.SelectedIndices.Count > 0 ? _apps[_lv.SelectedIndices[0]] : null;

    private async Task LoadAppsAsync()
    {
        if (_loadingApps) return;
        _loadingApps = true;
        UseWaitCursor = true;
        _btnRefresh.Enabled = false;
        try
        {
            var root = _releasesRoot;
            // The running flags are computed in the same order as the scanned list, so flag i
            // belongs to app i when FillList pairs them.
            var (apps, running) = await Task.Run(() =>
            {
                var scanned = AppExplorerService.ScanAllApps(root);
                var r = scanned.Select(a => AppExplorerService.IsRunning(a.ProcessName)).ToList();
                return (scanned, r);
            });
            // The form may close while the scan runs, so no controls are touched after that.
            if (IsDisposed) return;
            FillList(apps, running);
        }
        finally
        {
            // Cleared in finally, so a scan that throws still lets later refreshes run.
            _loadingApps = false;
            if (!IsDisposed) { UseWaitCursor = false; _btnRefresh.Enabled = true; }
        }
    }

    private void FillList(List<AppExplorerService.AppInfo> apps, List<bool> runningFlags)
    {
        _apps = apps;
        _lv.BeginUpdate();
        _lv.Items.Clear();
        for (var i = 0; i < _apps.Count; i++)
        {
            var app = _apps[i];
            var installed = app.Installed ? Localization.T("Installed") : Localization.T("NotInstalled");
            // A stopped app gets an empty cell rather than a "no" text.
            var running = runningFlags[i] ? Localization.T("Yes") : "";

            var item = new ListViewItem(new[]
            {
                app.Name,
                app.Version ?? "-",
                installed,
                app.Variant,
                running,
                app.LastModified.ToString("yyyy-MM-dd HH:mm"),
                app.Directory ?? "-",
            });
            if (!app.Installed)
                item.ForeColor = Theme.TextDim;
            _lv.Items.Add(item);
        }
        _lv.EndUpdate();

        // Example: 5 apps with 3 installed gives 5, 3 and 2 to the summary format.
        var installedCount = _apps.Count(a => a.Installed);
        _lblSummary.Text = string.Format(Localization.T("AppExplorerSummary"),
            _apps.Count, installedCount, _apps.Count - installedCount);
    }

    private void OpenSelectedFolder()
    {
        var app = SelectedApp;
        // Nothing happens if no row is selected, the app has no directory, or the directory no
        // longer exists.
        if (app is not { Directory: not null }) return;
        if (!System.IO.Directory.Exists(app.Directory)) return;

        // The path is quoted so that folders with spaces reach Explorer as one argument. The
        // Process object is disposed at once, and Explorer keeps running.
        var psi = new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{app.Directory}\"")
        {
            UseShellExecute = true,
        };
        using var proc = System.Diagnostics.Process.Start(psi);
    }
}
