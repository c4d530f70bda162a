/*
 * Modal dialog that lists the given candidates unchecked, lets the user tick any subset, and
 * exposes the ticked ones through SelectedCandidates. Select all and Select none only change check
 * marks. The result is copied only in the OK click handler, so a caller reading SelectedCandidates
 * after Cancel or after closing the window gets the empty list it started with.
 */
namespace AppUpdater;

/// <summary>Discovered unregistered app folders, shown right after Scan when there's something to add.</summary>
public sealed class RegisterAppsForm : Form {
    /// <summary>
    /// Stays empty unless OK is clicked, and is then replaced with a new list of the items checked
    /// at that moment.
    /// </summary>
    public List<NewAppCandidate> SelectedCandidates { get; private set; } = new();
    private readonly CheckedListBox _list;

    public RegisterAppsForm(List<NewAppCandidate> candidates) {
        Text = Localization.T("RegisterAppsTitle");
        Width = Theme.Px(640);
        Height = Theme.Px(460);
        MinimumSize = new Size(Theme.Px(480), Theme.Px(300));
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        BackColor = Theme.Page;
        ForeColor = Theme.Text;

        var intro = new Label { Text = Localization.T("RegisterAppsHeading"), Dock = DockStyle.Top, Height = 76, Padding = new Padding(10, 10, 10, 0) };
        _list = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false, BorderStyle = BorderStyle.None, BackColor = Theme.Surface, ForeColor = Theme.Text };
        // Every candidate starts unchecked, so OK without ticking anything yields an empty list.
        foreach (NewAppCandidate c in candidates) _list.Items.Add(c, false);

        Button ok = new() { Text = Localization.T("RegisterSelected"), AutoSize = true, AutoSizeMode = AutoSizeMode.GrowOnly, MinimumSize = new Size(Theme.Px(150), Theme.Px(30)), Padding = new Padding(Theme.Px(8), 0, Theme.Px(8), 0), DialogResult = DialogResult.OK, FlatStyle = FlatStyle.Flat, Font = new Font(Font, FontStyle.Bold), BackColor = Theme.Ok, ForeColor = Theme.OnAccent };
        ok.FlatAppearance.BorderSize = 0;
        // Click runs before the button's DialogResult closes the form, so the list is set by the
        // time ShowDialog returns. Enter reaches this handler too, through AcceptButton.
        ok.Click += (_, _) => { SelectedCandidates = _list.CheckedItems.Cast<NewAppCandidate>().ToList(); };
        Button cancel = new() { Text = Localization.T("Cancel"), Width = 80, Height = 30, DialogResult = DialogResult.Cancel };
        Theme.Secondary(cancel, 80);
        Button all = new() { Text = Localization.T("SelectAll"), Width = 90, Height = 30 };
        Theme.Secondary(all, 90);
        all.Click += (_, _) => SetAllChecked(true);
        Button none = new() { Text = Localization.T("SelectNone"), Width = 90, Height = 30 };
        Theme.Secondary(none, 90);
        none.Click += (_, _) => SetAllChecked(false);

        FlowLayoutPanel left = new() { Dock = DockStyle.Left, FlowDirection = FlowDirection.LeftToRight, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowOnly, WrapContents = false };
        left.Controls.Add(all);
        left.Controls.Add(none);

        FlowLayoutPanel right = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
        right.Controls.Add(ok);
        right.Controls.Add(cancel);

        Panel bottom = new() { Dock = DockStyle.Bottom, Height = 46, Padding = new Padding(10, 8, 10, 8) };
        bottom.Controls.Add(left);
        bottom.Controls.Add(right);

        AcceptButton = ok;
        CancelButton = cancel;
        // Docking lays out the last added control first, so intro and bottom take their edges
        // before the Fill list takes the space left between them. Another order would let the list
        // run under the other controls.
        Controls.Add(_list);
        Controls.Add(bottom);
        Controls.Add(intro);
        Theme.ApplyWindow(this);
    }

    private void SetAllChecked(bool value) {
        // Goes through every index; with no candidates the loop does nothing.
        for (int i = 0; i < _list.Items.Count; i++) _list.SetItemChecked(i, value);
    }
}
