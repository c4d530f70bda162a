using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AppUpdater;

/// <summary>
/// Manages the allowlist files on the NAS that scope each app's auto-update - the same
/// files ApplyMachineList reads.
/// </summary>
public sealed class MachineManagerForm : Form
{
    private readonly string _nasRoot;
    private readonly List<AppStatus> _allApps;
    private readonly ComboBox _cmbMachine;
    private readonly CheckedListBox _clbApps;
    private readonly Label _lblSelectedApp;
    private readonly ComboBox _cmbVersion;
    private readonly Label _lblCurrentPin;
    private readonly Button _btnSetPin;
    private readonly Button _btnClearPin;
    private readonly Button _btnSave;
    private readonly Button _btnInstall;
    private readonly Label _lblStatus;
    private string? _currentMachine;
    private DateTime? _reportUtc;

    // Work computers that read their allowlist from a Linux feed of their own instead of the NAS,
    // keyed by hostname; filled by LoadMachineList.
    private readonly Dictionary<string, string> _linuxFeeds =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>One Linux feed per machine, so an admin can have several Linux PCs with different
    /// entitlements.</summary>
    private bool IsLinux(string machine) => _linuxFeeds.ContainsKey(machine);

    /// <summary>Where a machine's allowlist pages live - the NAS everywhere, the PC's own feed on
    /// the Linux work computers. The one seam the whole form goes through, so every site reaches
    /// out together or not at all.</summary>
    private string MachinesDir(string machine) =>
        _linuxFeeds.TryGetValue(machine, out var feed) ? Path.Combine(feed, "_machines") : Path.Combine(_nasRoot, "_machines");

    /// <summary>The apps a machine can even be offered - the Linux feed's own manifest on those
    /// machines, the NAS catalogue (scan or desk list, whatever is in effect) on the fleet. The one
    /// seam the listing goes through, so the page never offers an app the feed does not carry.</summary>
    private List<AppStatus> AppsFor(string machine)
    {
        if (!_linuxFeeds.TryGetValue(machine, out var feed)) return _allApps;
        // Built once per feed per open dialog - every click (machine switch, TickWhere, LoadMachine,
        // RowText) used to re-read manifest.json and every releases.json off the NAS synchronously on
        // the UI thread. A dialog reopened later re-reads, so a freshly
        // published desk release still appears on the next open.
        if (_linuxApps.TryGetValue(machine, out var cached)) return cached;
        var apps = new List<AppStatus>();
        try
        {
            var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var manifest = JsonSerializer.Deserialize<ManifestFile>(File.ReadAllText(Path.Combine(feed, "manifest.json")), opts);
            foreach (var entry in manifest?.Apps ?? new List<AppEntry>())
            {
                var root = Path.Combine(feed, entry.ReleasesDir);
                var status = new AppStatus { Entry = entry, ReleasesRootDir = root };
                var feedJson = Path.Combine(root, "releases.json");
                if (File.Exists(feedJson))
                    status.Releases = JsonSerializer.Deserialize<ReleasesFile>(File.ReadAllText(feedJson), opts)?.Releases ?? new();
                apps.Add(status);
            }
        }
        catch (Exception ex)
        {
            // An unreadable Linux feed shows no apps rather than crashing the dialog the fleet
            // machines still need.
            Console.Error.WriteLine($"Linux feed unreadable for {machine}: {ex.Message}");
        }
        _linuxApps[machine] = apps;
        return apps;
    }

    private readonly Dictionary<string, List<AppStatus>> _linuxApps = new(StringComparer.OrdinalIgnoreCase);

    private HashSet<string> _machineNames = new();

    // The units' own last report (_machines/<host>/status.json, written by each agent).
    // A URL-deployed unit reports too, which is how it answers here.
    private Dictionary<string, string?> _installed = new(StringComparer.OrdinalIgnoreCase);

