/*
 * Builds the whole updater window in code. It sizes the form to the screen's work area, then
 * assembles the command row, filter chips, app list, detail column, header, sidebar and the
 * status, progress and footer strip, and docks them onto the form. Most buttons pass their work to
 * GuardAsync with a tag string. List state lives in fields such as _filter, _checkedIds and
 * _rebuilding, which RebuildList and the list's event handlers share. Data-backed controls start
 * disabled, and Load does pad setup, layout mode, the tray, a half-hourly background check and
 * finally InitializeAsync.
 */
using System.Text.Json;
using Microsoft.VisualBasic;
using Obbetec.Pad;
using Microsoft.Win32;
namespace AppUpdater;

/// <summary>Main updater screen for browsing, updating, and launching ObbeTec apps.</summary>
public sealed partial class MainForm : Form
{
    public MainForm()
    {
        // Precedence for the title: IdentityOverride wins outright. Otherwise a
        // ReleasesRootOverride gives a staging title with the root in brackets. Otherwise the
        // plain name is used.
        Text = IdentityOverride is not null ? IdentityOverride
            : ReleasesRootOverride is not null ? $"App Updater [STAGING: {ReleasesRootOverride}]" : "App Updater";
        // Open sized to the current screen rather than the design dimensions:
        // a MinimumSize larger than the work area would push the title bar off
        // the visible area.
        var work = Screen.FromPoint(Cursor.Position).WorkingArea;
        // Test hook: a forced work area stands in for a small display so size
        // tests are reproducible.
        var workOverride = Environment.GetEnvironmentVariable("APPUPDATER_TEST_WORKAREA");
        // The override must split on 'x' into exactly two integers. "1024x600" gives a 1024 by 600
        // rectangle at the origin, while "1024x600x2" or "wide" leaves the real work area in
        // place.
        if (workOverride is not null && workOverride.Split('x') is [var tw, var th]
            && int.TryParse(tw, out var ow) && int.TryParse(th, out var oh))
            work = new Rectangle(0, 0, ow, oh);
        // Each dimension takes the smaller of the design size and the work area. On a 1280-wide
        // work area, Width becomes 1280 whenever Theme.Px(1360) exceeds it.
        Width = Math.Min(Theme.Px(1360), work.Width);
        Height = Math.Min(Theme.Px(720), work.Height);
        // The minimum width sits just under the default width, so on a large screen the window
        // barely narrows. The minimum height leaves room to shrink from the default.
        MinimumSize = new Size(Math.Min(Theme.Px(1350), work.Width), Math.Min(Theme.Px(560), work.Height));
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Theme.Page;
        Font = Theme.Ui(9f);
        // The controller settings load before any panel builds.
        PadUi.SetMode(ControllerSetting.Load());

        // The app's own .exe icon on the title bar and taskbar, instead of the
        // default WinForms one.
        try { if (!string.IsNullOrEmpty(Environment.ProcessPath)) Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath) ?? Icon; }
        catch (Exception ex) { Console.Error.WriteLine("form icon: " + ex.Message); }

        // Runs after Width, Height and MinimumSize are set, so it works from the clamped values.
        Theme.FitToWorkArea(this);

        // Docks to the bottom of the header, not the form, since it is added to the header below.
        // AutoEllipsis trims a long root path instead of wrapping it.
        _lblRoot = new Label
        {
            Dock = DockStyle.Bottom, Height = Theme.Px(22),
            TextAlign = ContentAlignment.MiddleLeft, ForeColor = Theme.OnAccentDim, BackColor = Color.Transparent,
            Font = Theme.Ui(8.25f), Padding = new Padding(16, 0, 16, 0), AutoEllipsis = true
        };

        _btnRefresh = new Button { Text = Localization.T("CheckForUpdates") };
        Theme.Secondary(_btnRefresh, 142);
        // Starts disabled and is enabled only by later code; its enabled state also gates the
        // background timer set up in Load.
        _btnRefresh.Click += async (_, _) => await GuardAsync("ui.refresh", async () =>
        {
            // Fresh on purpose: a live latest.json can change without anyone
            // restarting this updater.
            LookupCache.ClearAllMisses();
            await RefreshListAsync();
        });

