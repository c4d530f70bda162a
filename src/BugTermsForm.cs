namespace AppUpdater;

// The Terms & Conditions gate for the bug reporter: shown before a bug is
// recorded. Accept records the consent; at the first gate, decline records the
// refusal, while closing the window records nothing. readOnly shows the same
// text from the Bug-Report Viewer for anyone who wants to re-read it.
public sealed class BugTermsForm : Form
{
    /// <summary>
    /// Set only after the consent was recorded. It stays false on cancel, decline or close, and
    /// always in read-only mode.
    /// </summary>
    public bool Accepted { get; private set; }

    public BugTermsForm(bool readOnly = false, bool atStart = false)
    {
        Text = Localization.T("BugTermsTitle");
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(Theme.Px(700), Theme.Px(660));
        MinimumSize = new Size(Theme.Px(540), Theme.Px(460));
        Theme.FitToWorkArea(this);                 // small displays: clamp the contract
        BackColor = Theme.Page; ForeColor = Theme.Text; Font = Theme.Ui(9);

        var title = new Label
        {
            Dock = DockStyle.Top,
            AutoSize = false,
            Height = 64,
            Padding = new Padding(16, 12, 16, 0),
            Text = Localization.T(readOnly ? "BugTermsTitle" : (atStart ? "BugTermsHeadingStart" : "BugTermsHeading")),
            Font = Theme.Heading(12),
            ForeColor = Theme.Text
        };

        var body = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
            BackColor = Theme.Surface, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle,
            Font = new Font("Segoe UI", 9.5f),
            Text = (readOnly ? SupportEula.BugTerms : SupportEula.Text).Replace("\r\n", "\n").Replace("\n", "\r\n") // CRLF for the TextBox, whatever the source file's line endings are
        };
        // When the window first appears, the caret goes to the top with nothing selected, so the
        // terms open at their start.
        Shown += (_, _) => { body.SelectionStart = 0; body.SelectionLength = 0; };

        var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 8, 16, 8), BackColor = Theme.Page };
        panel.Controls.Add(body);

        var bar = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(16, 8, 16, 12),
            BackColor = Theme.Page
        };

        var btnFull = new Button { Text = Localization.T("BugTermsFull") };
        Theme.Secondary(btnFull, 230);
        // The full terms open as a nested modal owned by this dialog and are disposed when it
        // closes.
        btnFull.Click += (_, _) => { using var full = new SupportConsentForm("", readOnly: true); full.ShowDialog(this); };

        if (readOnly)
        {
            var close = new Button { Text = Localization.T("ConsentClose"), DialogResult = DialogResult.OK };
            Theme.Secondary(close, 120);
            // In a right-to-left flow the first control added sits at the far right.
            bar.Controls.Add(close);
            bar.Controls.Add(btnFull);
            AcceptButton = close;
        }
        else
        {
            var agree = new Button { Text = Localization.T("BugTermsAgree"), Enabled = false };
            Theme.Primary(agree, 150);
            // At the first gate the secondary button declines the terms;
            // otherwise it is a plain cancel.
            var cancel = new Button
            {
                Text = Localization.T(atStart ? "BugTermsDecline" : "Cancel"),
                DialogResult = DialogResult.Cancel
            };
            // Only the first gate records a refusal. The dialog closes with Cancel whether or not
            // the record succeeds.
            if (atStart)
                cancel.Click += (_, _) => BugConsent.Record(false);
            Theme.Secondary(cancel, 110);
            var read = new CheckBox
            {
                Text = Localization.T("ConsentIHaveReadAnd"),
                AutoSize = true,
                ForeColor = Theme.Text,
                Margin = new Padding(8, 10, 8, 0)
            };
            read.CheckedChanged += (_, _) => agree.Enabled = read.Checked;
            agree.Click += (_, _) =>
            {
                // The agreement must actually be recorded before the dialog
                // reports acceptance.
                if (!BugConsent.Record(true))
                {
                    UiGuard.Box(this,
                        Localization.T("ConsentYourChoiceCouldNot"),
                        Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return; // window stays open — the user can retry or cancel
                }
                Accepted = true;
                DialogResult = DialogResult.OK;
                Close();
            };
            bar.Controls.Add(agree);
            bar.Controls.Add(cancel);
            bar.Controls.Add(read);
            // Enter clicks Agree, which does nothing while the box is unticked.
            AcceptButton = agree;
            // Esc clicks this button too, so at the first gate Esc also records a refusal. Only
            // the window's close box records nothing.
            CancelButton = cancel;
        }

        // Controls.Add order = Z-order: Fill first, then Top, Bottom claim theirs.
        Controls.Add(panel);
        Controls.Add(title);
        Controls.Add(bar);
        Theme.ApplyWindow(this);
    }
}
