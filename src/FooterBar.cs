namespace AppUpdater;

/// <summary>
/// The thin strip along the bottom of the main window: which PC this is and which App Updater runs
/// on it, the two facts a support call starts with.
/// </summary>
public sealed class FooterBar : Control
{
    public FooterBar()
    {
        Dock = DockStyle.Bottom;
        Height = Theme.Px(22);
        BackColor = Theme.Surface;
        var version = typeof(FooterBar).Assembly.GetName().Version?.ToString(3) ?? "";
        // Two labels, so a live language switch finds the version text whole.
        Controls.Add(new Label
        {
            Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight, Padding = new Padding(0, 0, 16, 0),
            ForeColor = Theme.TextDim, BackColor = Color.Transparent, Font = Theme.Ui(8f), UseMnemonic = false,
            Text = string.Format(Localization.T("SelfUpdateUnknown"), version)
        });
        Controls.Add(new Label
        {
            Dock = DockStyle.Left, AutoSize = true, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(16, 4, 0, 0),
            ForeColor = Theme.TextDim, BackColor = Color.Transparent, Font = Theme.Ui(8f), UseMnemonic = false,
            Text = Environment.MachineName
        });
    }
}