    public MachineManagerForm(string nasRoot, List<AppStatus> allApps)
    {
        _nasRoot = nasRoot;
        _allApps = allApps;
        Text = Localization.T("MmTitle");
        Width = Theme.Px(900); Height = Theme.Px(600); MinimumSize = new Size(Theme.Px(760), Theme.Px(480));
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Theme.Page; ForeColor = Theme.Text; Font = Theme.Ui();

        // Header band (Theme.cs): the title names the page as it is - NAS entitlements.
        var header = new Theme.Header { Height = Theme.Px(60) };
        var caption = new Label { Text = Localization.T("MmHeading"), AutoSize = true, Left = 16, Top = 8,
                                  ForeColor = Theme.OnAccent, BackColor = Color.Transparent, Font = Theme.Heading(13) };
        var captionSub = new Label { Text = Localization.T("MmSubtitle"), AutoSize = true, Left = 18, Top = 32,
                                     ForeColor = Theme.OnAccentDim, BackColor = Color.Transparent, Font = Theme.Ui(8.5f) };
        header.Controls.Add(caption); header.Controls.Add(captionSub);

        var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = Theme.Px(50), Padding = new Padding(Theme.Px(16), Theme.Px(10), Theme.Px(16), Theme.Px(10)), WrapContents = false, BackColor = Theme.Page };
        var lblM = new Label { Text = Localization.T("MmMachine"), AutoSize = true, Top = 8, Margin = new Padding(0, 8, 8, 0) };
        _cmbMachine = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
        _cmbMachine.SelectedIndexChanged += (_, _) => LoadMachine();
        // The form's own PC and the Linux work computers are marked next to the hostname.
        _cmbMachine.FormattingEnabled = true;
        _cmbMachine.Format += (_, e) =>
        {
            if (e.ListItem is not string m) return;
            if (IsThisPc(m)) e.Value = $"{m}  {Localization.T("MmThisPc")}";
            else if (IsLinux(m)) e.Value = $"{m}  {Localization.T("MmLinux")}";
        };
        top.Controls.Add(lblM);
        top.Controls.Add(_cmbMachine);

        // LEFT (filled area): the machine's checkbox list and its Select all/none.
        // RIGHT panel: the selected app's pin controls.
        var mid = new Panel { Dock = DockStyle.Fill };
        var right = new Panel { Dock = DockStyle.Right, Width = Theme.Px(320), BackColor = Theme.Page };

        // ALWAYS visible, one line above the list.
        var hint = new Label { Text = Localization.T("MmHint"), Dock = DockStyle.Top, Height = 24, Padding = new Padding(8, 4, 0, 0), ForeColor = Theme.TextDim, Font = Theme.Ui(8.5f) };