        // Primary action for the whole app: apply every available update.
        _btnUpdateAll = new Button { Text = Localization.T("UpdateAll") };
        Theme.Primary(_btnUpdateAll, 138);
        // Calls UpdateAllAvailable directly rather than through GuardAsync, unlike the
        // neighbouring buttons.
        _btnUpdateAll.Click += (_, _) => UpdateAllAvailable();

        _btnInstallApps = new Button { Text = Localization.T("ChooseMyApps") };
        Theme.Secondary(_btnInstallApps, 138);
        // Restyled as a nav button further down and placed in the sidebar rather than in the
        // command row.
        _btnInstallApps.Click += async (_, _) => await GuardAsync("ui.picker", ShowInstallPickerAsync);

        _btnScanDuplicates = new Button { Text = Localization.T("ScanForDuplicates") };
        Theme.Secondary(_btnScanDuplicates, 156);
        _btnScanDuplicates.Click += async (_, _) => await GuardAsync("ui.duplicates", ScanForDuplicatesAsync);

        _btnNewApps = new Button { Text = Localization.T("ScanForNewApps") };
        Theme.Secondary(_btnNewApps, 152);
        _btnNewApps.Click += async (_, _) => await GuardAsync("ui.newapps", ScanForNewAppsAsync);

        _btnVerify = new Button { Text = Localization.T("VerifyInstalls") };
        Theme.Secondary(_btnVerify, 124);
        _btnVerify.Click += async (_, _) => await GuardAsync("ui.verify", VerifyInstallsAsync);

        _btnSyncNow = new Button { Text = Localization.T("SyncNow") };
        Theme.Secondary(_btnSyncNow, 110);
        // Wrapped in a lambda because SyncNowAsync takes an argument; the other handlers pass the
        // method group.
        _btnSyncNow.Click += async (_, _) => await GuardAsync("ui.sync", () => SyncNowAsync(false));

        _btnAppExplorer = new Button { Text = Localization.T("AppExplorer") };
        Theme.Secondary(_btnAppExplorer, 110);
        _btnAppExplorer.Click += (_, _) =>
        {
            // Does nothing until a releases root is known. The using block disposes the modal
            // dialog once ShowDialog returns.
            if (_releasesRoot is not null)
                using (var dialog = new AppExplorerForm(_releasesRoot)) dialog.ShowDialog(this);
        };

        _txtSearch = new TextBox
        {
            PlaceholderText = Localization.T("SearchApps"), BorderStyle = BorderStyle.FixedSingle,
            Anchor = AnchorStyles.Left | AnchorStyles.Right, MinimumSize = new Size(Theme.Px(120), 0), MaximumSize = new Size(Theme.Px(360), 0),
            BackColor = Theme.Surface, ForeColor = Theme.Text, Font = Theme.Ui(10f),
            Margin = new Padding(0, 3, 12, 0)
        };
        // Every keystroke rebuilds the list, passing the selected id (or null when nothing is
        // selected) so the selection can be put back.
        _txtSearch.TextChanged += (_, _) => RebuildList(SelectedStatus?.Entry.Id);

