/*
 * Builds a status window in one of three modes picked by StatusPage. The status page shows this
 * updater's version and location, disk use, source health and the linked apps. The services page
 * shows the Pi-hole shortcut, credential and maintenance buttons, and a functions readout. The
 * tools page shows only tool buttons. Fixed sections are built once in the constructor. The live
 * tables (_sizes, _sources, _functions) and the away note are emptied and refilled by
 * RefreshLiveAsync, which runs when the window is first shown and again after a recheck or a saved
 * credential.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using Obbetec.Services;

namespace AppUpdater;

/// <summary>Appupdater's own status, every source, and everything it linked - at a glance,
/// with a live re-check button.</summary>
public sealed class SelfStatusForm : Form
{
    /// <summary>
    /// The updater's own entry; AboutTable uses its installed and latest versions as a fallback
    /// when no manifest sits next to the running exe.
    /// </summary>
    private readonly AppStatus _self;
    /// <summary>
    /// Every app entry, this updater included; LinkedTable filters out the "appupdater" id.
    /// </summary>
    private readonly IReadOnlyList<AppStatus> _all;
    /// <summary>
    /// Root folder of the releases; null turns off the drift check in LinkedTable and the history
    /// measure in MeasureSizes, and a UNC path turns off only the history measure.
    /// </summary>
    private readonly string? _releasesRoot;
    /// <summary>
    /// Created empty and filled by RefreshLiveCoreAsync: one row per source probe, plus the
    /// own-folder and logs-folder rows when the share is migrated.
    /// </summary>
    private readonly TableLayoutPanel _sources = NewTable();
    /// <summary>
    /// Hidden until a refresh finds the NAS down on a machine counted as away; then it holds the
    /// tunnel and drive state and a hint on reconnecting.
    /// </summary>
    private readonly Label _awayNote = new() { AutoSize = true, MaximumSize = new Size(900, 0),
        Visible = false, Padding = new Padding(10, 8, 10, 8), Margin = new Padding(0, 6, 0, 10) };
    /// <summary>
    /// Filled by FillFunctions from the ServiceHealth snapshot; on the status page it is created
    /// but never added to the layout.
    /// </summary>
    private readonly TableLayoutPanel _functions = NewTable();
    /// <summary>
    /// Filled from the rows MeasureSizes returns, starting with the grand total and the install
    /// total.
    /// </summary>
    private readonly TableLayoutPanel _sizes = NewTable();
    /// <summary>
    /// Shows "checking" while a pass runs, then the local time the last pass finished.
    /// </summary>
    private readonly Label _checked = new()
    { AutoSize = true, ForeColor = Theme.TextDim, Font = Theme.Ui(8.5f) };

    /// <summary>The key of the tool picked on the tools page, null otherwise.</summary>
    public string? ChosenTool { get; private set; }
    /// <summary>
    /// Both flags are only set from UI event handlers and from the UI-thread continuations of
    /// RefreshLiveAsync, so plain bools are enough here.
    /// </summary>
    private bool _refreshing;   // a recheck is running now; queue the next one
    private bool _refreshAgain; // a click arrived while refreshing - one more pass after
    /// <summary>
    /// True for both the services and tools pages, so a refresh there only rebuilds the functions
    /// readout and skips the network probes and disk scan.
    /// </summary>
    private readonly bool _servicesPage;

    public SelfStatusForm(AppStatus self, IReadOnlyList<AppStatus> all, string? releasesRoot,
        IReadOnlyList<StatusTool>? tools = null, StatusPage page = StatusPage.Status)
    {
        // Nothing is fetched here; the live sections stay empty until the Shown handler starts the
        // first refresh.
        _self = self; _all = all; _releasesRoot = releasesRoot;
        // Services and Tools both count as the services page here; only Status runs the full
        // probe.
        _servicesPage = page != StatusPage.Status;
        Text = page switch
        {
            StatusPage.Services => Localization.T("ServicesTitle"),
            StatusPage.Tools => Localization.T("ToolsTitle"),
            _ => Localization.T("SelfStatusTitle"),
        };
        StartPosition = FormStartPosition.CenterScreen;
        // Theme.Px scales the design sizes, and FitToWorkArea then presumably keeps the window
        // inside the screen's work area on small displays.
        Size = new Size(Theme.Px(820), Theme.Px(760)); MinimumSize = new Size(Theme.Px(640), Theme.Px(520));
        Theme.FitToWorkArea(this);
        BackColor = Theme.Page; ForeColor = Theme.Text; Font = Theme.Ui(9f);

        // The outer panel scrolls, and the inner table docks to the top and grows with AutoSize,
        // so long tables scroll instead of being clipped.
        var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(16) };
        var inner = new TableLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1,
            GrowStyle = TableLayoutPanelGrowStyle.AddRows,
        };
        inner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        // Each page adds its headings and sections in display order; the inner table has one
        // column and adds a row for each control.
        if (page == StatusPage.Services)
        {
            // The Pi's own MCP status - only on the Pi, where it's meaningful.
            if (Environment.MachineName.Equals("HOMELAB-PI", StringComparison.OrdinalIgnoreCase))
            {
                inner.Controls.Add(Heading(Localization.T("PiMcpTitle")));
                inner.Controls.Add(new McpPiStatusPanel());
            }
            inner.Controls.Add(Heading(Localization.T("PiHoleTitle")));
            inner.Controls.Add(PiHolePanel());
            inner.Controls.Add(TokenPanel());
            inner.Controls.Add(Heading(Localization.T("SelfStatusFunctions")));
            inner.Controls.Add(_functions);
        }
        else if (page == StatusPage.Tools)
        {
            // With no tools, or a null list, the tools page shows only the Close button.
            if (tools is { Count: > 0 })
            {
                inner.Controls.Add(Heading(Localization.T("ToolsHeading")));
                inner.Controls.Add(ToolsPanel(tools));
            }
        }
        else
        {
        inner.Controls.Add(Heading(Localization.T("SelfStatusAbout")));
        inner.Controls.Add(AboutTable());
        inner.Controls.Add(Heading(Localization.T("SelfStatusDisk")));
        inner.Controls.Add(_sizes);
        inner.Controls.Add(Heading(Localization.T("SelfStatusSources")));
        inner.Controls.Add(_sources);
        // The away note is placed between the sources table and the linked apps so it reads as
        // part of the source health.
        _awayNote.BackColor = Theme.Surface; _awayNote.ForeColor = Theme.Text;
        inner.Controls.Add(_awayNote);
        inner.Controls.Add(Heading(Localization.T("SelfStatusLinked")));
        inner.Controls.Add(LinkedTable());
        }
        scroll.Controls.Add(inner);

        // RightToLeft flow puts the first control added, Close, at the far right, with Recheck and
        // the checked time to its left.
        var bar = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, AutoSize = true,
            Padding = new Padding(16, 8, 16, 12), FlowDirection = FlowDirection.RightToLeft,
        };
        var close = new Button { Text = Localization.T("Close"), DialogResult = DialogResult.OK };
        Theme.Secondary(close, 110);
        var recheck = new Button { Text = Localization.T("SelfStatusRecheck") };
        Theme.Primary(recheck, 150);
        // The button is turned off during the pass so the click can't pile up refreshes; the
        // finally block turns it back on only if the form still exists.
        recheck.Click += async (_, _) =>
        {
            recheck.Enabled = false;
            try { await RefreshLiveAsync(); }
            finally { if (!recheck.IsDisposed) recheck.Enabled = true; }
        };
        bar.Controls.Add(close);
        // The tools page has nothing live to recheck, so it gets only Close.
        if (page != StatusPage.Tools) { bar.Controls.Add(recheck); bar.Controls.Add(_checked); }

        Controls.Add(scroll);
        Controls.Add(bar);
        // Enter closes the window with DialogResult.OK.
        AcceptButton = close;

        // The first refresh waits for Shown so the window draws before the probes run;
        // UiGuard.RunAsync wraps the call under the "ui.status.refresh" key.
        Shown += async (_, _) => await UiGuard.RunAsync(this, "ui.status.refresh", RefreshLiveAsync);
        Theme.ApplyWindow(this);
    }

    /// <summary>The localized text for the key, or the built-in English/French pair when
    /// the key has no translation.</summary>
    private static string L(string key, string en, string fr)
    {
        // A result equal to the key means no translation was found, which is why the comparison
        // below falls back to the built-in pair.
        var loc = Localization.T(key);
        return loc != key ? loc : Localization.Pick(en, fr);
    }

    private Control AboutTable()
    {
        // The version comes from the manifest beside the running exe when the process path is
        // known. This shows what is really on disk, even if the cached AppStatus is out of date.
        var t = NewTable();
        string? pathNow = Environment.ProcessPath;
        string? installed = !string.IsNullOrEmpty(pathNow)
            ? ManifestService.ReadInstalledVersion(pathNow) ?? _self?.InstalledVersion
            : _self?.InstalledVersion;
        string? latest = _self?.LatestRelease?.Version;
        // "Newer" needs both versions to parse and the latest to be higher. For example, installed
        // 1.2.0 and latest 1.3.0 give an Issue row reading "1.2.0 → 1.3.0" plus the ready header.
        // If only the latest fails to parse, the row reads as current.
        bool newer = VersionUtil.TryParse(installed) is { } a && VersionUtil.TryParse(latest) is { } b && b > a;
        // An installed version that doesn't parse gives a grey "?" row, even when the latest
        // version is known.
        bool unknownNow = VersionUtil.TryParse(installed) is null;
        AddRow(t, newer ? HealthState.Issue : unknownNow ? HealthState.Unknown : HealthState.Ok,
            Localization.T("SelfStatusVersion"),
            newer ? $"{installed}  →  {latest} {Localization.T("SelfUpdateReadyHeader")}"
            : unknownNow ? $"? {Localization.T("SelfStatusUnknownVersion")}"
            : $"{installed} {Localization.T("SelfStatusCurrent")}");
        // The location row is always Ok; a missing process path shows "?".
        AddRow(t, HealthState.Ok, Localization.T("SelfStatusLocation"), pathNow ?? "?");
        return t;
    }

    private Control LinkedTable()
    {
        var t = NewTable();
        // The updater's own entry is left out, since AboutTable covers it, and the rest are sorted
        // by display name.
        foreach (var s in (_all ?? []).Where(s => !string.Equals(s.Entry.Id, "appupdater", StringComparison.OrdinalIgnoreCase))
                              .OrderBy(s => s.Entry.DisplayName))
        {
            // Not installed is grey, an update waiting is Issue, anything else is Ok; the drift
            // check below can still raise it to Broken.
            var state = s.LiveExeMissing ? HealthState.Unknown
                : s.UpdateAvailable ? HealthState.Issue : HealthState.Ok;
            string detail = s.LiveExeMissing ? Localization.T("SelfStatusNotInstalled")
                : (s.InstalledVersion ?? "?") + (s.UpdateAvailable ? $"  →  {s.LatestRelease?.Version}" : "");
            // Only the .exe files of the latest release count for the drift check; other files in
            // the release are ignored.
            var files = s.LatestRelease?.Files?.Where(f =>
                f.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)).ToList();
            // The check needs an installed app, at least one exe in the release and a known
            // releases root; otherwise the row shows only the version text.
            if (!s.LiveExeMissing && files is { Count: > 0 } && _releasesRoot != null)
            {
                // An install whose folder lacks one of the latest release's exes has drifted.
                string? dir = null;
                // A failure to resolve the live path is logged and leaves dir null, which then
                // counts every exe as missing.
                try
                {
                    dir = Path.GetDirectoryName(
                        ManifestService.ResolveLiveExePath(_releasesRoot, s));
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"resolve {s.Entry.Id}: {ex.Message}");
                }
                // For example, a release with A.exe and B.exe and a folder holding only A.exe
                // gives missing = [B.exe]. The row then reads "includes A, B · missing B.exe" and
                // turns Broken.
                var missing = dir == null
                    ? files.Select(c => c.Name).ToList()
                    : files.Where(c => !File.Exists(Path.Combine(dir, c.Name)))
                        .Select(c => c.Name).ToList();
                // The includes list drops extensions, while the missing list keeps full file
                // names.
                detail += $"  ·  {Localization.T("SelfStatusIncludes")} "
                          + string.Join(", ", files.Select(c => Path.GetFileNameWithoutExtension(c.Name)));
                if (missing.Count > 0)
                {
                    state = HealthState.Broken;
                    detail += $"  ·  {Localization.T("SelfStatusMissing")} " + string.Join(", ", missing);
                }
            }
            AddRow(t, state, s.Entry.DisplayName, detail);
        }
        return t;
    }

    // One check at a time: a click during a recheck queues exactly one extra pass
    // instead of racing two passes against the same rows and buttons.
    private async Task RefreshLiveAsync()
    {
        // A call during a running pass only sets the flag and returns at once, so its caller's
        // await ends before the queued pass runs.
        if (_refreshing) { _refreshAgain = true; return; }
        _refreshing = true;
        try
        {
            // The flag is cleared before each pass, so only clicks that arrive during that pass
            // cause another loop. The loop stops once the form is disposed.
            do { _refreshAgain = false; await RefreshLiveCoreAsync(); } while (_refreshAgain && !IsDisposed);
        }
        finally { _refreshing = false; }
    }

    private async Task RefreshLiveCoreAsync()
    {
        // Set first so the label shows "checking" while the probes are awaited.
        _checked.Text = Localization.T("SelfStatusChecking");
        if (_servicesPage)
        {
            // Only the functions readout here - the source pings and disk sizes
            // belong to the status page.
            FillFunctions();
            _checked.Text = $"{Localization.T("SelfStatusChecked")} {DateTime.Now:HH:mm:ss}";
            return;
        }
        // The three source probes start at once and are awaited together, so the wait is about as
        // long as the slowest probe, not the sum of all three.
        var nasTask = ReleaseSources.ProbeNasAsync();
        var ghTask = ReleaseSources.ProbeGitHubAsync();
        var mcpTask = McpService.ProbeMcpAsync();
        // Off the UI thread: the scan walks the data folder and the release folder.
        var sizeTask = Task.Run(MeasureSizes);
        // The result array follows the order of the tasks given, which is NAS, GitHub, MCP, and
        // the sources rows are built in that order.
        var checks = await Task.WhenAll([nasTask, ghTask, mcpTask]);

        var sizes = await sizeTask;
        // The form may have closed during the awaits; touching its disposed tables after that
        // would throw.
        if (IsDisposed) return;
        _sizes.SuspendLayout();
        // Rows are disposed and RowCount reset to zero so AddRow starts again at row 0 and no pass
        // adds to the last one's rows.
        ClearRows(_sizes);
        _sizes.RowCount = 0;
        foreach (var (state, name, detail) in sizes) AddRow(_sizes, state, name, detail);
        _sizes.ResumeLayout();
        // The NAS and GitHub results are picked out by source name for the away logic and the away
        // note's GitHub text.
        var nasCheck = checks.First(c => c.Source == "NAS");
        var ghCheck = checks.First(c => c.Source == "GitHub");

        // Away from home with the drive gone is normal, not a broken install:
        // say so, and show what makes it reconnect (Tailscale + EnsureLinked).
        bool nasDown = nasCheck.State is HealthState.Broken or HealthState.Issue;
        // The NAS counts as away only when it is down and this machine is not the publisher PC, or
        // when SimulateAway forces it for testing.
        bool away = nasDown && (RemoteReleasesService.SimulateAway || !NasLayout.IsPublisherPc());
        // The bits the health model doesn't carry - which root is in use, and whether
        // the per-machine sub-folders are there yet (migration creates them).
        string? ownFolder = null, logsFolder = null;
        bool ownThere = false, logsThere = false;
        try
        {
            // Everything in this block can fail when the share is gone, so an exception is logged
            // and leaves both extra rows out.
            var root = RemoteReleasesService.NasReleasesRoot;
            // File.Exists/Directory.Exists on the UNC share block with no timeout.
            (ownFolder, logsFolder) = await Task.Run(() => NasLayout.IsMigrated(root, Environment.MachineName)
                ? (NasLayout.ShareDir(root, Environment.MachineName), NasLayout.NewLogsRoot(root))
                : ((string?)null, (string?)null));
            // FolderThere caps each probe at two seconds, so a sleeping share gives a Broken row,
            // not a stalled refresh.
            if (ownFolder != null) ownThere = await FolderThere(ownFolder);
            if (logsFolder != null)
            {
                // Check both the shared logs root and this app's own log folder.
                var ownLogs = NasLayout.AppLogDir(root, "appupdater", Environment.MachineName);
                // Both probes start before either is awaited, so they share the same two-second
                // window.
                var rootThere = FolderThere(logsFolder);
                var ownLogsThere = FolderThere(ownLogs);
                await Task.WhenAll(rootThere, ownLogsThere);
                // The logs row is Ok if either folder exists. When only the app's own log folder
                // exists, the row shows that path, so the user sees which one was found.
                logsThere = rootThere.Result || ownLogsThere.Result;
                if (!rootThere.Result && ownLogsThere.Result) logsFolder = ownLogs;
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"own folders: {ex.Message}");
        }
        // The folder probes are awaited, so the form can have closed by this point too.
        if (IsDisposed) return;

        _sources.SuspendLayout();
        ClearRows(_sources);
        _sources.RowCount = 0;
        // Rebuild (not accumulate).
        foreach (var c in checks)
        {
            // When away, the NAS row is painted Issue, not Broken, whatever the probe said, so a
            // laptop off the home network doesn't look like a broken install.
            var row = away && c.Source == "NAS" ? HealthState.Issue : c.State;
            // Ok rows add the round-trip time when the probe measured one, such as "up (42 ms)". A
            // Broken NAS while away reads as "away" and not "down".
            string status = c.State switch
            {
                HealthState.Ok => $"{Localization.T("SelfStatusUp")}{(c.Milliseconds is { } millis ? $" ({millis} ms)" : "")}",
                HealthState.Unknown => Localization.T("SelfStatusNotConfigured"),
                HealthState.Issue => Localization.T("SelfStatusIssue"),
                _ => away && c.Source == "NAS" ? Localization.T("SelfStatusAway") : Localization.T("SelfStatusDown"),
            };
            AddRow(_sources, row, c.Source, $"{status}  ·  {c.Detail}");
            // Results are reported under "source.<name>" keys; FillFunctions filters that prefix
            // out so they don't show twice.
            ServiceHealth.Report($"source.{c.Source.ToLowerInvariant()}", c.State, c.Detail);
        }
        // These two rows appear only when the share is migrated, since IsMigrated is the only path
        // that sets the folder names.
        if (ownFolder != null)
            AddRow(_sources, ownThere ? HealthState.Ok : HealthState.Broken,
                Localization.T("SelfStatusOwnFolder"), ownFolder);
        if (logsFolder != null)
            AddRow(_sources, logsThere ? HealthState.Ok : HealthState.Broken,
                Localization.T("SelfStatusLogsFolder"), logsFolder);
        _sources.ResumeLayout();
        if (away)
        {
            // Both status calls run off the UI thread and return together; the tuple unpacks into
            // the tunnel state, its description and the drive link text.
            var ((tsState, tsDescription), nasLink) = await Task.Run(
                () => (TailscaleService.Status(), NasLinkService.Describe()));
            if (IsDisposed) return;
            // Paragraphs are the fixed note, a one-line summary of tunnel, drive and GitHub, and a
            // hint chosen by tunnel state. An unknown state gives an empty hint, which is filtered
            // out before joining.
            var lines = new List<string> { Localization.T("SelfStatusAwayNote") };
            lines.Add($"Tailscale: {tsDescription}   ·   {Localization.T("SelfStatusNasDrive")}{nasLink}"
                + $"   ·   GitHub: {(ghCheck.State == HealthState.Ok ? Localization.T("SelfStatusUp") : Localization.T("SelfStatusDown"))}");
            lines.Add(tsState switch
            {
                TailscaleState.Stopped => Localization.T("SelfStatusAwayStopped"),
                TailscaleState.NeedsLogin => Localization.T("SelfStatusAwaySignedOut"),
                TailscaleState.NotInstalled => Localization.T("SelfStatusAwayNoTs"),
                TailscaleState.Running => Localization.T("SelfStatusAwayOn"),
                _ => "",
            });
            _awayNote.Text = string.Join(Environment.NewLine + Environment.NewLine,
                lines.Where(p => p.Length > 0));
            _awayNote.Visible = true;
        }
        else
        {
            // Hidden again when a later pass finds the NAS back or the machine no longer counts as
            // away.
            _awayNote.Visible = false;
        }
        // The functions readout is filled last, after this pass's source results have gone into
        // ServiceHealth.
        FillFunctions();
        _checked.Text = $"{Localization.T("SelfStatusChecked")} {DateTime.Now:HH:mm:ss}";
    }

    /// <summary>The functions readout from this run's own log - rebuilt, not accumulated.</summary>
    private void FillFunctions()
    {
        // Layout is suspended during the rebuild so the table redraws once and does not redraw
        // after each row.
        _functions.SuspendLayout();
        ClearRows(_functions);
        _functions.RowCount = 0;
        // source.* rows belong to the sources strip above; the readout is functions only.
        var entries = ServiceHealth.Snapshot()
            .Where(e => !e.Key.StartsWith("source.", StringComparison.OrdinalIgnoreCase)).ToList();
        // An empty snapshot gets a single grey placeholder row.
        if (entries.Count == 0)
        {
            // Nothing reported yet - say so instead of leaving a blank box.
            AddRow(_functions, HealthState.Unknown, Localization.T("SelfStatusNoData"),
                Localization.T("SelfStatusNoDataHint"));
        }
        foreach (var e in entries)
        {
            // Times are shown in local time as day.month hours:minutes, with "-" for a function
            // that has never run.
            string when = e.LastRunUtc?.ToLocalTime().ToString("dd.MM HH:mm") ?? "-";
            AddRow(_functions, e.State, FunctionName(e.Key), $"{when}  ·  {e.Detail}");
        }
        _functions.ResumeLayout();
    }

    /// <summary>Sizes of what appupdater installed - off the UI thread, one answer.</summary>
    private List<(HealthState State, string Name, string Detail)> MeasureSizes()
    {
        // Bytes go into two totals. installBytes covers the install folder, the data folder and
        // the legacy folders. extraBytes covers the release history and the .NET runtime.
        var rows = new List<(HealthState, string, string)>();
        string? exe = Environment.ProcessPath;
        long installBytes = 0, extraBytes = 0;
        // A process path that is missing, or that no longer exists on disk, skips the install row
        // and adds nothing to the totals.
        if (!string.IsNullOrEmpty(exe) && File.Exists(exe))
        {
            var dir = Path.GetDirectoryName(exe)!;
            long folder = FolderSize(dir);
            installBytes += folder;
            rows.Add((HealthState.Ok, Localization.T("SizeInstall"),
                $"{Mb(folder)}  ·  {dir}  ({Localization.T("SizeExe")} {Mb(new FileInfo(exe).Length)})"));
        }
        string? data = DataDir.Root;
        if (data != null)
        {
            long bytes = FolderSize(data);
            installBytes += bytes;
            // A data folder marked as the fallback is still measured but shown as Issue, with the
            // "only C" note after the path.
            rows.Add((DataDir.IsFallback ? HealthState.Issue : HealthState.Ok,
                Localization.T("SizeData"),
                $"{Mb(bytes)}  ·  {data}{(DataDir.IsFallback ? $"  ({Localization.T("SizeOnlyC")})" : "")}"));
        }
        else rows.Add((HealthState.Issue, Localization.T("SizeData"),
            Localization.T("SizeNoSecondDrive")));
        // Leftover copies in the legacy data folders - count and name them.
        long legacyBytes = DataDir.LegacyRoots.Where(Directory.Exists).Sum(FolderSize);
        if (legacyBytes > 0)
        {
            installBytes += legacyBytes;
            rows.Add((HealthState.Issue, Localization.T("SizeLegacy"),
                $"{Mb(legacyBytes)}  ·  {string.Join(", ", DataDir.LegacyRoots.Where(Directory.Exists))}"));
        }
        // Only a local releases root is measured - a UNC share is left out.
        if (_releasesRoot != null && !_releasesRoot.StartsWith(@"\\", StringComparison.Ordinal))
        {
            var svcDir = Path.Combine(_releasesRoot, "appupdater");
            if (Directory.Exists(svcDir))
            {
                long historyBytes = FolderSize(svcDir);
                extraBytes += historyBytes;
                rows.Add((HealthState.Ok, Localization.T("SizeHistory"), $"{Mb(historyBytes)}  ·  {svcDir}"));
            }
        }
        // The install total is inserted at the top once the install, data, legacy and history rows
        // are in.
        rows.Insert(0, (HealthState.Ok, Localization.T("SizeTotal"), Mb(installBytes)));
        // The .NET runtime this process runs on, its desktop part included.
        try
        {
            // The trailing backslash is trimmed so GetFileName returns the runtime's version
            // folder name.
            var shared = RuntimeEnvironment.GetRuntimeDirectory().TrimEnd('\\');
            var version = Path.GetFileName(shared);
            // Two levels up from the runtime folder is the shared folder. The desktop runtime with
            // the same version name sits beside it under Microsoft.WindowsDesktop.App and is added
            // only when it exists.
            var desktop = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(shared)!)!,
                "Microsoft.WindowsDesktop.App", version);
            long runtimeBytes = FolderSize(shared) + (Directory.Exists(desktop) ? FolderSize(desktop) : 0);
            extraBytes += runtimeBytes;
            rows.Add((HealthState.Ok, Localization.T("SizeRuntime"),
                $"{Mb(runtimeBytes)}  ·  .NET {version} - {Localization.T("SizeRuntimeNote")}"));
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"runtime size: {ex.Message}");  // skip the row, keep the rest
        }
        // Inserted last at index 0, so the final order is full total, install total, then the
        // detail rows. For example, 10 MB install, 5 MB data and 70 MB runtime give 15.0 MB and
        // 85.0 MB.
        rows.Insert(0, (HealthState.Ok, Localization.T("SizeFull"), Mb(installBytes + extraBytes)));
        return rows;
    }

    /// <summary>ServiceHealth key -> what the user called it.</summary>
    private static string FunctionName(string key) => key switch
    {
        "migration" => Localization.T("FnMigration"),
        "refresh" => Localization.T("FnRefresh"),
        "nas.sync" => Localization.T("FnNasSync"),
        "machine.status" => Localization.T("FnMachineStatus"),
        "icons.repair" => Localization.T("FnIcons"),
        "icons.cache" => Localization.T("FnIconCache"),
        "bootcheck" => Localization.T("FnBootCheck"),
        "bugreport" => Localization.T("FnBugReport"),
        "selfupdate" => Localization.T("FnSelfUpdate"),
        "install" => Localization.T("FnInstall"),
        "bugdrop" => Localization.T("FnBugDrop"),
        _ => key,
    };

    /// <summary>The MCP prompt: address plus token on one dialog.
    /// Builds its own dialog; caller owns address/box.</summary>
    internal static Form BuildMcpDialog(out TextBox address, out TextBox box)
    {
        // TrimEnd drops the ellipsis from the button caption so the same text can serve as the
        // dialog title.
        var form = new Form
        {
            Text = Localization.T("SelfStatusSetMcp").TrimEnd('…'),
            StartPosition = FormStartPosition.CenterScreen,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false,
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = Theme.Page, ForeColor = Theme.Text, Font = Theme.Ui(9f),
            Padding = new Padding(16),
        };
        var inner = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 1,
        };
        inner.Controls.Add(new Label
        {
            AutoSize = true, MaximumSize = new Size(440, 0),
            Margin = new Padding(0, 0, 0, 8), Text = L("SelfStatusMcpHint",
                "The homelab MCP server's address and its bearer token. Both are saved only on " +
                "this computer, in " + McpService.McpTokenPath + ", readable only by your Windows account. " +
                "The token is used to check the server is live.",
                "L'adresse du serveur MCP du homelab et son jeton. Les deux sont enregistrés " +
                "uniquement sur cet ordinateur, dans " + McpService.McpTokenPath + ", lisibles seulement " +
                "par votre compte Windows. Le jeton sert à vérifier que le serveur est en ligne."),
        });
        inner.Controls.Add(new Label
        {
            AutoSize = true, MaximumSize = new Size(440, 0),
            Margin = new Padding(0, 0, 0, 2),
            Text = Localization.T("SelfStatusMcpAddress2"),
        });
        // The address box starts with the saved URL or the service's default.
        address = new TextBox
        {
            Width = 440, Margin = new Padding(0, 0, 0, 8),
            Text = McpService.UrlOrDefault,
        };
        inner.Controls.Add(address);
        inner.Controls.Add(new Label
        {
            AutoSize = true, Margin = new Padding(0, 0, 0, 2),
            Text = Localization.T("SelfStatusMcpToken2"),
        });
        // Masked input; the token is never filled in from a saved value.
        box = new TextBox
        {
            UseSystemPasswordChar = true, Width = 440,
            Margin = new Padding(0, 0, 0, 10),
        };
        // C# does not allow out parameters inside lambdas or local functions, so they are copied
        // to locals for the handlers below.
        var addressBox = address;
        var tokenBox = box;
        inner.Controls.Add(box);
        var bar = new FlowLayoutPanel
        {
            AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill,
        };
        var save = new Button
        {
            Text = Localization.T("SelfStatusTokenSave"), DialogResult = DialogResult.OK,
            Enabled = false,
        };
        Theme.Primary(save, 110);
        // Save needs a non-blank token and either a non-blank address or a token starting with
        // "FSHL-". So "abc" with no address stays off, while "FSHL-…" with no address turns on.
        void Revalidate() => save.Enabled =
            tokenBox.Text.Trim().Length > 0 &&
            (addressBox.Text.Trim().Length > 0
             || tokenBox.Text.Trim().StartsWith("FSHL-", StringComparison.Ordinal));
        // Setting addressBox.Text here also fires the address handler, so Revalidate runs twice
        // after a paste, with the same result.
        tokenBox.TextChanged += (_, _) =>
        {
            // The paste may be a one-click code - fill the address from it and let
            // the save button enable on the address check.
            if (McpPairingCode.TryRead(tokenBox.Text, out var url, out _)) addressBox.Text = url;
            Revalidate();
        };
        addressBox.TextChanged += (_, _) => Revalidate();
        var cancel = new Button { Text = Localization.T("Cancel"), DialogResult = DialogResult.Cancel };
        Theme.Secondary(cancel, 110);
        bar.Controls.Add(save);
        bar.Controls.Add(cancel);
        // Retry is used as the "remove" result, and the button is shown only when an MCP config
        // already exists.
        var remove = new Button
        {
            Text = Localization.T("SelfStatusMcpRemove"), DialogResult = DialogResult.Retry,
            Visible = McpService.Configured,
        };
        Theme.Secondary(remove, 140);
        bar.Controls.Add(remove);
        inner.Controls.Add(bar);
        form.Controls.Add(inner);
        form.AcceptButton = save;
        form.CancelButton = cancel;
        Theme.ApplyWindow(form);
        return form;
    }

    private bool AskAndSaveMcp()
    {
        // The dialog is disposed when the method returns; its text boxes are still read before
        // that, inside the switch.
        using var form = BuildMcpDialog(out var address, out var box);
        // Returns true only when saving or removing succeeded, which is the caller's cue to
        // refresh. Cancel, a blank token and a reported problem all return false.
        switch (form.ShowDialog(this))
        {
            case DialogResult.OK:
                if (box.Text.Trim().Length == 0) return false;  // nothing typed
                // SaveConfig gives three outcomes: null for success, "" for a silent refusal with
                // no message, and any other text as a problem shown in a warning.
                var saved = McpService.SaveConfig(address.Text, box.Text);
                // The token box is cleared right after use, so the secret doesn't stay in the
                // control's text.
                box.Clear();
                if (saved == "") return false;  // empty address with a code pasted - retype
                else if (saved is { } problem)
                    Box(Localization.T("SelfStatusMcpFailed") + problem, form.Text,
                        icon: MessageBoxIcon.Warning);
                else return true;
                break;
            case DialogResult.Retry:
                // The same null, "" and text outcomes as saving, this time for removing the saved
                // config.
                var removed = McpService.RemoveConfig();
                box.Clear();
                if (removed == "") return false;
                if (removed is { } missed)
                    Box(Localization.T("SelfStatusMcpFailed") + missed, form.Text,
                        icon: MessageBoxIcon.Warning);
                else return true;
                break;
        }
        return false;
    }

    /// <summary>
    /// Every message box in this form goes through UiGuard.Box, owned by this window.
    /// </summary>
    private DialogResult Box(string text, string caption,
        MessageBoxButtons buttons = MessageBoxButtons.OK,
        MessageBoxIcon icon = MessageBoxIcon.None)
        => UiGuard.Box(this, text, caption, buttons, icon);

    /// <summary>
    /// Builds the services-page button strip. Which buttons appear depends on the machine:
    /// maintenance needs the real releases tree, the NAS tools skip the publisher PC, and the MCP
    /// host tools appear only on a host other than the Pi.
    /// </summary>
    private Control TokenPanel()
    {
        var bar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, Margin = new Padding(0, 0, 0, 8),
        };
        // The button works only when a token path exists; when it doesn't, the note at the end of
        // this method explains why.
        var set = new Button { Text = Localization.T("SelfStatusSetToken"),
            Enabled = ReleaseSources.GitHubTokenPath.Length > 0 };
        Theme.Action(set, 190);
        set.Click += async (_, _) =>
        {
            // A cancelled or failed dialog skips the refresh; only a real change is worth a new
            // pass.
            if (!AskAndSaveToken()) return;
            set.Enabled = false;
            try { await RefreshLiveAsync(); }
            finally { if (!set.IsDisposed) set.Enabled = true; }
        };
        bar.Controls.Add(set);
        var setMcp = new Button { Text = Localization.T("SelfStatusSetMcp"),
            Enabled = McpService.McpTokenPath.Length > 0 };
        Theme.Action(setMcp, 190);
        setMcp.Click += async (_, _) =>
        {
            if (!AskAndSaveMcp()) return;
            setMcp.Enabled = false;
            try { await RefreshLiveAsync(); }
            finally { if (!setMcp.IsDisposed) setMcp.Enabled = true; }
        };
        bar.Controls.Add(setMcp);
        var nasName = new Button { Text = Localization.T("SelfStatusNasName") };
        Theme.Action(nasName, 190);
        nasName.Click += async (_, _) =>
        {
            nasName.Enabled = false;
            try
            {
                // The guided run gets this form as owner, and the text it returns is shown as an
                // information box; an exception shows as a warning instead.
                var done = await NasNameService.RunGuidedAsync(this);
                Box(done, nasName.Text, icon: MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                Box(ex.Message, nasName.Text, icon: MessageBoxIcon.Warning);
            }
            finally { if (!nasName.IsDisposed) nasName.Enabled = true; }
        };
        bar.Controls.Add(nasName);
        // Maintenance - real-share runs only; a test override points off the real tree.
        if (MainForm.ReleasesRootOverride == null)
        {
            var sweep = new Button { Text = Localization.T("SelfStatusSweepLogs") };
            Theme.Action(sweep, 190);
            sweep.Click += async (_, _) =>
            {
                sweep.Enabled = false;
                try
                {
                    var r = await LogSweepService.SweepAsync();
                    Box(r.Message, sweep.Text, icon: MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    Box(ex.Message, sweep.Text, icon: MessageBoxIcon.Warning);
                }
                finally { if (!sweep.IsDisposed) sweep.Enabled = true; }
            };
            bar.Controls.Add(sweep);
            var remove = new Button { Text = Localization.T("SelfStatusSweepRemove") };
            Theme.Action(remove, 210);
            remove.Click += async (_, _) =>
            {
                remove.Enabled = false;
                try
                {
                    // The remove run gets this form as its owner; its returned text is shown, and
                    // an exception becomes a warning box.
                    var r = await LogSweepService.RunRemoveAsync(this);
                    Box(r, remove.Text, icon: MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    Box(ex.Message, remove.Text, icon: MessageBoxIcon.Warning);
                }
                finally { if (!remove.IsDisposed) remove.Enabled = true; }
            };
            bar.Controls.Add(remove);
        }
        // NAS sign-in and drive link tools - not on the publisher PC.
        if (MainForm.ReleasesRootOverride == null && !NasLayout.IsPublisherPc())
        {
            var login = new Button { Text = Localization.T("SelfStatusNasLogin") };
            Theme.Action(login, 190);
            // The login dialog is modal and synchronous, so no disable/enable guard is needed
            // here.
            login.Click += (_, _) => AskAndSaveNasLogin();
            bar.Controls.Add(login);
            var nasTest = new Button { Text = Localization.T("SelfStatusNasTest") };
            Theme.Action(nasTest, 190);
            nasTest.Click += async (_, _) =>
            {
                nasTest.Enabled = false;
                try
                {
                    // AccessTest runs on the thread pool and returns (ok, text) pairs. The "OK
                    // " and "FAIL  " prefixes are both six characters so the lines line up.
                    var lines = await Task.Run(NasCredentialService.AccessTest);
                    int fails = lines.Count(l => !l.ok);
                    var text = string.Join(Environment.NewLine,
                        lines.Select(l => (l.ok ? "OK    " : "FAIL  ") + l.text));
                    // Any failed line adds the admin hint at the end, and the box becomes a
                    // warning.
                    if (fails > 0)
                        text += Environment.NewLine + Environment.NewLine
                            + Localization.T("SelfStatusNasTestAdmin");
                    Box(text, nasTest.Text, icon: fails == 0
                        ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                }
                finally { if (!nasTest.IsDisposed) nasTest.Enabled = true; }
            };
            bar.Controls.Add(nasTest);
            // Probed off the UI thread - the label says "checking" until the answer is in.
            var awayInfo = new Label
            {
                AutoSize = true, ForeColor = Theme.TextDim, Margin = new Padding(6, 8, 3, 3),
                Text = Localization.T("SelfStatusAwayChecking"),
            };
            // Fire and forget: the slow status calls run off the UI thread, and only the label
            // update goes back through BeginInvoke.
            void RefreshAwayInfo() => Task.Run(() =>
            {
                var (_, ts) = TailscaleService.Status();
                string text = $"{Localization.T("SelfStatusNasDrive")}{NasLinkService.Describe()}   |   Tailscale: {ts}";
                // The form can be gone by the time this returns.
                try
                {
                    // BeginInvoke throws when the form has no window handle, that is once it has
                    // closed (the first call runs when it is shown). The empty catch leaves the
                    // label as it is then.
                    if (!IsDisposed)
                        BeginInvoke(new Action(() => awayInfo.Text = text));
                }
                catch { }
            });
            // The first update is tied to Shown, so the form has a window handle by the time
            // BeginInvoke is called.
            Shown += (_, _) => RefreshAwayInfo();
            var linkNow = new Button { Text = Localization.T("SelfStatusLinkDrive") };
            Theme.Secondary(linkNow, 210);
            linkNow.Click += async (_, _) =>
            {
                linkNow.Enabled = false;
                try
                {
                    // EnsureLinked runs off the UI thread. A linked result shows letter, remote
                    // and route; a failure shows the error. The drive label is refreshed either
                    // way.
                    var r = await Task.Run(NasLinkService.EnsureLinked);
                    Box(r.Linked ? $"{r.Letter} -> {r.Remote}  ({r.Route})"
                        : Localization.T("SelfStatusLinkFailed") + r.Error,
                        linkNow.Text, icon: r.Linked ? MessageBoxIcon.Information
                        : MessageBoxIcon.Warning);
                    RefreshAwayInfo();
                }
                finally { if (!linkNow.IsDisposed) linkNow.Enabled = true; }
            };
            bar.Controls.Add(linkNow);
            var startTs = new Button { Text = Localization.T("SelfStatusStartTailscale") };
            Theme.Secondary(startTs, 170);
            startTs.Click += async (_, _) =>
            {
                startTs.Enabled = false;
                try
                {
                    var r = await Task.Run(TailscaleService.Start);
                    // When starting needs a sign-in, the URL is opened in the default browser, and
                    // a failure to open it is ignored because the URL is in the message too.
                    if (r.LoginUrl != null)
                    {
                        try { Process.Start(new ProcessStartInfo(r.LoginUrl) { UseShellExecute = true }); }
                        catch { }
                    }
                    Box(r.Message + (r.LoginUrl != null ? Environment.NewLine + r.LoginUrl : ""),
                        startTs.Text, icon: r.Ok ? MessageBoxIcon.Information
                        : MessageBoxIcon.Warning);
                    RefreshAwayInfo();
                }
                finally { if (!startTs.IsDisposed) startTs.Enabled = true; }
            };
            bar.Controls.Add(startTs);
            bar.Controls.Add(awayInfo);
        }
        // MCP host controls - on every MCP host other than the Pi itself.
        if (McpHostService.IsHost
            && !Environment.MachineName.Equals("HOMELAB-PI", StringComparison.OrdinalIgnoreCase))
        {
            // THIS machine is the host - start and restart run here, no Pi in the loop.
            var start = new Button { Text = Localization.T("SelfStatusMcpStart") };
            var restart = new Button { Text = Localization.T("SelfStatusMcpRestart") };
            Theme.Secondary(start, 170); Theme.Secondary(restart, 190);
            // Shared by Start and Restart. Both buttons are turned off during either action, a
            // returned problem string is shown as a warning, and a refresh then shows the new MCP
            // state.
            async Task Op(Button clicked, Func<Task<string?>> action)
            {
                start.Enabled = restart.Enabled = false;
                try
                {
                    var problem = await action();
                    // The warning is skipped if the form closed during the action; the refresh
                    // that follows checks disposal itself.
                    if (problem != null && !IsDisposed)
                        Box(Localization.T("SelfStatusMcpActionFailed") + problem, clicked.Text,
                            icon: MessageBoxIcon.Warning);
                    await RefreshLiveAsync();
                }
                finally
                {
                    if (!start.IsDisposed) start.Enabled = true;
                    if (!restart.IsDisposed) restart.Enabled = true;
                }
            }
            start.Click += async (_, _) => await Op(start, McpHostService.StartAsync);
            restart.Click += async (_, _) => await Op(restart, McpHostService.RestartAsync);
            bar.Controls.Add(start);
            bar.Controls.Add(restart);
            var pair = new Button { Text = Localization.T("SelfStatusMcpPair") };
            Theme.Secondary(pair, 190);
            pair.Click += (_, _) =>
            {
                // A null code means there is nothing to pair with, which is reported as
                // information, not an error.
                var code = McpService.PairingCode();
                if (code == null)
                {
                    Box(Localization.T("SelfStatusMcpPairNone"), pair.Text, icon: MessageBoxIcon.Information);
                    return;
                }
                try
                {
                    // A failure to set the clipboard is caught and shown as a warning.
                    Clipboard.SetText(code);
                    Box(Localization.T("SelfStatusMcpPairDone"), pair.Text, icon: MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    Box(ex.Message, pair.Text, icon: MessageBoxIcon.Warning);
                }
            };
            bar.Controls.Add(pair);
        }
        // The note is shown only when the token button is off, that is when no token path exists.
        if (!set.Enabled)
        {
            bar.Controls.Add(new Label
            {
                AutoSize = true, ForeColor = Theme.TextDim, Margin = new Padding(6, 8, 3, 3),
                Text = Localization.T("SelfStatusTokenNoDrive"),
            });
        }
        return bar;
    }

    private bool AskAndSaveToken()
    {
        // The dialog is built inline and disposed at the end of the method, and the box is read
        // before that happens.
        using var form = new Form
        {
            Text = Localization.T("SelfStatusSetToken").TrimEnd('…'),
            StartPosition = FormStartPosition.CenterScreen,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false,
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = Theme.Page, ForeColor = Theme.Text, Font = Theme.Ui(9f),
            Padding = new Padding(16),
        };
        var inner = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 1,
        };
        inner.Controls.Add(new Label
        {
            AutoSize = true, MaximumSize = new Size(440, 0),
            Margin = new Padding(0, 0, 0, 8),
            Text = L("SelfStatusTokenHint", "Paste the read-only GitHub token for Obbetec/app-releases. It is saved " +
                  "only on this computer, in " + ReleaseSources.GitHubTokenPath + ", readable only by your Windows account.",
                  "Collez le jeton GitHub en lecture seule pour Obbetec/app-releases. Il est enregistré " +
                  "uniquement sur cet ordinateur, dans " + ReleaseSources.GitHubTokenPath + ", lisible seulement par votre compte Windows."),
        });
        var box = new TextBox
        {
            UseSystemPasswordChar = true, Width = 440,
            Margin = new Padding(0, 0, 0, 10),
        };
        inner.Controls.Add(box);
        var bar = new FlowLayoutPanel
        {
            AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill,
        };
        var save = new Button
        {
            Text = Localization.T("SelfStatusTokenSave"), DialogResult = DialogResult.OK,
            Enabled = false,
        };
        Theme.Primary(save, 110);
        // Only a blank box is refused; the text is sent to SaveToken as typed, and whitespace-only
        // input never enables Save.
        box.TextChanged += (_, _) => save.Enabled = box.Text.Trim().Length > 0;
        var cancel = new Button { Text = Localization.T("Cancel"), DialogResult = DialogResult.Cancel };
        Theme.Secondary(cancel, 110);
        bar.Controls.Add(save);
        bar.Controls.Add(cancel);
        var remove = new Button
        {
            Text = Localization.T("SelfStatusTokenRemove"), DialogResult = DialogResult.Retry,
            Visible = ReleaseSources.GitHubConfigured,
        };
        Theme.Secondary(remove, 140);
        bar.Controls.Add(remove);
        inner.Controls.Add(bar);
        form.Controls.Add(inner);
        form.AcceptButton = save;
        form.CancelButton = cancel;
        Theme.ApplyWindow(form);

        // Same outcome rules as the MCP dialog: null means success and returns true so the caller
        // rechecks, "" means a silent no, and other text becomes a warning.
        switch (form.ShowDialog(this))
        {
            case DialogResult.OK:
                if (box.Text.Trim().Length == 0) return false;  // nothing typed
                var saved = ReleaseSources.SaveToken(box.Text);
                // Cleared as soon as the token has been passed on, so it doesn't stay in the
                // control's text.
                box.Clear();
                if (saved == "") return false;
                if (saved is { } problem)
                    Box(Localization.T("SelfStatusTokenFailed") + problem, Text,
                        icon: MessageBoxIcon.Warning);
                else return true;
                break;
            case DialogResult.Retry:
                var removed = ReleaseSources.RemoveToken();
                box.Clear();
                if (removed == "") return false;
                if (removed is { } missed)
                    Box(Localization.T("SelfStatusTokenFailed") + missed, Text,
                        icon: MessageBoxIcon.Warning);
                else return true;
                break;
        }
        return false;
    }

    /// <summary>Save the NAS account (or forget it).</summary>
    private void AskAndSaveNasLogin()
    {
        using var form = new Form
        {
            Text = Localization.T("SelfStatusNasLogin").TrimEnd('…'),
            StartPosition = FormStartPosition.CenterScreen,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false,
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = Theme.Page, ForeColor = Theme.Text, Font = Theme.Ui(9f),
            Padding = new Padding(16),
        };
        var inner = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 1,
        };
        inner.Controls.Add(new Label
        {
            AutoSize = true, MaximumSize = new Size(440, 0), Margin = new Padding(0, 0, 0, 8),
            Text = Localization.T("SelfStatusNasLoginHint"),
        });
        // The user box starts with the saved user name when there is one; the password is never
        // filled in.
        var userBox = new TextBox { Width = 440, Margin = new Padding(0, 0, 0, 6),
            Text = NasCredentialService.SavedUser() ?? "" };
        var passBox = new TextBox
        {
            UseSystemPasswordChar = true, Width = 440, Margin = new Padding(0, 0, 0, 10),
        };
        inner.Controls.Add(new Label { AutoSize = true, Text = Localization.T("SelfStatusNasUser"),
            Margin = new Padding(0, 0, 0, 2) });
        inner.Controls.Add(userBox);
        inner.Controls.Add(new Label { AutoSize = true, Text = Localization.T("SelfStatusNasPass"),
            Margin = new Padding(0, 0, 0, 2) });
        inner.Controls.Add(passBox);
        var bar = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft,
            Dock = DockStyle.Fill };
        var save = new Button { Text = Localization.T("SelfStatusTokenSave"),
            DialogResult = DialogResult.OK, Enabled = false };
        Theme.Primary(save, 110);
        // The user name is trimmed for the check but the password is not, so a password of spaces
        // still counts.
        void Enable() => save.Enabled = userBox.Text.Trim().Length > 0 && passBox.Text.Length > 0;
        userBox.TextChanged += (_, _) => Enable();
        passBox.TextChanged += (_, _) => Enable();
        var cancel = new Button { Text = Localization.T("Cancel"), DialogResult = DialogResult.Cancel };
        Theme.Secondary(cancel, 110);
        var remove = new Button
        {
            Text = Localization.T("SelfStatusNasForget"), DialogResult = DialogResult.Retry,
            Visible = NasCredentialService.SavedUser() != null,
        };
        Theme.Secondary(remove, 150);
        bar.Controls.Add(save);
        bar.Controls.Add(cancel);
        bar.Controls.Add(remove);
        inner.Controls.Add(bar);
        form.Controls.Add(inner);
        form.AcceptButton = save;
        form.CancelButton = cancel;
        Theme.ApplyWindow(form);

        var result = form.ShowDialog(this);
        // "" stands for no action, so closing or cancelling shows no box. null means success and
        // shows the done message; any other text is the failure shown after the failed prefix.
        string? outcome = result switch
        {
            DialogResult.OK => NasCredentialService.Save(userBox.Text, passBox.Text),
            DialogResult.Retry => NasCredentialService.Remove(),
            _ => "",  // cancelled / closed - leave things alone, no confirmation
        };
        // Cleared before any message is shown, so the password doesn't stay in the control while
        // the box is open.
        passBox.Clear();
        if (outcome == "") return;
        Box(outcome == null ? Localization.T("SelfStatusNasLoginDone")
            : Localization.T("SelfStatusNasLoginFailed") + outcome,
            Text, icon: outcome == null ? MessageBoxIcon.Information
            : MessageBoxIcon.Warning);
    }

    /// <summary>The Pi-hole shortcut: find a reachable host, then open its admin page
    /// in the browser.</summary>
    private Control PiHolePanel()
    {
        var bar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true,
            Margin = new Padding(0, 0, 0, 8),
            BackColor = Theme.Page,
        };
        var note = new Label
        {
            AutoSize = true, ForeColor = Theme.Text,
            MaximumSize = new Size(720, 0),
            Margin = new Padding(8, 8, 0, 0),
        };
        var open = new Button { Text = Localization.T("PiHoleOpen") };
        Theme.Action(open, 150);
        open.Click += async (_, _) =>
        {
            open.Enabled = false;
            // The note is cleared on each click so an old failure doesn't stay visible next to a
            // new attempt.
            note.Text = "";
            try
            {
                // A null host means no Pi-hole answered, which shows the "down" note and opens
                // nothing.
                var ep = await PiHoleLink.FindReachableHostAsync();
                if (ep is null)
                {
                    note.Text = Localization.T("PiHoleDown");
                    return;
                }

                // The using only disposes the returned Process object, which can be null for a
                // shell launch; the browser keeps running.
                using (Process.Start(new ProcessStartInfo($"http://{ep}/admin/") { UseShellExecute = true })) { }
            }
            catch (Exception ex)
            {
                note.Text = ex.Message;
            }
            finally { open.Enabled = true; }
        };
        bar.Controls.Add(open);
        bar.Controls.Add(note);
        return bar;
    }

    /// <summary>The tool buttons: a click closes the window with the chosen tool's key,
    /// for the caller to launch.</summary>
    private Control ToolsPanel(IReadOnlyList<StatusTool> tools)
    {
        var bar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, Margin = new Padding(0, 0, 0, 8),
            BackColor = Theme.Page,
        };
        // One button per tool, in list order; disabled tools are shown but can't be clicked.
        foreach (var tool in tools)
        {
            var b = new Button { Text = tool.Text, Enabled = tool.Enabled };
            Theme.Action(b, 170);
            var key = tool.Key;
            // The window closes with OK and ChosenTool set; the caller reads the key and launches
            // the tool.
            b.Click += (_, _) => { ChosenTool = key; DialogResult = DialogResult.OK; Close(); };
            bar.Controls.Add(b);
        }
        return bar;
    }

    /// <summary>
    /// Each table has three columns: a 22-pixel dot, a 230-pixel bold name and a detail that fills
    /// the rest. AddRows lets AddRow go past the current row count.
    /// </summary>
    private static TableLayoutPanel NewTable()
    {
        var t = new TableLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, ColumnCount = 3,
            BackColor = Theme.Surface, Padding = new Padding(8),
            Margin = new Padding(0, 0, 0, 8), GrowStyle = TableLayoutPanelGrowStyle.AddRows,
        };
        t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 22));
        t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 230));
        t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        return t;
    }

    private static Label Heading(string text) => new()
    {
        Text = text, AutoSize = true, Font = Theme.Heading(11f),
        ForeColor = Theme.Text, Margin = new Padding(0, 10, 0, 4),
    };

    /// <summary>
    /// Uses RowCount as the next free row and then increments it, which is why every rebuild sets
    /// RowCount back to 0 after ClearRows.
    /// </summary>
    private static void AddRow(TableLayoutPanel t, HealthState state, string name, string detail)
    {
        int r = t.RowCount++;
        t.Controls.Add(new Dot(state), 0, r);
        t.Controls.Add(new Label
        {
            Text = name, AutoSize = true, Font = Theme.Ui(9f, FontStyle.Bold),
            ForeColor = Theme.Text, Margin = new Padding(3, 4, 3, 4),
        }, 1, r);
        // The detail wraps at 520 pixels wide instead of stretching the table.
        t.Controls.Add(new Label
        {
            Text = detail, AutoSize = true, MaximumSize = new Size(520, 0),
            ForeColor = Theme.Text, Margin = new Padding(3, 4, 3, 4),
        }, 2, r);
    }

    private static void ClearRows(TableLayoutPanel t)
    {
        // The list is copied first because Controls.Clear only detaches the controls; they are
        // disposed here so their handles and fonts are freed on each refresh.
        var old = t.Controls.Cast<Control>().ToList();
        t.Controls.Clear();
        foreach (var c in old) c.Dispose();
    }

    /// <summary>A coloured status dot.</summary>
    private sealed class Dot : Control
    {
        private readonly Color _color;
        public Dot(HealthState s)
        {
            // Ok is green, Issue pending, Broken missing, and Unknown or any other state is drawn
            // in the dim text colour.
            _color = s switch
            {
                HealthState.Ok => Theme.Ok,
                HealthState.Issue => Theme.Pending,
                HealthState.Broken => Theme.Missing,
                _ => Theme.TextDim,
            };
            Size = new Size(16, 20);
            Margin = new Padding(3, 4, 3, 4);
            // Transparent back colour with user painting lets the table's surface show around the
            // circle.
            SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.OptimizedDoubleBuffer
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
            BackColor = Color.Transparent;
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using var b = new SolidBrush(_color);
            // A 12-pixel circle at (2, 4) inside the 16 by 20 control sits level with the label
            // text beside it.
            e.Graphics.FillEllipse(b, 2, 4, 12, 12);
        }
    }

    /// <summary>Whether the folder exists - false too when the probe (UNC included) takes
    /// longer than two seconds, so a sleeping share can't stall the status refresh.</summary>
    private static async Task<bool> FolderThere(string path)
    {
        // The probe runs on the thread pool because Directory.Exists on a UNC path can block the
        // calling thread.
        var probe = Task.Run(() => Directory.Exists(path));
        // WhenAny returns the probe only if it finished first, so Result doesn't block. On a
        // timeout the answer is false, and the probe keeps running in the background until Windows
        // gives up.
        return await Task.WhenAny(probe, Task.Delay(TimeSpan.FromSeconds(2))) == probe && probe.Result;
    }

    private static long FolderSize(string dir)
    {
        try
        {
            // Every file in every subfolder is summed, so one unreadable entry fails the whole
            // scan and falls to the catch.
            return new System.IO.DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
        }
        catch (Exception ex)
        {
            // NAS or disk vanished underneath the scan - an unmeasured folder
            // shouldn't read as an empty one on the sizes strip, without a trace.
            Console.Error.WriteLine($"folder size {dir}: {ex.Message}");
            // Mb shows zero as "?", so a failed scan and an empty folder both read as unknown, not
            // as 0 MB.
            return 0;
        }
    }

    /// <summary>
    /// Uses binary megabytes with one decimal; for example, 1,572,864 bytes gives "1.5 MB".
    /// </summary>
    private static string Mb(long bytes) => bytes > 0 ? $"{bytes / 1024.0 / 1024.0:0.0} MB" : "?";
}