        var selBar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new Padding(6, 4, 6, 4), BackColor = Theme.Page };
        var btnAll = new Button { Text = Localization.T("MmSelectAll") }; Theme.Secondary(btnAll, 90); btnAll.Click += (_, _) => TickWhere(_ => true);
        var btnNone = new Button { Text = Localization.T("MmSelectNone") }; Theme.Secondary(btnNone, 90); btnNone.Click += (_, _) => TickWhere(_ => false);
        selBar.Controls.AddRange(new Control[] { btnAll, btnNone });

        _clbApps = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false, FormattingEnabled = true, BorderStyle = BorderStyle.None, BackColor = Theme.Surface, ForeColor = Theme.Text };
        _clbApps.Format += (_, e) => { if (e.ListItem is AppStatus a) e.Value = RowText(a); };
        _clbApps.SelectedIndexChanged += (_, _) => LoadSelectedAppPin();

        mid.Controls.Add(_clbApps);
        mid.Controls.Add(selBar);
        mid.Controls.Add(hint);

        // Selected app's name, above the pin controls.
        var pinWidth = Theme.Px(296);
        _lblSelectedApp = new Label { Text = Localization.T("MmSelectApp"), AutoSize = false, AutoEllipsis = true, Left = Theme.Px(12), Top = Theme.Px(12), Width = pinWidth, Height = Theme.Px(24), Font = Theme.Ui(9.5f, FontStyle.Bold) };

        var lblV = new Label { Text = Localization.T("MmPinTo"), AutoSize = true, Left = Theme.Px(12), Top = Theme.Px(44) };
        _cmbVersion = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Left = Theme.Px(12), Top = Theme.Px(66), Width = pinWidth };
        _lblCurrentPin = new Label { Text = "", AutoSize = false, AutoEllipsis = true, Left = Theme.Px(12), Top = Theme.Px(98), Width = pinWidth, Height = Theme.Px(20), ForeColor = Theme.TextDim, Font = Theme.Ui(8.5f) };
        _btnSetPin = new Button { Text = Localization.T("MmPinBtn") };
        Theme.Primary(_btnSetPin, pinWidth);
        _btnSetPin.AutoSize = false; _btnSetPin.SetBounds(Theme.Px(12), Theme.Px(126), pinWidth, Theme.Px(34));
        _btnSetPin.Click += (_, _) => SetPin();
        _btnClearPin = new Button { Text = Localization.T("MmClearPinBtn") };
        Theme.Secondary(_btnClearPin, pinWidth);
        _btnClearPin.AutoSize = false; _btnClearPin.SetBounds(Theme.Px(12), Theme.Px(168), pinWidth, Theme.Px(34));
        _btnClearPin.Click += (_, _) => ClearPin();

        right.Controls.AddRange(new Control[] { _lblSelectedApp, lblV, _cmbVersion, _lblCurrentPin, _btnSetPin, _btnClearPin });

        // Bottom bar.
        var bottom = new Panel { Dock = DockStyle.Bottom, Height = Theme.Px(50), Padding = new Padding(Theme.Px(16), Theme.Px(9), Theme.Px(16), Theme.Px(9)) };
        var btnRow = new FlowLayoutPanel { Dock = DockStyle.Right, AutoSize = true, WrapContents = false, FlowDirection = FlowDirection.LeftToRight };
        _btnInstall = new Button { Text = Localization.T("MmInstallBtn") };
        Theme.Primary(_btnInstall, 180);
        _btnInstall.Click += async (_, _) => await InstallTickedAsync();
        _btnSave = new Button { Text = Localization.T("MmSaveBtn") };
        Theme.Secondary(_btnSave, 150);
        _btnSave.Margin = new Padding(0);
        _btnSave.Click += (_, _) => SaveEntitlements();
        btnRow.Controls.Add(_btnInstall);
        btnRow.Controls.Add(_btnSave);
        _lblStatus = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true, ForeColor = Theme.TextDim, Font = Theme.Ui(8.5f) };
        bottom.Controls.Add(_lblStatus);
        bottom.Controls.Add(btnRow);

        Controls.Add(mid);
        Controls.Add(right);
        Controls.Add(bottom);
        Controls.Add(top);
        Controls.Add(header);

        LoadMachineList();
        Theme.ApplyWindow(this);
    }

    /// <summary>Every folder directly under _machines, including hostnames nothing has connected
    /// from yet, plus the machines of every Linux feed next to the NAS root.</summary>
    private void LoadMachineList()
    {
        _machineNames.Clear();
        var machinesDir = Path.Combine(_nasRoot, "_machines");
        if (Directory.Exists(machinesDir))
            foreach (var d in Directory.GetDirectories(machinesDir)) _machineNames.Add(Path.GetFileName(d));

        // Linux work computers: each is its own little feed, found as any release root next to the
        // NAS root that carries a _machines folder - listing straight off the disk like the fleet.
        _linuxFeeds.Clear();
        _linuxApps.Clear();
        try
        {
            var releasesRoot = Directory.GetParent(_nasRoot)?.FullName;
            if (releasesRoot is not null)
                foreach (var root in Directory.GetDirectories(releasesRoot))
                {
                    var feed = Path.Combine(root, "_release-linux");
                    var machines = Path.Combine(feed, "_machines");
                    if (!File.Exists(Path.Combine(feed, "manifest.json")) || !Directory.Exists(machines)) continue;
                    foreach (var d in Directory.GetDirectories(machines))
                    {
                        var name = Path.GetFileName(d);
                        if (_machineNames.Contains(name)) continue;
                        _machineNames.Add(name);
                        _linuxFeeds[name] = feed;
                    }
                }
        }
        catch (Exception ex) { Console.Error.WriteLine($"Linux machines not listed: {ex.Message}"); }

        _cmbMachine.Items.Clear();
        foreach (var name in _machineNames.OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
            _cmbMachine.Items.Add(name);
        if (_cmbMachine.Items.Count > 0) _cmbMachine.SelectedIndex = 0;
    }

    private void LoadMachine()
    {
        _currentMachine = _cmbMachine.SelectedItem as string;
        if (_currentMachine is null) return;

        var file = Path.Combine(MachinesDir(_currentMachine), _currentMachine, "entitlements.txt");
        HashSet<string>? allowed = null;
        try
        {
            if (File.Exists(file))
            {
                var ids = File.ReadAllLines(file)
                    .Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith('#'))
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                // A file that exists but holds nothing recognisable is treated as unrestricted,
                // mirroring what ApplyMachineList does at the consumer - so the checkboxes
                // reflect what this machine actually does right now.
                if (ids.Count > 0) allowed = ids;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The previous machine's ticks go, so Save or Install cannot write them into this one.
            _clbApps.Items.Clear();
            _lblStatus.Text = string.Format(Localization.T("MmReadFail"), _currentMachine, ex.Message); return;
        }

        LoadInstalled(_currentMachine);
        _clbApps.Items.Clear();
        var apps = AppsFor(_currentMachine);
        foreach (var a in apps.OrderBy(s => s.Entry.Name, StringComparer.OrdinalIgnoreCase))
        {
            var isAllowed = allowed is null || allowed.Contains(a.Entry.Id);
            _clbApps.Items.Add(a, isAllowed);
        }
        _lblStatus.Text = (allowed is null
            ? string.Format(Localization.T("MmUnrestricted"), _currentMachine)
            : string.Format(Localization.T("MmEntitled"), _currentMachine, allowed.Count, _installed.Count))
              + (_reportUtc is { } u ? string.Format(Localization.T("MmReportAgo"), Ago(DateTime.UtcNow - u)) : Localization.T("MmNoReport"));
    }

    private void LoadInstalled(string machine)
    {
        _installed = new(StringComparer.OrdinalIgnoreCase);
        _reportUtc = null;
        try
        {
            // The newest report on the NAS first; the Linux feed keeps the one-file shape its own
            // agent writes.
            var statusFile = Path.Combine(MachinesDir(machine), machine, "status.json");
            if (!_linuxFeeds.ContainsKey(machine))
                statusFile = NasLayout.NewestStatusFile(_nasRoot, machine) ?? statusFile;
            if (!File.Exists(statusFile)) return;
            var snap = JsonSerializer.Deserialize<MachineStatusSnapshot>(File.ReadAllText(statusFile));
            if (snap is null) return;
            _reportUtc = snap.LastUpdatedUtc;
            foreach (var a in snap.Apps) _installed[a.Id] = a.InstalledVersion;
        }
        catch (Exception ex) { Console.Error.WriteLine($"machine report unreadable: {ex.Message}"); /* no report yet, or being rewritten */ }
    }

    private string RowText(AppStatus s)
    {
        var baseText = s.ToString();
        if (_reportUtc is null) return baseText;
        if (!_installed.TryGetValue(s.Entry.Id, out var v))
            return baseText + "   -  " + Localization.T("MmRowNotInstalled");
        var cur = v is null ? "?" : VersionUtil.Display(v);
        var latest = s.LatestRelease?.Version;
        var behind = VersionUtil.TryParse(v) is { } cv && VersionUtil.TryParse(latest) is { } rv && cv < rv;
        return baseText + "   -  " + string.Format(behind ? Localization.T("MmRowInstalledUpdate") : Localization.T("MmRowInstalled"), cur);
    }

    private static string Ago(TimeSpan t) =>
        t < TimeSpan.FromMinutes(60) ? string.Format(Localization.T("MmAgoMin"), Math.Max(1, (int)t.TotalMinutes))
        : t < TimeSpan.FromHours(48) ? string.Format(Localization.T("MmAgoHours"), (int)t.TotalHours)
        : string.Format(Localization.T("MmAgoDays"), (int)t.TotalDays);

    private void LoadSelectedAppPin()
    {
        _cmbVersion.Items.Clear();
        _lblCurrentPin.Text = "";
        if (_clbApps.SelectedItem is not AppStatus app || _currentMachine is null)
        {
            _lblSelectedApp.Text = Localization.T("MmSelectApp"); return;
        }
        _lblSelectedApp.Text = app.Entry.Name;
        foreach (var r in app.Releases.Select(r => (r, v: VersionUtil.TryParse(r.Version))).Where(x => x.v is not null)
                                      .OrderByDescending(x => x.v).Select(x => x.r))
            _cmbVersion.Items.Add(r.Version);
        if (_cmbVersion.Items.Count > 0) _cmbVersion.SelectedIndex = 0;

        var pinFile = Path.Combine(MachinesDir(_currentMachine), _currentMachine, $"{app.Entry.Id}-pin.txt");
        try
        {
            _lblCurrentPin.Text = File.Exists(pinFile) ? string.Format(Localization.T("MmPinned"), File.ReadAllText(pinFile).Trim()) : Localization.T("MmNotPinned");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _lblCurrentPin.Text = Localization.T("MmPinUnknown"); _lblStatus.Text = string.Format(Localization.T("MmPinReadFail"), ex.Message);
        }
    }

    private void SetPin()
    {
        if (_clbApps.SelectedItem is not AppStatus app || _currentMachine is null) return;
        if (_cmbVersion.SelectedItem is not string version) return;
        try
        {
            var dir = Path.Combine(MachinesDir(_currentMachine), _currentMachine);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, $"{app.Entry.Id}-pin.txt"), version);
            _lblCurrentPin.Text = string.Format(Localization.T("MmPinned"), version);
            _lblStatus.Text = string.Format(Localization.T("MmPinnedStatus"), app.Entry.Name, version, _currentMachine);
        }
        catch (Exception ex) { UiGuard.Box(this, string.Format(Localization.T("MmPinWriteFail"), ex.Message), Localization.T("MmHeading"), MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    private void ClearPin()
    {
        if (_clbApps.SelectedItem is not AppStatus app || _currentMachine is null) return;
        try
        {
            var pinFile = Path.Combine(MachinesDir(_currentMachine), _currentMachine, $"{app.Entry.Id}-pin.txt");
            if (File.Exists(pinFile)) File.Delete(pinFile);
            _lblCurrentPin.Text = Localization.T("MmNotPinned");
            _lblStatus.Text = string.Format(Localization.T("MmClearedStatus"), app.Entry.Name, _currentMachine);
        }
        catch (Exception ex) { UiGuard.Box(this, string.Format(Localization.T("MmPinRemoveFail"), ex.Message), Localization.T("MmHeading"), MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    // Test hooks (internal, InternalsVisibleTo the test project) - never called by production code.
    internal IEnumerable<string> MachineNamesForTest => _machineNames.OrderBy(n => n, StringComparer.OrdinalIgnoreCase);
    internal void SelectForTest(string machine) => _cmbMachine.SelectedItem = machine;
    internal List<string> CheckedIdsForTest() => _clbApps.CheckedItems.Cast<AppStatus>().Select(s => s.Entry.Id).ToList();
    internal int AppCountForTest => _clbApps.Items.Count;
    internal void TickForTest(string id)
    {
        for (int i = 0; i < _clbApps.Items.Count; i++)
            if (_clbApps.Items[i] is AppStatus s && s.Entry.Id == id) _clbApps.SetItemChecked(i, true);
    }
    /// <summary>The Save button's own path - writes the ticked set to the selected machine's _machines file,
    /// exactly like clicking Save: same removal prompt, same validation.</summary>
    internal bool SaveForTest() => SaveEntitlements();

    /// <summary>This form's own PC, by the hostname it reports (case-insensitive).</summary>
    private static bool IsThisPc(string machine) =>
        string.Equals(machine, MachineStatusService.SafeHostname(Environment.MachineName), StringComparison.OrdinalIgnoreCase);

    private void TickWhere(Func<AppStatus, bool> tick)
    {
        for (int i = 0; i < _clbApps.Items.Count; i++)
            if (_clbApps.Items[i] is AppStatus s) _clbApps.SetItemChecked(i, tick(s));
    }

    private async Task InstallTickedAsync()
    {
        var machine = _currentMachine; // read once, before any await
        if (machine is null) return;

        // The Linux feed's agent picks its batch up from the feed itself on its next pass - there
        // is no remote "trigger" to bother with, just a saved file.
        if (IsLinux(machine)) { if (SaveEntitlements()) _lblStatus.Text = string.Format(Localization.T("MmLinuxSaved"), machine); return; }

        // A ticked row can equally already be installed and simply be checked again - so the
        // question names what (if anything) still has to download. The old fixed
        // wording read as an error when nothing was actually missing.
        var toInstall = _clbApps.CheckedItems.Cast<AppStatus>()
            .Where(s => !_installed.ContainsKey(s.Entry.Id) && !string.Equals(s.Entry.Id, "appupdater", StringComparison.OrdinalIgnoreCase))
            .Select(s => s.Entry.Name).ToList();
        var what = _reportUtc is null ? Localization.T("MmWhatEvery") : toInstall.Count == 0 ? Localization.T("MmWhatNothing") : string.Join(", ", toInstall);
        if (UiGuard.Box(this, string.Format(Localization.T("MmInstallConfirm"), machine, what), Localization.T("MmHeading"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        if (!SaveEntitlements()) return;
        _btnInstall.Enabled = _btnSave.Enabled = false;
        UseWaitCursor = true;
        try
        {
            if (IsThisPc(machine))
            {
                // Runs the engine in THIS process on whichever account is logged in.
                var main = Application.OpenForms.OfType<MainForm>().FirstOrDefault();
                if (main is null) { _lblStatus.Text = Localization.T("MmSavedNextStart"); return; }
                // Named up front so the wait never reads as an application fault - several apps
                // may download one after another.
                _lblStatus.Text = string.Format(Localization.T("MmInstallingOn"), machine);
                var result = await main.ApplyMachineListNowAsync();
                if (IsDisposed) return; // The form closed while the download ran - touching the controls now throws.
                _lblStatus.Text = $"{machine}: {result}";
                UiGuard.Box(this, result, Localization.T("MmHeading"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                // The "install on that machine now" request: one request file the
                // machine's agent picks up.
                try
                {
                    await Task.Run(() => SupportService.SendRequest(_nasRoot, machine, "sync-entitlements", null, 60));
                    if (IsDisposed) return;
                    _lblStatus.Text = string.Format(Localization.T("MmSentTo"), machine);
                }
                catch (Exception ex)
                {
                    if (IsDisposed) return;
                    _lblStatus.Text = string.Format(Localization.T("MmSavedInstantFail"), machine, ex.Message);
                }
            }
        }
        finally
        {
            // Always runs - otherwise the buttons stay disabled on an otherwise-quiet screen if
            // anything here ever throws.
            if (!IsDisposed) { UseWaitCursor = false; _btnInstall.Enabled = _btnSave.Enabled = true; }
        }
    }

    /// <summary>Backs the checkbox ticks up into the selected machine's entitlements.txt on the NAS
    /// (what ApplyMachineList reads at the start of every run), returning false when there is
    /// nothing valid to save or the file could not be written - Install refuses on false rather
    /// than installing a set that was never saved.</summary>
    private bool SaveEntitlements()
    {
        if (_currentMachine is null) return false;
        var checkedIds = _clbApps.CheckedItems.Cast<AppStatus>().Select(s => s.Entry.Id).ToList();
        if (checkedIds.Count == 0)
        {
            UiGuard.Box(this, string.Format(Localization.T("MmTickOne"), _currentMachine), Localization.T("MmHeading"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }

        // Unticking an app the machine already has - confirm before saving.
        var removed = AppsFor(_currentMachine)
            .Where(s => !checkedIds.Contains(s.Entry.Id, StringComparer.OrdinalIgnoreCase) && _installed.ContainsKey(s.Entry.Id)
                        && !string.Equals(s.Entry.Id, "appupdater", StringComparison.OrdinalIgnoreCase))
            .Select(s => s.Entry.Name).ToList();
        if (removed.Count > 0 && UiGuard.Box(this, string.Format(Localization.T("MmRemoveConfirm"), string.Join(", ", removed), _currentMachine),
                Localization.T("MmHeading"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            return false;

        var machineDir = Path.Combine(MachinesDir(_currentMachine), _currentMachine);
        var file = Path.Combine(machineDir, "entitlements.txt");
        try
        {
            Directory.CreateDirectory(machineDir);
            var lines = new List<string> { $"# {_currentMachine} - managed from Machine Manager, {DateTime.Now:yyyy-MM-dd}" };
            lines.AddRange(checkedIds);
            File.WriteAllLines(file, lines);
            _lblStatus.Text = string.Format(Localization.T("MmSavedStatus"), _currentMachine, checkedIds.Count);
            return true;
        }
        catch (Exception ex) { UiGuard.Box(this, string.Format(Localization.T("MmSaveFail"), ex.Message), Localization.T("MmHeading"), MessageBoxButtons.OK, MessageBoxIcon.Error); return false; }
    }
}
