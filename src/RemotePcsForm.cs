/*
 * Shows the latest report of every PC found under the NAS root and lets an admin send a request to
 * the selected PC, then waits for that PC's answer. Send stores each request's Id with its host,
 * action and Nonce in _pending. The 3 s poll reads a result for each pending Id, removes each Id
 * that has an answer, and opens the remote desktop app on the matching pairing file when a
 * screen-session request succeeds. The rows are rebuilt when the window is shown, every 30 s,
 * after each answer and on Refresh. Until SetContext supplies the statuses and the releases root,
 * the viewer cannot find the app's exe.
 */
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Text.Json;

namespace AppUpdater;

/// <summary>
/// Admin's support desk. One row per reported PC with its status,
/// updater version, support consent and app problems, plus the
/// request buttons and a Refresh button.
/// </summary>
public sealed class RemotePcsForm : Form
{
    private readonly string _nasRoot;
    // Keyed by supportId; value is the action asked for (so the
    // screen path knows which pairing file the answer promises) and
    // that request's own Nonce.
    private readonly Dictionary<string, (string Host, string Action, string Nonce)> _pending = new();
    /// <summary>
    /// Each item's Tag holds the host name, which Selected returns and ApplyRows uses to restore
    /// the selection.
    /// </summary>
    private readonly ListView _list = new();
    private readonly Label _status = new()
    {
        Dock = DockStyle.Bottom, AutoSize = false,
        Height = Theme.Px(28),
        Padding = new Padding(Theme.Px(12), Theme.Px(6), Theme.Px(12), 0),
        ForeColor = Theme.TextDim,
    };
    /// <summary>
    /// Ticks from construction onward, but PollResultsAsync returns at once while nothing is
    /// pending.
    /// </summary>
    private readonly System.Windows.Forms.Timer _poll = new() { Interval = 3000 };
    /// <summary>
    /// The async Tick handler awaits file reads, so another tick can arrive mid-run; this flag
    /// drops that tick instead of polling the same Ids twice.
    /// </summary>
    private bool _polling;
    /// <summary>
    /// Returns an empty list by default, so RemoteDesktopExePath finds no app until SetContext
    /// replaces it.
    /// </summary>
    private Func<IReadOnlyList<AppStatus>> _allStatuses = () => Array.Empty<AppStatus>();
    private string _releasesRoot = "";
    private readonly bool _isAdmin;

    // The list refreshes every 30 s while this window is open, so
    // a PC that reports after the window was opened shows up without
    // a press.
    private readonly System.Windows.Forms.Timer _autoRefresh = new() { Interval = 30000 };
    /// <summary>
    /// Refresh can start from Shown, the 30 s timer, each answered poll and the button; this flag
    /// makes a call that overlaps a running one return without doing anything.
    /// </summary>
    private bool _refreshing;

    public RemotePcsForm(string nasRoot, bool isAdmin)
    {
        _nasRoot = nasRoot;
        _isAdmin = isAdmin;
        Text = Localization.T("RemotePcsRemotePCs");
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(Theme.Px(860), Theme.Px(520));
        BackColor = Theme.Page;
        ForeColor = Theme.Text;
        Font = Theme.Ui(9f);

        _list.Dock = DockStyle.Fill;
        _list.View = View.Details;
        _list.FullRowSelect = true;
        _list.MultiSelect = false;
        _list.Columns.Add(Localization.T("RemotePcsComputer"), 150);
        _list.Columns.Add(Localization.T("RemotePcsStatus"), 90);
        _list.Columns.Add(Localization.T("RemotePcsAppUpdater"), 90);
        _list.Columns.Add(Localization.T("RemotePcsSupport"), 90);
        _list.Columns.Add(Localization.T("RemotePcsProblems"), 300);

        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true,
            Padding = new Padding(10, 8, 10, 8), BackColor = Theme.Surface,
        };
        // These action strings go to SupportService.SendRequest as given, and PollResultsAsync
        // matches "screen-session" literally to decide whether to open a viewer.
        AddBtn(actions, Localization.T("RemotePcsCollectLogs"), "collect-logs", null);
        AddBtn(actions, Localization.T("RemotePcsVerifyInstalls"), "verify", null);
        AddBtn(actions, Localization.T("RemotePcsUpdateAll"), "update-all", null);
        AddBtn(actions, Localization.T("RemotePcsViewScreen"), "screen-session", null);
        AddBtn(actions, Localization.T("RemotePcsDiagnose"), "diagnose", null);
        var refresh = new Button { Text = Localization.T("RemotePcsRefresh") };
        Theme.Secondary(refresh, 110);
        refresh.Click += async (_, _) => await RefreshRowsAsync();
        actions.Controls.Add(refresh);

        Controls.Add(_list);
        Controls.Add(actions);
        Controls.Add(_status);
        Theme.ApplyWindow(this);

