using Obbetec.Pad;

namespace AppUpdater;

/// <summary>
/// The switches at the foot of the sidebar: language (EN/FR), appearance (light/dark) and the
/// game controller (auto/on/off). Each acts at once and is saved on this PC; a language or
/// appearance fixed in this PC's NAS config is shown but cannot be changed here.
/// </summary>
public sealed class SidebarToggles : FlowLayoutPanel
{
    private readonly Button _en, _fr, _light, _dark, _padAuto, _padOn, _padOff;

    public SidebarToggles(bool languageFixed, bool appearanceFixed)
    {
        Dock = DockStyle.Bottom;
        AutoSize = true;
        FlowDirection = FlowDirection.TopDown;
        WrapContents = false;
        Padding = new Padding(Theme.Px(12), Theme.Px(8), Theme.Px(8), Theme.Px(12));
        BackColor = Theme.Surface;

        // Language names stay as written in every language.
        _en = Segment(() => Localization.SetLanguageLive(false), "EN");
        _fr = Segment(() => Localization.SetLanguageLive(true), "FR");
        _light = Segment(() => Theme.ApplyLive(Theme.Current, Theme.Appearance.Light));
        _dark = Segment(() => Theme.ApplyLive(Theme.Current, Theme.Appearance.Dark));
        _padAuto = Segment(() => SetPad(PadMode.Auto));
        _padOn = Segment(() => SetPad(PadMode.On));
        _padOff = Segment(() => SetPad(PadMode.Off));

        Controls.Add(Row(_en, _fr));
        Controls.Add(Row(_light, _dark));
        Controls.Add(new Label { Text = Localization.T("PadCaption"), AutoSize = true, ForeColor = Theme.TextDim, Margin = new Padding(0, Theme.Px(6), 0, 0) });
        Controls.Add(Row(_padAuto, _padOn, _padOff));

        if (languageFixed) Fix(_en, _fr);
        if (appearanceFixed) Fix(_light, _dark);

        Sync();
        // A switch made elsewhere (another window, --flip-test) moves the lit segment too.
        Theme.LiveChanged += Sync;
        Localization.LiveChanged += Sync;
    }

    // Texts other than the language names are set by Sync.
    private Button Segment(Action choose, string text = "")
    {
        var b = new Button { Text = text, Margin = new Padding(0, 0, Theme.Px(4), 0) };
        b.Click += (_, _) => { choose(); Sync(); };
        return b;
    }

    private static FlowLayoutPanel Row(params Button[] segments)
    {
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, Theme.Px(4), 0, 0), BackColor = Color.Transparent };
        row.Controls.AddRange(segments);
        return row;
    }

    // Fixed on the NAS: still shows the choice, but cannot change it.
    private static void Fix(params Button[] segments)
    {
        foreach (var b in segments) { b.Enabled = false; Theme.ReadableWhenDisabled(b); }
    }

    private static void SetPad(PadMode mode)
    {
        ControllerSetting.Save(mode);
        PadUi.SetMode(mode);
    }

    /// <summary>Lights the segment of each current choice.</summary>
    private void Sync()
    {
        if (IsDisposed) return;
        // Set again after a language switch: French "Oui" is both Yes and On, and the live swap
        // would bring it back as Yes.
        _light.Text = Localization.T("AppearanceLight");
        _dark.Text = Localization.T("AppearanceDark");
        _padAuto.Text = Localization.T("PadAuto");
        _padOn.Text = Localization.T("PadOn");
        _padOff.Text = Localization.T("PadOff");
        Theme.Chip(_en, !Localization.IsFrench);
        Theme.Chip(_fr, Localization.IsFrench);
        Theme.Chip(_light, !Theme.IsDark);
        Theme.Chip(_dark, Theme.IsDark);
        Theme.Chip(_padAuto, PadUi.Mode == PadMode.Auto);
        Theme.Chip(_padOn, PadUi.Mode == PadMode.On);
        Theme.Chip(_padOff, PadUi.Mode == PadMode.Off);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            Theme.LiveChanged -= Sync;
            Localization.LiveChanged -= Sync;
        }
        base.Dispose(disposing);
    }
}
