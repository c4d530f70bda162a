/*
 * Window that lets the user pick one app from a combo box and shows that app's release entries as
 * cards, with a count of the entries whose version parses. The constructor builds the app list and
 * makes sure the updater itself is present with a release history. Selecting a row calls Render,
 * which records the app in _current. Theme, language, resize and first-show events then redraw
 * that same app. The optional checkbox writes the auto-show setting to the given state directory
 * on every toggle.
 */
namespace AppUpdater;

/// <summary>Change history of every app that keeps one, chosen from a picker. The cards are rebuilt when the theme, the language or the window size changes.</summary>
public sealed class ReleaseNotesForm : Form {
    private readonly IReadOnlyList<AppStatus> _apps;
    // One combo row per app, shown by its display name.
    private sealed record Item(AppStatus App) { public override string ToString() => App.Entry.DisplayName; }
    private readonly ComboBox _picker;
    private readonly FlowLayoutPanel _cards;
    /// <summary>
    /// Last app rendered. While it is null, Render falls back to an empty release list.
    /// </summary>
    private AppStatus _current;
    private readonly Label _total;

    // stateDir adds the checkbox that remembers whether the notes open automatically after an update.
    public ReleaseNotesForm(IReadOnlyList<AppStatus> apps, AppStatus self, string stateDir = null) {
        _picker = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 320 };
        _cards = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        _total = new Label { AutoSize = true, Margin = new Padding(12, 6, 0, 0) };

        // Copied so the removal and addition below never touch the caller's list. A null apps
        // gives an empty list.
        var list = apps?.ToList() ?? new List<AppStatus>();
        // A self without its own release list is replaced by one carrying the embedded release notes.
        if (self == null || self.Releases.Count == 0) {
            // The original self is removed so the picker does not show two rows for one app. The
            // replacement keeps its id when there was one.
            if (self != null) list.Remove(self);
            self = new AppStatus { Entry = new AppEntry { Id = self?.Entry.Id ?? "appupdater", Name = Localization.T("AppUpdaterTitle") }, ReleasesRootDir = "", Releases = Obbetec.WhatsNew.Releases() };
        }
        // Adds self only when the list does not already hold it, so the updater always has exactly
        // one row.
        if (!list.Contains(self)) list.Add(self);
        _apps = list;

        Text = Localization.T("NavReleaseNotes");
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(Theme.Px(760), Theme.Px(640));
        MinimumSize = new Size(Theme.Px(520), Theme.Px(400));
        Theme.FitToWorkArea(this);
        BackColor = Theme.Page;
        ForeColor = Theme.Text;
        Font = Theme.Ui(9.0f);

        var top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(16, 12, 16, 8), WrapContents = false };
        // A deterministic case-insensitive order (ordinal would put uppercase before all lowercase app names).
        foreach (AppStatus a in _apps.OrderBy(a => a.Entry.DisplayName, StringComparer.CurrentCultureIgnoreCase)) _picker.Items.Add(new Item(a));
        top.Controls.Add(_picker);
        top.Controls.Add(_total);

        var middle = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 0, 16, 8) };
        middle.Controls.Add(_cards);

        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(16, 8, 16, 12), FlowDirection = FlowDirection.RightToLeft };
        Button close = new() { Text = Localization.T("Close"), DialogResult = DialogResult.OK };
        Theme.Secondary(close, 110);
        bottom.Controls.Add(close);
        if (stateDir != null) {
            var auto = new CheckBox { Text = Localization.T("NotesAutoShow"), AutoSize = true, Margin = new Padding(0, 8, 24, 0), Checked = Obbetec.WhatsNew.GetAutoShow(stateDir) };
            auto.CheckedChanged += (_, _) => Obbetec.WhatsNew.SetAutoShow(stateDir, auto.Checked);
            bottom.Controls.Add(auto);
        }

        Controls.Add(middle);
        Controls.Add(top);
        Controls.Add(bottom);
        AcceptButton = close;
        // Attached before SelectedIndex is set below, so that assignment already renders the
        // preselected app.
        _picker.SelectedIndexChanged += (_, _) => { if (_picker.SelectedItem is Item i) Render(i.App); };
        // Preselects the given app, falling back to the first row.
        _picker.SelectedIndex = Math.Max(0, _picker.Items.Cast<Item>().ToList().FindIndex(i => ReferenceEquals(i.App, self)));
        Theme.ApplyWindow(this);
        // Rebuilds the cards when the theme or the language changes while the form is open.
        Action rebuild = () => { if (!IsDisposed) { BackColor = Theme.Page; ForeColor = Theme.Text; Render(_current); } };
        // Both events are static, so the handlers are removed on Dispose. Otherwise the events
        // would keep the closed form alive. The IsDisposed check covers a change raised during
        // teardown.
        Theme.LiveChanged += rebuild;
        Localization.LiveChanged += rebuild;
        Disposed += (_, _) => { Theme.LiveChanged -= rebuild; Localization.LiveChanged -= rebuild; };
        // Rebuilds at the new width once resizing ends.
        ResizeEnd += (_, _) => Render(_current);
        // Renders again once shown, when the client width has been laid out.
        Shown += (_, _) => Render(_current);
    }

    private void Render(AppStatus app) {
        _current = app;
        // A null app yields no cards and a count of zero.
        List<ReleaseEntry> rels = app?.Releases ?? new List<ReleaseEntry>();
        ChangeCards.Fill(_cards, rels);
        // Counts only the entries with a parseable version.
        int shown = rels.Count(r => VersionUtil.TryParse(r.Version) != null);
        // Exactly one parseable version picks the singular text. Zero or several pick the plural.
        // For example, three entries where one version fails to parse show 2 with the plural text.
        _total.Text = string.Format(Localization.T(shown == 1 ? "NRelease1" : "NReleases"), shown);
        _total.ForeColor = Theme.TextDim;
    }
}
