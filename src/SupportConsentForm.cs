namespace AppUpdater;

// The remote-support agreement and its decision: turn support on (which pins the administrator's
// key the consent was given to), no thanks, or decide later. Closing the window records nothing.
// readOnly shows the same agreement to read only, with a Close button.
public sealed class SupportConsentForm : Form
{
    public SupportConsentForm(string adminKey, bool readOnly)
    {
        Text = Localization.T("ConsentRemoteSupport");
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(Theme.Px(700), Theme.Px(660));
        MinimumSize = new Size(Theme.Px(540), Theme.Px(460));
        Theme.FitToWorkArea(this);
        BackColor = Theme.Page; ForeColor = Theme.Text; Font = Theme.Ui(9);

        var title = new Label
        {
            Dock = DockStyle.Top, AutoSize = false, Height = 64, Padding = new Padding(16, 12, 16, 0),
            Text = Localization.T(readOnly ? "ConsentRemoteSupport" : "ConsentAllowObbetecSupportTo"),
            Font = Theme.Heading(12), ForeColor = Theme.Text
        };

        var body = new TextBox
        {
            Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
            BackColor = Theme.Surface, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle,
            Font = new Font("Segoe UI", 9.5f),
            Text = SupportEula.Text.Replace("\r\n", "\n").Replace("\n", "\r\n") // CRLF for the TextBox
        };
        // The agreement opens at its start, not scrolled to the end.
        Shown += (_, _) => { body.SelectionStart = 0; body.SelectionLength = 0; };
        var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 8, 16, 8), BackColor = Theme.Page };
        panel.Controls.Add(body);

        var bar = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(16, 8, 16, 12), BackColor = Theme.Page
        };

        if (readOnly)
        {
            var close = new Button { Text = Localization.T("ConsentClose"), DialogResult = DialogResult.OK };
            Theme.Secondary(close, 120);
            bar.Controls.Add(close);
            AcceptButton = close;
        }
        else
        {
            var turnOn = new Button { Text = Localization.T("ConsentTurnOnRemoteSupport"), Enabled = false };
            Theme.Primary(turnOn, 280);
            var noThanks = new Button { Text = Localization.T("ConsentNoThanks") };
            Theme.Secondary(noThanks, 120);
            var later = new Button { Text = Localization.T("ConsentDecideLater"), DialogResult = DialogResult.Cancel };
            Theme.Secondary(later, 140);
            var read = new CheckBox { Text = Localization.T("ConsentIHaveReadAnd"), AutoSize = true, ForeColor = Theme.Text, Margin = new Padding(8, 10, 8, 0) };
            // Without the administrator's published key there is nothing to pin the consent to.
            read.CheckedChanged += (_, _) => turnOn.Enabled = read.Checked && adminKey.Length > 0;
            turnOn.Click += (_, _) =>
            {
                // Support must not run on a consent that was not saved.
                if (!SupportConsent.Accept(adminKey)) { CouldNotSave(); return; }
                ServiceHealth.Ok("support.consent", "turned on");
                DialogResult = DialogResult.OK;
            };
            noThanks.Click += (_, _) =>
            {
                if (!SupportConsent.TurnOff()) { CouldNotSave(); return; }
                DialogResult = DialogResult.No;
            };
            later.Click += (_, _) => SupportConsent.Defer();
            bar.Controls.Add(turnOn);
            bar.Controls.Add(noThanks);
            bar.Controls.Add(later);
            bar.Controls.Add(read);
            if (adminKey.Length == 0)
                bar.Controls.Add(new Label { Text = Localization.T("ConsentRemoteSupportCannotBe"), AutoSize = true, MaximumSize = new Size(Theme.Px(640), 0), ForeColor = Theme.Missing, Margin = new Padding(8, 10, 8, 0) });
            AcceptButton = turnOn;
            CancelButton = later;
        }

        // Controls.Add order = Z-order: Fill first, then Top, Bottom claim theirs.
        Controls.Add(panel);
        Controls.Add(title);
        Controls.Add(bar);
        Theme.ApplyWindow(this);
    }

    private void CouldNotSave() =>
        UiGuard.Box(this, Localization.T("ConsentYourChoiceCouldNot"), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
}