        _poll.Tick += async (_, _) => await PollResultsAsync();
        _poll.Start();
        // The admin key is only published for the real releases root.
        Shown += (_, _) =>
        {
            if (_isAdmin && MainForm.ReleasesRootOverride == null)
                SupportService.EnsureAdminKeyPublished(_nasRoot);
            if (!_isAdmin)
                _status.Text = Localization.T("RemotePcsOnlyTheMainPC");
            // The result is discarded, but RefreshRowsAsync catches its own exceptions, so nothing
            // escapes unobserved.
            _ = RefreshRowsAsync();
        };
        _autoRefresh.Tick += async (_, _) => await RefreshRowsAsync();
        _autoRefresh.Start();
        // Stops both timers so no tick runs against a closed form; the handlers also check
        // IsDisposed.
        FormClosed += (_, _) => { _poll.Stop(); _autoRefresh.Stop(); };
    }

    private async Task RefreshRowsAsync()
    {
        if (_refreshing || IsDisposed) return;
        _refreshing = true;
        try
        {
            // The NAS read runs on the thread pool so a slow share does not freeze the window; the
            // await resumes on the UI thread, where ApplyRows may touch the controls.
            var reports = await Task.Run(() => SupportService.ReadAllReports(_nasRoot));
            // The form may have closed while the read was in progress.
            if (!IsDisposed) ApplyRows(reports);
        }
        catch (Exception ex)
        {
            // A failed refresh must not kill the form: the next tick
            // or a press of Refresh tries again.
            Console.Error.WriteLine("auto refresh: " + ex.Message);
        }
        finally { _refreshing = false; }
    }

    /// <summary>
    /// Buttons are enabled only in admin mode. The width is about 9 px per character with a 120 px
    /// floor, so a 20-character label gets 180 px and a 10-character one gets 120.
    /// </summary>
    private void AddBtn(FlowLayoutPanel host, string text, string action, string? arg)
    {
        var b = new Button { Text = text, Enabled = _isAdmin };
        Theme.Secondary(b, Math.Max(120, text.Length * 9));
        b.Click += (_, _) => Send(action, arg);
        host.Controls.Add(b);
    }

    /// <summary>
    /// Consent is read back from the displayed Support column text, so it depends on ApplyRows
    /// writing exactly the RemotePcsAllowed string there.
    /// </summary>
    private (string host, bool consent)? Selected()
    {
        if (_list.SelectedItems.Count == 0) return null;
        var it = _list.SelectedItems[0];
        return ((string)it.Tag, it.SubItems[3].Text == Localization.T("RemotePcsAllowed"));
    }

    private void Send(string action, string? arg)
    {
        var sel = Selected();
        if (sel == null) { _status.Text = Localization.T("RemotePcsPickAPCFirst"); return; }
        // A request is sent only when a PC is selected and its latest report granted consent.
        if (!sel.Value.consent) { _status.Text = Localization.T("RemotePcsThatPCHasNot"); return; }
        try
        {
            var req = SupportService.SendRequest(_nasRoot, sel.Value.host, action, arg, 10);
            // Keyed by request Id, so several requests can be outstanding at once, each with its
            // own Nonce for the pairing-file lookup.
            _pending[req.Id] = (sel.Value.host, action, req.Nonce);
            _status.Text = string.Format(Localization.T("RemotePcsRequestSentWaitingFor"), sel.Value.host);
        }
        catch (Exception ex) { _status.Text = ex.Message; }
    }

    private async Task PollResultsAsync()
    {
        if (_polling || IsDisposed || _pending.Count == 0) return;
        _polling = true;
        try
        {
            // The keys are copied because the loop removes answered entries from the dictionary.
            foreach (var id in _pending.Keys.ToList())
            {
                var (host, action, nonce) = _pending[id];
                var r = await Task.Run(() => SupportService.ReadResult(_nasRoot, host, id));
                // With no result yet, the request stays pending and is checked again on the next
                // tick.
                if (r == null) continue;
                // The form can close during the await, so this check must come before any control
                // is touched.
                if (IsDisposed) return;
                // Removing the entry before acting on the answer means each result is handled only
                // once.
                _pending.Remove(id);
                _status.Text = $"{host}: {r.Detail}";
                // A screen view that worked leaves a pairing file for
                // this exact request; without that file there is
                // nothing to connect to, and nothing must open.
                if (action == "screen-session" && r.Ok)
                {
                    var expected = SupportService.ScreenPairingPath(_nasRoot, host, nonce);
                    if (await Task.Run(() => File.Exists(expected)))
                        OpenViewer(expected);
                    else
                        _status.Text = string.Format(Localization.T("RemotePcsNoValidScreenPairing"), host);
                }
                // If another refresh is already running, this call returns at once and the list
                // catches up on that refresh or the next one.
                await RefreshRowsAsync();
            }
        }
        catch (Exception ex)
        {
            // A folder that disappeared must not kill the form: the
            // next tick tries again.
            Console.Error.WriteLine("poll results: " + ex.Message);
        }
        finally { _polling = false; }
    }

    private void OpenViewer(string pairingFile)
    {
        var exe = RemoteDesktopExePath();
        if (exe == null) { _status.Text = Localization.T("RemotePcsRemoteDesktopAppNot"); return; }
        try
        {
            // The path is passed through ArgumentList, which quotes each element, so spaces in the
            // pairing path cannot split it.
            Process.Start(new ProcessStartInfo
            {
                FileName = exe,
                UseShellExecute = true,
                // Separate arguments, so the path stays one argument.
                ArgumentList = { "--connect", pairingFile },
            });
        }
        catch (Exception ex) { _status.Text = ex.Message; }
    }

    /// <summary>
    /// Looks for the app under the same two ids RemoteDesktopFirewall.Applies accepts. Returns null
    /// when neither id is present, when the resolved file does not exist, or when the lookup
    /// throws.
    /// </summary>
    private string? RemoteDesktopExePath()
    {
        try
        {
            var rda = _allStatuses().FirstOrDefault(a => a.Entry.Id is "remote-desktop-app" or "remote-desktop-app-rose");
            if (rda != null)
            {
                var p = ManifestService.ResolveLiveExePath(_releasesRoot, rda);
                if (File.Exists(p)) return p;
            }
        }
        catch (Exception ex) { Console.Error.WriteLine("find RDA: " + ex.Message); }
        return null;
    }

    public void SetContext(Func<IReadOnlyList<AppStatus>> allStatuses, string releasesRoot)
    {
        _allStatuses = allStatuses;
        _releasesRoot = releasesRoot;
    }

    /// <summary>
    /// Rebuilds every row from the reports. A report that throws while being read is logged and
    /// only that row is skipped.
    /// </summary>
    private void ApplyRows(List<JsonElement> reports)
    {
        // This runs every 30 s while the window is open:
        // keep the selection by computer so a refresh never takes
        // the highlight away from the row being worked on.
        var selected = _list.SelectedItems.Count > 0 ? _list.SelectedItems[0].Tag as string : null;

        // BeginUpdate and EndUpdate hold off repainting, so the cleared and refilled list is drawn
        // once.
        _list.BeginUpdate();
        _list.Items.Clear();
        foreach (var r in reports)
        {
            try
            {
                // A report without a "host" property throws here, and the catch below skips its
                // row.
                var name = r.GetProperty("host").GetString() ?? "?";
                var upVer = r.TryGetProperty("appUpdaterVersion", out var u) ? u.GetString() ?? "?" : "?";
                // Without a timestamp, MinValue makes the age huge, so the PC shows as plain
                // Offline rather than offline for some time.
                var generated = r.TryGetProperty("generatedUtc", out var g) ? g.GetDateTime() : DateTime.MinValue;
                var age = DateTime.UtcNow - generated;
                // A report 10 minutes old shows Online; one 20 minutes old shows offline with "20
                // min".
                var online = age < TimeSpan.FromMinutes(15);
                var problems = new List<string>();
                if (r.TryGetProperty("apps", out var apps) && apps.ValueKind == JsonValueKind.Array)
                {
                    foreach (var a in apps.EnumerateArray())
                    {
                        // Only apps whose "problem" is a JSON string are listed. Such an app
                        // without a "name" property throws, which drops the whole row.
                        if (a.TryGetProperty("problem", out var pr) && pr.ValueKind == JsonValueKind.String)
                            problems.Add(a.GetProperty("name").GetString() + ": " + pr.GetString());
                    }
                }
                var it = new ListViewItem(name) { Tag = name };
                it.SubItems.Add(online
                    ? Localization.T("RemotePcsOnline")
                    : (generated == DateTime.MinValue
                        ? Localization.T("RemotePcsOffline")
                        : string.Format(Localization.T("RemotePcsOfflineAgo"), Ago(age))));
                it.SubItems.Add(upVer);
                it.SubItems.Add(r.TryGetProperty("consent", out var c) && c.ValueKind == JsonValueKind.True
                    ? Localization.T("RemotePcsAllowed") : Localization.T("RemotePcsNotSetUp"));
                it.SubItems.Add(problems.Count == 0 ? "-" : string.Join("; ", problems));
                _list.Items.Add(it);
                // The selection is restored by case-insensitive host name. If that host is gone,
                // no row is selected.
                if (selected != null && string.Equals(name, selected, StringComparison.OrdinalIgnoreCase))
                    it.Selected = true;
            }
            catch (Exception ex) { Console.Error.WriteLine("row: " + ex.Message); }
        }
        // Tell the user why the list is empty.
        if (_list.Items.Count == 0)
            _status.Text = Localization.T("RemotePcsNoPCHasTurned");
        _list.EndUpdate();
    }

    /// <summary>
    /// Under an hour, whole minutes with a minimum of 1: 30 s gives "1 min". Under 48 hours, whole
    /// hours: 90 min gives "1 h". Otherwise whole days: 50 h gives "2 d".
    /// </summary>
    private static string Ago(TimeSpan t) => t switch
    {
        { } h when h < TimeSpan.FromMinutes(60) => $"{Math.Max(1, (int)h.TotalMinutes)} min",
        { } d when d < TimeSpan.FromHours(48) => $"{(int)d.TotalHours} h",
        var d => $"{(int)d.TotalDays} d",
    };
}
