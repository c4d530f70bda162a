/*
 * Builds a fixed, modal-style dialog that presents one release folder's app (name, newest version,
 * blurb or a fallback text, and a hint) and asks whether to start tracking it. The caller reads
 * the outcome from DialogResult: Yes comes from the track button and Cancel from the later button.
 * Enter and Esc map to those same buttons. The layout is a coloured header docked at the top, a
 * one-column body filling the middle and a button row docked at the bottom, with window-level
 * theming added once the native handle exists.
 */
using System.Drawing;
using System.Windows.Forms;

namespace AppUpdater;

/// <summary>
/// "New app spotted": one untracked release folder waiting for the user's decision. Start tracking it
/// (Yes) or leave it for later (Cancel).
/// </summary>
public sealed class NewAppForm : Form
{
    /// <summary>
    /// app.Entry is dereferenced unconditionally, so it must not be null, but NewestRelease may be.
    /// </summary>
    public NewAppForm(AppStatus app)
    {
        Text            = Localization.T("NewAppTitle");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition   = FormStartPosition.CenterParent;
        MinimizeBox     = false;
        MaximizeBox     = false;
        ShowInTaskbar   = false;
        ClientSize      = new Size(Theme.Px(560), Theme.Px(330));
        BackColor       = Theme.Page;
        ForeColor       = Theme.Text;
        Font            = Theme.Ui();

        var header = new Panel { Dock = DockStyle.Top, Height = Theme.Px(70), BackColor = Theme.Accent };
        var badge = new Label
        {
            Text = Localization.T("NewAppBadge"),
            AutoSize = false,
            Size = new Size(Theme.Px(78), Theme.Px(24)),
            Location = new Point(Theme.Px(20), Theme.Px(23)),
            TextAlign = ContentAlignment.MiddleCenter,
            BackColor = Theme.OnAccent,
            ForeColor = Theme.Accent,
            Font = Theme.Ui(8.5f, FontStyle.Bold),
        };
        var title = new Label
        {
            Text = Localization.T("NewAppTitle"),
            AutoSize = true,
            ForeColor = Theme.OnAccent,
            Font = Theme.Heading(15f),
            Location = new Point(Theme.Px(112), Theme.Px(20)),
        };
        header.Controls.AddRange(new Control[] { badge, title });

        // TopDown with WrapContents off keeps the four labels in a single column instead of
        // spilling into a second one.
        var body = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Padding = new Padding(Theme.Px(24), Theme.Px(18), Theme.Px(24), 0),
        };
        var name = new Label
        {
            Text = app.Entry.DisplayName,
            AutoSize = true,
            Font = Theme.Heading(14f),
            ForeColor = Theme.Text,
            Margin = new Padding(0, 0, 0, Theme.Px(2)),
        };
        // When no newest release exists, "?" is passed as the format argument rather than an empty
        // string.
        var version = new Label
        {
            Text = string.Format(Localization.T("NewAppVersion"), app.NewestRelease?.Version ?? "?"),
            AutoSize = true,
            ForeColor = Theme.TextDim,
            Font = Theme.Ui(8.5f),
            Margin = new Padding(0, 0, 0, Theme.Px(10)),
        };
        // With a width cap and zero height, the auto-sized label wraps at 510 px and grows
        // downward. That width fits inside the 560 px client less 24 px padding on each side.
        var blurb = new Label
        {
            Text = string.IsNullOrWhiteSpace(app.Entry.DisplayBlurb) ? Localization.T("NewAppNoBlurb") : app.Entry.DisplayBlurb,
            AutoSize = true,
            MaximumSize = new Size(Theme.Px(510), 0),
            ForeColor = Theme.Text,
            Margin = new Padding(0, 0, 0, Theme.Px(10)),
        };
        var hint = new Label
        {
            Text = Localization.T("NewAppHint"),
            AutoSize = true,
            MaximumSize = new Size(Theme.Px(510), 0),
            ForeColor = Theme.TextDim,
            Font = Theme.Ui(8.5f),
        };
        body.Controls.AddRange(new Control[] { name, version, blurb, hint });

        var track = new Button { Text = Localization.T("NewAppChoose"), DialogResult = DialogResult.Yes };
        Theme.Primary(track, Theme.Px(190));
        var hide = new Button { Text = Localization.T("NewAppLater"), DialogResult = DialogResult.Cancel };
        Theme.Secondary(hide, Theme.Px(130));
        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
            Padding = new Padding(Theme.Px(20), Theme.Px(10), Theme.Px(20), Theme.Px(16)),
        };
        // RightToLeft: the first control added sits rightmost.
        buttons.Controls.Add(hide);
        buttons.Controls.Add(track);

        // WinForms docks in reverse order of addition, so the header and button row claim their
        // edges first and the body, added first, fills only what is left.
        Controls.Add(body);
        Controls.Add(buttons);
        Controls.Add(header);
        AcceptButton = track;
        CancelButton = hide;
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Theming errors are swallowed so the dialog still opens, just unthemed.
        try { Theme.ApplyWindow(this); } catch { }
    }
}
