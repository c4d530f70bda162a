namespace AppUpdater;

/// <summary>
/// The notification-area icon: its tooltip says how many updates wait, its menu opens the window,
/// checks, updates everything or exits. The window decides what each request does.
/// </summary>
public sealed class TrayService : IDisposable
{
    /// <summary>Windows refuses a notify-icon tooltip longer than this.</summary>
    private const int MaxTip = 63;

    private readonly NotifyIcon _icon;
    private readonly ContextMenuStrip _menu;
    private readonly ToolStripMenuItem _updateAll;
    // -1 until the first report, which never asks for a balloon: the window is open at start-up.
    private int _lastCount = -1;

    public event Action? OpenRequested, CheckRequested, UpdateAllRequested, ExitRequested;

    public TrayService(string title, string openText, string checkText, string updateAllText, string exitText)
    {
        _menu = new ContextMenuStrip();
        var open = new ToolStripMenuItem(openText) { Font = new Font(_menu.Font, FontStyle.Bold) };
        open.Click += (_, _) => OpenRequested?.Invoke();
        var check = new ToolStripMenuItem(checkText);
        check.Click += (_, _) => CheckRequested?.Invoke();
        _updateAll = new ToolStripMenuItem(updateAllText) { Enabled = false };
        _updateAll.Click += (_, _) => UpdateAllRequested?.Invoke();
        var exit = new ToolStripMenuItem(exitText);
        exit.Click += (_, _) => ExitRequested?.Invoke();
        _menu.Items.AddRange(new ToolStripItem[] { open, check, _updateAll, new ToolStripSeparator(), exit });

        _icon = new NotifyIcon { Text = Tip(title), ContextMenuStrip = _menu, Icon = AppIcon(), Visible = true };
        _icon.DoubleClick += (_, _) => OpenRequested?.Invoke();
    }

    private static Icon AppIcon()
    {
        // The exe's own icon, as on the window's title bar.
        try { return Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? SystemIcons.Application; }
        catch { return SystemIcons.Application; }
    }

    private static string Tip(string text) => text.Length <= MaxTip ? text : text[..(MaxTip - 1)] + "…";

    /// <summary>The tooltip as shown.</summary>
    internal string ToolTip => _icon.Text;

    /// <summary>
    /// Shows the number of waiting updates. True when more updates wait than at the last report,
    /// which is worth a balloon; the first report never is.
    /// </summary>
    public bool Update(int count, string text, string updateAllText)
    {
        _icon.Text = Tip(text);
        _updateAll.Text = updateAllText;
        _updateAll.Enabled = count > 0;
        bool more = _lastCount >= 0 && count > _lastCount;
        _lastCount = count;
        return more;
    }

    /// <summary>A short notice from the icon.</summary>
    public void Balloon(string title, string text) => _icon.ShowBalloonTip(5000, title, text, ToolTipIcon.Info);

    public void Dispose()
    {
        // Hidden first, or the icon lingers in the tray until the mouse passes over it.
        _icon.Visible = false;
        _icon.Dispose();
        _menu.Dispose();
    }
}
