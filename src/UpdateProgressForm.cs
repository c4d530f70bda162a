namespace AppUpdater;

/// <summary>
/// The Update-all window: one row per app with its own bar and state (waiting, updating, done,
/// failed, skipped, restarting). Modeless; the batch keeps reporting into it, and every call is a
/// no-op once the user has closed it.
/// </summary>
public sealed class UpdateProgressForm : Form
{
    private readonly Dictionary<string, (ThemedProgressBar Bar, Label State)> _rows = new(StringComparer.OrdinalIgnoreCase);
    private readonly Label _heading;
    private readonly Button _close;

    public UpdateProgressForm(IEnumerable<(string Id, string DisplayName)> apps)
    {
        Text = Localization.T("UpdateProgressTitle");
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = false; MaximizeBox = false; ShowInTaskbar = false;
        BackColor = Theme.Page; ForeColor = Theme.Text; Font = Theme.Ui(9);

        _heading = new Label
        {
            Dock = DockStyle.Top, AutoSize = false, Height = Theme.Px(44), Padding = new Padding(16, 12, 16, 0),
            Font = Theme.Heading(12), ForeColor = Theme.Text, Text = Text
        };

        var table = new TableLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, ColumnCount = 3, Padding = new Padding(16, 4, 16, 4),
            GrowStyle = TableLayoutPanelGrowStyle.AddRows
        };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Theme.Px(180)));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Theme.Px(140)));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        foreach (var (id, name) in apps)
        {
            var bar = new ThemedProgressBar { Dock = DockStyle.Fill, Height = Theme.Px(8), Maximum = 100, Margin = new Padding(0, Theme.Px(9), 12, 0) };
            var state = new Label { AutoSize = true, UseMnemonic = false, ForeColor = Theme.TextDim, Text = Localization.T("RowWaiting"), Margin = new Padding(0, 4, 0, 4) };
            table.Controls.Add(new Label { AutoSize = true, UseMnemonic = false, AutoEllipsis = true, Text = name, Margin = new Padding(0, 4, 8, 4) });
            table.Controls.Add(bar);
            table.Controls.Add(state);
            _rows[id] = (bar, state);
        }
        // A long batch scrolls instead of growing past the screen.
        var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Theme.Page };
        scroll.Controls.Add(table);

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(16, 8, 16, 12), BackColor = Theme.Page
        };
        // Closing only hides the report: the batch itself goes on.
        _close = new Button { Text = Localization.T("Close") };
        Theme.Secondary(_close, 110);
        _close.Click += (_, _) => Close();
        buttons.Controls.Add(_close);

        ClientSize = new Size(Theme.Px(620), Math.Min(Theme.Px(140) + _rows.Count * Theme.Px(30), Theme.Px(520)));
        Controls.Add(scroll);
        Controls.Add(_heading);
        Controls.Add(buttons);
        CancelButton = _close;
        Theme.ApplyWindow(this);
    }

    /// <summary>The app's install has started; with a percentage, how far it is.</summary>
    public void SetUpdating(string id, int? percent = null) =>
        Set(id, percent is int p ? string.Format(Localization.T("RowUpdatingPct"), p) : Localization.T("RowUpdating"),
            Theme.Text, percent ?? 0);

    /// <summary>Installed; <paramref name="versionText"/> is the version now in place.</summary>
    public void SetDone(string id, string versionText) =>
        Set(id, string.Format(Localization.T("RowDone"), versionText), Theme.Ok, 100);

    public void SetFailed(string id, string reason) =>
        Set(id, string.Format(Localization.T("RowFailed"), reason), Theme.Missing, null);

    public void SetSkipped(string id, string reason) =>
        Set(id, string.Format(Localization.T("RowSkipped"), reason), Theme.TextDim, null);

    /// <summary>App Updater itself: it closes and restarts to finish its own update.</summary>
    public void SetRestarting(string id) =>
        Set(id, Localization.T("RowRestarting"), Theme.Pending, 100);

    /// <summary>The batch is over. Safe to call more than once.</summary>
    public void MarkFinished()
    {
        if (IsDisposed) return;
        Text = _heading.Text = Localization.T("UpdateProgressDone");
        Theme.Primary(_close, 110);
    }

    private void Set(string id, string text, Color color, int? value)
    {
        if (IsDisposed || !_rows.TryGetValue(id, out var row)) return;
        row.State.Text = text;
        row.State.ForeColor = color;
        if (value is int v) row.Bar.Value = v;
    }
}
