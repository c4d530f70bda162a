using System.Runtime.InteropServices;

namespace AppUpdater;

/// <summary>
/// A details list that never shows a horizontal scroll bar: the first column is sized to fill the
/// width, and the bar Windows would add while columns resize is hidden again at every frame layout.
/// </summary>
public sealed class NoHScrollListView : ListView
{
    private const int WmNcCalcSize = 0x83, SbHorz = 0;
    // Set on the first failed call, so a system without user32 is not asked again.
    private static bool _noUser32;

    [DllImport("user32.dll")]
    private static extern bool ShowScrollBar(IntPtr hwnd, int bar, bool show);

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WmNcCalcSize && !_noUser32)
        {
            try { ShowScrollBar(Handle, SbHorz, false); }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { _noUser32 = true; }
        }
        base.WndProc(ref m);
    }
}