        // WrapContents false keeps all chips on one row even when the form is narrow.
        var filterBar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, WrapContents = false, BackColor = Color.Transparent
        };
        filterBar.Height = Theme.Px(44);
        filterBar.Padding = new Padding(0, 8, 0, 0);
        // All | Updates | Not installed | Problems, then the selection chips.
        foreach (var filter in new[] { ListFilter.All, ListFilter.Updates, ListFilter.NotInstalled, ListFilter.Problems })
        {
            var chip = new Button();
            Theme.Chip(chip, false);
            // Each iteration's filter is a fresh variable, so every chip's lambda keeps its own
            // value. A chip click rebuilds without passing the selected id, unlike the search and
            // check actions.
            chip.Click += (_, _) => { _filter = filter; UpdateChipStyles(); RebuildList(); };
            // The chip gets no Text here; _chips is the lookup that lets chip styling and counting
            // reach each filter's button.
            _chips[filter] = chip;
            filterBar.Controls.Add(chip);
        }
        _btnSelectUpdates = new Button { Text = Localization.T("SelectAllUpdates") };
        Theme.Chip(_btnSelectUpdates, false);
        _btnSelectUpdates.Margin = new Padding(16, 1, 8, 0); // hangs away from the chips
        _btnSelectUpdates.Click += (_, _) =>
        {
            // Clearing first makes this a replace, not a merge. If app A (no update) and app B
            // (update) were checked, afterwards only B and the other updatable apps stay checked.
            _checkedIds.Clear();
            foreach (var s in UpdatableStatuses()) _checkedIds.Add(s.Entry.Id);
            RebuildList(SelectedStatus?.Entry.Id);
        };
        _btnSelectNone = new Button { Text = Localization.T("ClearChecks") };
        Theme.Chip(_btnSelectNone, false);
        _btnSelectNone.Click += (_, _) => { _checkedIds.Clear(); RebuildList(SelectedStatus?.Entry.Id); };
        filterBar.Controls.Add(_btnSelectUpdates);
        filterBar.Controls.Add(_btnSelectNone);

        // The command bar: the search box and the action buttons on one row,
        // the filter chips on another.
        var commandButtons = new FlowLayoutPanel
        {
            Dock = DockStyle.Right, FlowDirection = FlowDirection.RightToLeft, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, BackColor = Color.Transparent
        };
        // Under right-to-left flow, the left margin is the gap toward the next button.
        _btnRefresh.Margin = new Padding(8, 0, 0, 0);
        _btnUpdateAll.Margin = new Padding(8, 0, 0, 0);
        // Update selected button, hidden until needed.
        _btnUpdateSelected = new Button { Text = Localization.T("UpdateSelected"), Visible = false };
        Theme.Secondary(_btnUpdateSelected, 150);
        _btnUpdateSelected.Margin = new Padding(8, 0, 0, 0);
        // CheckedUpdatable is evaluated at click time, so it reflects the checks as they stand
        // then.
        _btnUpdateSelected.Click += async (_, _) => await GuardAsync("ui.update", () => UpdateAllAsync(CheckedUpdatable()));
        // Right-to-left flow puts the first one added at the far right: Update all, then Update
        // selected, then Refresh leftmost.
        commandButtons.Controls.Add(_btnUpdateAll);
        commandButtons.Controls.Add(_btnUpdateSelected);
        commandButtons.Controls.Add(_btnRefresh);

        var commandRow = new TableLayoutPanel
        {
            Dock = DockStyle.Top, Height = Theme.Px(38), ColumnCount = 2, RowCount = 1,
            BackColor = Color.Transparent
        };
        // The percent column takes whatever the auto-sized button column leaves. The search box
        // stretches into it but stays within its 120 to 360 px limits.
        commandRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        commandRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        // The search box takes the left column; the buttons the right one.
        commandButtons.Dock = DockStyle.Fill;
        commandRow.Controls.Add(_txtSearch, 0, 0);
        commandRow.Controls.Add(commandButtons, 1, 0);

        var commandBar = new Panel
        {
            Dock = DockStyle.Top, Height = Theme.Px(100),
            Padding = new Padding(16, 14, 16, 8), BackColor = Theme.Page
        };
        // commandRow is added last, so it docks first and takes the top edge; filterBar stacks
        // beneath it.
        commandBar.Controls.Add(filterBar);
        commandBar.Controls.Add(commandRow);
        UpdateChipCounts();

        // Dock Top and this Height only last until the list is redocked to Fill inside its
        // bordered host.
        _lvApps = new NoHScrollListView
        {
            Dock = DockStyle.Top, Height = Theme.Px(260), View = View.Details, FullRowSelect = true, CheckBoxes = true,
            ShowItemToolTips = true,
            GridLines = false, MultiSelect = false, HideSelection = false, BorderStyle = BorderStyle.None,
            BackColor = Theme.Surface, ForeColor = Theme.Text, Font = Theme.Ui(9.5f)
        };
        _lvApps.Columns.Add(Localization.T("ColApp"), Theme.Px(220));
        _lvApps.Columns.Add(Localization.T("ColInstalled"), Theme.Px(72));
        _lvApps.Columns.Add(Localization.T("ColLatest"), Theme.Px(72));
        _lvApps.Columns.Add(Localization.T("ColStatus"), Theme.Px(128));
        _lvApps.Columns.Add(Localization.T("ColSizeBefore"), Theme.Px(94));
        _lvApps.Columns.Add(Localization.T("ColSizeAfter"), Theme.Px(94));
        _lvApps.Columns.Add(Localization.T("ColHealth"), Theme.Px(58));
        // The image list holds no images used for content; only its 30 px height matters, and the
        // width is kept to 1.
        _lvApps.SmallImageList = new ImageList { ImageSize = new Size(1, Theme.Px(30)) }; // sets the row height
        // The app column is re-fitted whenever the list's width changes.
        _lvApps.Resize += (_, _) => FitAppColumn();
        _lvApps.SelectedIndexChanged += (_, _) => OnAppSelectionChanged();
        _lvApps.ItemChecked += (_, e) =>
        {
            // Check events raised while _rebuilding is set are ignored, so setting Checked during
            // a rebuild does not rewrite _checkedIds. Items without a string Tag are skipped too.
            if (_rebuilding || e.Item?.Tag is not string id) return;
            if (e.Item.Checked) _checkedIds.Add(id);
            else _checkedIds.Remove(id);
            UpdateSelectedButton();
        };
        _lvApps.MouseDoubleClick += (_, e) =>
        {
            var hit = _lvApps.HitTest(e.Location);
            // A double-click on the checkbox area is ignored, so toggling a check fast never
            // installs.
            if (hit.Item is null || hit.Location == ListViewHitTestLocations.StateImage) return;
            // Installs only when idle and the selected app has an update that is not skipped.
            if (!_busy && SelectedStatus is { UpdateAvailable: true } st && !IsSkipped(st)) InstallSelected();
        };

        // AutoScroll lets the column scroll once the window is shorter than the detail table's 470
        // px minimum, instead of squashing the buttons.
        var detailPanel = new Panel
        {
            Dock = DockStyle.Right, Width = Theme.Px(330), AutoScroll = true, Padding = new Padding(17, 12, 16, 12),
            BackColor = Theme.Page
        };

        // The detail column lays out as one TableLayoutPanel, one row per
        // control, with a 1px spacer row last.
        _lblAppName = new Label { Text = Localization.T("SelectedApp"), Dock = DockStyle.Fill, AutoSize = false, Height = Theme.Px(34), TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true, UseMnemonic = false, ForeColor = Theme.Text, Font = Theme.Heading(12f), Margin = new Padding(0, 0, 0, 8) };
        var lblVer = new Label { Text = Localization.T("VersionToInstall"), AutoSize = true, ForeColor = Theme.TextDim, Font = Theme.Ui(8.5f), Margin = new Padding(0, 0, 0, 4) };
        _cmbVersions = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill,
            Margin = new Padding(0, 0, 0, 12), FlatStyle = FlatStyle.Flat, BackColor = Theme.Surface,
            Font = Theme.Ui(9.5f)
        };
        _cmbVersions.SelectedIndexChanged += (_, _) => OnVersionSelectionChanged();
        _btnInstall = new Button { Text = Localization.T("Update") };
        Theme.Primary(_btnInstall, 170);
        _btnInstall.Click += (_, _) => InstallSelected();
        _btnSkip = new Button { Text = Localization.T("SkipThisVersion"), Enabled = false };
        Theme.Secondary(_btnSkip, 150);
        _btnSkip.Click += (_, _) => ToggleSkipSelected();

        // Launch and folder actions, then the quiet reinstall and delete actions.
        _btnLaunch = new Button { Text = Localization.T("LaunchApp") };
        Theme.Secondary(_btnLaunch, 118);
        _btnLaunch.Click += (_, _) => LaunchSelectedApp();
        _btnOpenAppFolder = new Button { Text = Localization.T("OpenAppFolder") };
        Theme.Secondary(_btnOpenAppFolder, 140);
        // Passes null when nothing is selected or no root is set. Otherwise it passes the
        // directory of the resolved live exe path.
        _btnOpenAppFolder.Click += (_, _) => OpenFolder(SelectedStatus is null || _releasesRoot is null ? null : Path.GetDirectoryName(ManifestService.ResolveLiveExePath(_releasesRoot, SelectedStatus)));
        _btnOpenReleaseFolder = new Button { Text = Localization.T("OpenReleaseFolder") };
        Theme.Secondary(_btnOpenReleaseFolder, 152);
        _btnOpenReleaseFolder.Click += (_, _) => OpenFolder(SelectedStatus?.ReleasesRootDir);
        _btnFullReinstall = new Button { Text = Localization.T("FullReinstallFixBugs") };
        Theme.Quiet(_btnFullReinstall, 190);
        _btnFullReinstall.Click += (_, _) => FullReinstallSelected();
        _btnDeleteApp = new Button { Text = Localization.T("DeleteApp") };
        Theme.Quiet(_btnDeleteApp, 150);
        _btnDeleteApp.Click += (_, _) => DeleteAppSelected();

        // Every action button fills the detail column, so all edges share one
        // alignment line.
        foreach (var actionButton in new[] { _btnInstall, _btnSkip, _btnLaunch, _btnOpenAppFolder, _btnOpenReleaseFolder, _btnFullReinstall, _btnDeleteApp })
        {
            // A fixed 30 px height plus Fill docking gives every action button the column's full
            // width and the same height.
            actionButton.AutoSize = false;
            actionButton.MinimumSize = new Size(Theme.Px(0), Theme.Px(30));
            actionButton.Height = Theme.Px(30);
            actionButton.Dock = DockStyle.Fill;
            actionButton.Margin = new Padding(0, 0, 0, 6);
        }

        var detailTable = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, BackColor = Theme.Page };
        detailTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        // Adds one RowStyle, then places the control in the row whose index is the new style count
        // minus one. The first call makes one style, so it goes to row 0, and rows follow call
        // order.
        void AddDetailRow(Control control, bool fill)
        {
            detailTable.RowStyles.Add(fill ? new RowStyle(SizeType.Percent, 100) : new RowStyle(SizeType.AutoSize));
            detailTable.Controls.Add(control, 0, detailTable.RowStyles.Count - 1);
        }

        AddDetailRow(_lblAppName, false);
        AddDetailRow(lblVer, false);
        AddDetailRow(_cmbVersions, false);
        AddDetailRow(_btnInstall, false);
        AddDetailRow(_btnSkip, false);
        AddDetailRow(_btnLaunch, false);
        AddDetailRow(_btnOpenAppFolder, false);
        AddDetailRow(_btnOpenReleaseFolder, false);
        AddDetailRow(_btnFullReinstall, false);
        AddDetailRow(_btnDeleteApp, false);
        // A 1px spacer row takes up the rest of the column.
        AddDetailRow(new Panel { Height = 1, BackColor = Theme.Page }, true);
        // AddDetailRow only adds styles, so RowCount is set once from the final style count.
        detailTable.RowCount = detailTable.RowStyles.Count;
        detailTable.MinimumSize = new Size(Theme.Px(0), Theme.Px(470));
        var dividerLeft = new Panel { Dock = DockStyle.Left, Width = 1, BackColor = Theme.Line };
        // The Fill table is added first and the divider after, so the divider docks first along
        // the left edge and the table fills the rest.
        detailPanel.Controls.Add(detailTable);
        detailPanel.Controls.Add(dividerLeft);
        _detailPanel = detailPanel;

        _lblStatus = new Label { Dock = DockStyle.Bottom, Height = Theme.Px(30), TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(16, 0, 16, 0), ForeColor = Theme.TextDim, BackColor = Theme.Surface, Font = Theme.Ui(8.5f) };
        // Hidden at start and ranged 0 to 100, so callers set Value as a percentage.
        _progress = new ThemedProgressBar { Dock = DockStyle.Bottom, Height = Theme.Px(6), Minimum = 0, Maximum = 100, Visible = false };
        var dividerBottom = new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = Theme.Line };

        var header = new Theme.Header();
        // The feed link is re-centred on every header layout pass, which includes resizes.
        header.Layout += (_, _) => CentreHeaderFeedLink();
        // This product's own name and tagline on the header's left.
        var appTitle = new Label
        {
            Text = Localization.T("AppUpdaterTitle"), AutoSize = true, Left = Theme.Px(16), Top = Theme.Px(8),
            ForeColor = Theme.OnAccent, BackColor = Color.Transparent, Font = Theme.Heading(15f)
        };
        var appTagline = new Label
        {
            Text = Localization.T("Subtitle"), AutoSize = true, Left = Theme.Px(18), Top = Theme.Px(33),
            ForeColor = Theme.OnAccentDim, BackColor = Color.Transparent, Font = Theme.Ui(8.75f)
        };
        // One plain button for the updater's own update.
        _btnSelfUpdate = new Button
        {
            Text = "", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            MinimumSize = new Size(Theme.Px(200), Theme.Px(26)), Height = Theme.Px(26),
            Margin = new Padding(0, 12, 0, 0), Padding = new Padding(8, 0, 8, 0),
            FlatStyle = FlatStyle.Flat, BackColor = Color.Transparent,
            ForeColor = Theme.OnAccent, Font = Theme.Ui(8.5f), Cursor = Cursors.Hand,
            TextAlign = ContentAlignment.MiddleCenter,
        };
        _btnSelfUpdate.FlatAppearance.BorderColor = Theme.OnAccentDim;
        _btnSelfUpdate.Click += async (_, _) =>
        {
            // The flag is read at click time; while it is false a click does nothing.
            if (_selfUpdateClickable) await GuardAsync("ui.selfupdate", SelfUpdateNowAsync);
        };

        var headerActions = new FlowLayoutPanel
        {
            Dock = DockStyle.Right, FlowDirection = FlowDirection.RightToLeft, WrapContents = false,
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Color.Transparent,
            Padding = new Padding(0, 0, 0, 0)
        };
        _btnSelfUninstall = new Button
        {
            Text = Localization.T("UninstallAppUpdater"), AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Height = Theme.Px(26), Margin = new Padding(0, 12, 8, 0), Padding = new Padding(8, 0, 8, 0),
            FlatStyle = FlatStyle.Flat, BackColor = Color.Transparent,
            ForeColor = Theme.OnAccent, Font = Theme.Ui(8.5f), Cursor = Cursors.Hand,
            TextAlign = ContentAlignment.MiddleCenter,
        };
        _btnSelfUninstall.FlatAppearance.BorderColor = Theme.OnAccentDim;
        _btnSelfUninstall.Click += (_, _) => SelfUninstallClicked();
        // A sandbox copy cannot uninstall its host's install, so the button is
        // hidden there instead of failing when clicked.
        _btnSelfUninstall.Visible = !AppProfile.IsSandbox;
        var navStatus = new Button
        {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Height = Theme.Px(26), Margin = new Padding(0, 12, 8, 0), Padding = new Padding(8, 0, 8, 0),
            FlatStyle = FlatStyle.Flat, BackColor = Color.Transparent,
            ForeColor = Theme.OnAccent, Font = Theme.Ui(8.5f), Cursor = Cursors.Hand,
            TextAlign = ContentAlignment.MiddleCenter,
        };
        navStatus.FlatAppearance.BorderColor = Theme.OnAccentDim;
        navStatus.Click += (_, _) => OpenStatusPage(StatusPage.Status);
        // Right-to-left flow puts the self-update button at the far right and uninstall to its
        // left.
        headerActions.Controls.Add(_btnSelfUpdate);
        headerActions.Controls.Add(_btnSelfUninstall);
        header.Controls.Add(appTitle);
        header.Controls.Add(appTagline);
        header.Controls.Add(_lblRoot);
        header.Controls.Add(headerActions);

        // The app's page switcher on the sidebar.
        var navInstaller = new Button { Text = Localization.T("NavUpdates") };
        Theme.NavButton(navInstaller, true);
        Theme.NavButton(_btnInstallApps);
        Theme.NavButton(navStatus);
        navStatus.Text = Localization.T("NavStatus");
        var actionsPanel = new Panel
        {
            Dock = DockStyle.Left, Width = Theme.Px(216), Padding = new Padding(0, 12, 0, 0), BackColor = Theme.Surface
        };
        _sidebarPanel = actionsPanel;
        var servicesSidebar = new Button { Text = Localization.T("NavServices") };
        Theme.NavButton(servicesSidebar);
        servicesSidebar.Click += (_, _) => OpenStatusPage(StatusPage.Services);
        var toolsSidebar = new Button { Text = Localization.T("NavTools") };
        Theme.NavButton(toolsSidebar);
        toolsSidebar.Click += (_, _) => OpenStatusPage(StatusPage.Tools);
        var bugSidebar = new Button { Text = Localization.T("NavBug") };
        Theme.NavButton(bugSidebar);
        bugSidebar.Click += (_, _) => OpenBugDrop();
        var notesSidebar = new Button { Text = Localization.T("NavReleaseNotes") };
        Theme.NavButton(notesSidebar);
        notesSidebar.Click += (_, _) => OpenReleaseNotes();
        // If SidebarEntry docks entries to the top, the one added last docks first. navInstaller
        // would then head the list, with the toggles added first ending up lowest.
        actionsPanel.Controls.Add(new SidebarToggles(IsFixedOnNas("language.txt"), IsFixedOnNas("appearance.txt")));
        actionsPanel.Controls.Add(SidebarEntry(notesSidebar));
        actionsPanel.Controls.Add(SidebarEntry(servicesSidebar));
        actionsPanel.Controls.Add(SidebarEntry(toolsSidebar));
        actionsPanel.Controls.Add(SidebarEntry(bugSidebar));
        actionsPanel.Controls.Add(SidebarEntry(navStatus));
        actionsPanel.Controls.Add(SidebarEntry(_btnInstallApps));
        actionsPanel.Controls.Add(SidebarEntry(navInstaller, true));
        var navDivider = new Panel { Dock = DockStyle.Left, Width = 1, BackColor = Theme.Line };

        // The host's 1 px padding over the line colour draws a thin border around the list.
        var appHost = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(1), BackColor = Theme.Line
        };
        _lvApps.Dock = DockStyle.Fill;
        // Shares the host's Fill area with the list; which one shows depends on Visible, not on
        // layout.
        _lblEmpty = new Label
        {
            Text = Localization.T("NoAppsMatch"), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Theme.TextDim, BackColor = Theme.Surface, Font = Theme.Ui(10f), Visible = false
        };
        appHost.Controls.Add(_lblEmpty);
        appHost.Controls.Add(_lvApps);
        var listHostPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 0, 16, 12), BackColor = Theme.Page };
        listHostPanel.Controls.Add(appHost);
        _listHostPanel = listHostPanel;
        _cmdBarPanel = commandBar;
        var centerPanel = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Page };
        centerPanel.Controls.Add(listHostPanel);
        // commandBar is added after the Fill list host, so it docks first at the top and the list
        // gets the space below.
        centerPanel.Controls.Add(commandBar);

        // Added in reverse so each Dock resolves top-to-bottom; Left docks
        // are added after the Fill panel so it gets the space left over.
        Controls.Add(centerPanel);
        // Right and Left docks come after the Fill panel. actionsPanel, added after navDivider,
        // takes the far left with the divider just inside it.
        Controls.Add(detailPanel);
        Controls.Add(navDivider);
        Controls.Add(actionsPanel);
        Controls.Add(BuildRunningFromFeedBanner());
        // Added after the sidebar and its divider so both keep their header inset.
        Controls.Add(header);
        Controls.Add(_lblStatus);
        Controls.Add(dividerBottom);
        Controls.Add(_progress);
        // The footer is added last, so it takes the very bottom. The progress bar, divider and
        // status label stack above it in reverse order of adding.
        Controls.Add(new FooterBar());
        Theme.ApplyWindow(this);

        // Every resize re-runs ApplyLayoutMode, which Load also calls once up front.
        Resize += (_, _) => ApplyLayoutMode();
        // Chip counts and the version list follow a live language switch.
        Action onLanguage = () => { UpdateChipCounts(); OnVersionSelectionChanged(); };
        Localization.LiveChanged += onLanguage;
        FormClosed += (_, _) =>
        {
            Localization.LiveChanged -= onLanguage;
        };
        // Shown fires once, after the form first appears.
        Shown += (_, _) => ShowWhatsNewIfUpdated();

        Load += async (_, _) =>
        {
            // The IsDisposed check skips scaling if the event arrives after the form is gone.
            // Active pads scale the form by 1.3.
            Action<bool> onPad = active => { if (!IsDisposed) PadUi.ApplyScale(this, active, 1.3f); };
            PadUi.ActiveChanged += onPad;
            // The event is static: the handler goes on close, as LiveChanged's does.
            FormClosed += (_, _) => PadUi.ActiveChanged -= onPad;
            PadUi.Start(PadUi.Mode);
            // Applied directly in case the pad is already active when Start returns.
            if (PadUi.Active) PadUi.ApplyScale(this, true, 1.3f);

            ApplyLayoutMode();
            SetupTray();

            // Only runs when the exact --flip-test argument is on the command line.
            if (Environment.GetCommandLineArgs().Contains("--flip-test"))
            {
                // Flips the appearance and the language once, a few seconds in.
                var flip = new System.Windows.Forms.Timer { Interval = 6000 };
                flip.Tick += (_, _) =>
                {
                    // Stopped at its first tick, so the flip happens once, six seconds after Load.
                    flip.Stop();
                    Theme.ApplyLive(Theme.Current, Theme.IsDark ? Theme.Appearance.Light : Theme.Appearance.Dark);
                    Localization.SetLanguageLive(!Localization.IsFrench);
                };
                flip.Start();
            }

            // 1,800,000 ms is 30 minutes. A tick is skipped while busy or while Refresh is
            // disabled, which covers the time before the first refresh finishes.
            _backgroundCheck = new System.Windows.Forms.Timer { Interval = 1_800_000 };
            _backgroundCheck.Tick += async (_, _) => { if (!_busy && _btnRefresh.Enabled) await GuardAsync("ui.background", RefreshIfStaleAsync); };
            _backgroundCheck.Start();
            // Awaited last, after the pad, layout, tray and timers are set up.
            await InitializeAsync(false);
        };

        // The null-conditional calls cover a close before Load has created the timer or the tray.
        FormClosed += (_, _) => { _backgroundCheck?.Dispose(); _tray?.Dispose(); };

        // Runs on every activation; whether a refresh happens is decided inside
        // RefreshIfStaleAsync.
        Activated += async (_, _) => await GuardAsync("ui.activated", RefreshIfStaleAsync);

        // Disable data-backed controls until first refresh completes.
        SetDetailControlsEnabled(false);
        // Keeping Refresh disabled here also keeps the background timer idle until the first
        // refresh enables it.
        _btnRefresh.Enabled = false;
        _btnUpdateAll.Enabled = false;
        _btnInstallApps.Enabled = false;
        _btnScanDuplicates.Enabled = false;
        _btnNewApps.Enabled = false;
        _btnVerify.Enabled = false;
    }
}
