namespace AppUpdater;

/// <summary>
/// The confirmation for Remove, in the app's own window style rather than an OS message box: the
/// file list, the exe-only reason, and one checkbox each for other copies and for settings folders.
/// </summary>
public sealed class DeleteConfirmForm : Form
{
    private readonly CheckBox _others, _settings;
    private readonly UpdateService.DeletePlan _plan;
    /// <summary>
    /// A box not shown never counts. This matters because _others starts checked even when there are
    /// no other copies. Decided from the plan, as the boxes are hidden once the dialog has closed.
    /// </summary>
    public bool AlsoOtherCopies => _others.Checked && _plan.OtherCopies.Count > 0;
    public bool AlsoSettings => _settings.Checked && _plan.SettingsFolders.Count > 0;

    public DeleteConfirmForm(string appName, UpdateService.DeletePlan plan)
    {
        _plan = plan;
        Text = string.Format(Localization.T("DelTitle"), appName);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false; MaximizeBox = false; ShowInTaskbar = false;
        ClientSize = new Size(Theme.Px(620), Theme.Px(400));
        BackColor = Theme.Page; ForeColor = Theme.Text;
        Font = Theme.Ui(9);

        var lines = new List<string> { Localization.T("DelWillRecycle"), "" };
        // A whole-folder removal lists the folder containing the exe. Otherwise only the exe path
        // itself is listed.
        lines.Add("  " + (plan.WholeFolder ? Path.GetDirectoryName(plan.LivePath) : plan.LivePath));
        // "source" selects one explanation. Any other non-null reason gets the shared-folder text.
        if (plan.ExeOnlyReason is not null) lines.Add("  " + Localization.T(plan.ExeOnlyReason == "source" ? "DelExeOnlySource" : "DelExeOnlyShared"));
        foreach (string shortcut in plan.Shortcuts) lines.Add("  " + shortcut);
        TextBox box;
        Button delete, cancel;
        Controls.Add(new Panel { Dock = DockStyle.Fill, Padding = new Padding(14), Controls =
        {
            (box = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, WordWrap = false, Dock = DockStyle.Fill,
                BackColor = Theme.Surface, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle,
                Text = string.Join(Environment.NewLine, lines) }),
            new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Padding = new Padding(0, 8, 0, 0), Controls =
            {
                (_others = new CheckBox { AutoSize = true, MaximumSize = new Size(590, 0), Checked = true, Visible = plan.OtherCopies.Count > 0,
                    Text = string.Format(Localization.T("DelOthers"), plan.OtherCopies.Count, string.Join(", ", plan.OtherCopies)) }),
                (_settings = new CheckBox { AutoSize = true, MaximumSize = new Size(590, 0), Checked = false, Visible = plan.SettingsFolders.Count > 0,
                    Text = string.Format(Localization.T("DelSettings"), string.Join(", ", plan.SettingsFolders)) }),
            } },
            // Cancel first in a right-to-left flow: the destructive action sits away from the window's edge.
            new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Padding = new Padding(0, 8, 0, 0), Controls =
            {
                (cancel = new Button { Text = Localization.T("DelCancel"), DialogResult = DialogResult.Cancel, AutoSize = true, FlatStyle = FlatStyle.Flat, BackColor = Theme.Surface, ForeColor = Theme.Text, Padding = new Padding(10, 2, 10, 2), FlatAppearance = { BorderColor = Theme.Line } }),
                (delete = new Button { Text = Localization.T("DelButton"), DialogResult = DialogResult.OK, AutoSize = true, FlatStyle = FlatStyle.Flat, BackColor = Theme.Missing, ForeColor = Theme.OnAccent, Padding = new Padding(10, 2, 10, 2), FlatAppearance = { BorderSize = 0 } }),
            } },
        } });
        // The list starts at the top, not scrolled to its last line.
        Shown += (_, _) => { box.SelectionStart = 0; box.SelectionLength = 0; };
        // Enter confirms and Esc cancels. Each button's DialogResult closes the dialog with that
        // result.
        AcceptButton = delete;
        CancelButton = cancel;
        // Applied last, once every child control exists.
        Theme.ApplyWindow(this);
    }
}
