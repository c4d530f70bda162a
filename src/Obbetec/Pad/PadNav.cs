using System.Runtime.InteropServices;

namespace Obbetec.Pad;

/// <summary>A control that handles pad input itself.</summary>
public interface IPadNavigable
{
    bool PadMove(int dx, int dy);
    void PadActivate();
    /// <summary>Optional Y: performs the control's secondary action.
    /// A control without one leaves it empty.</summary>
    void PadAlt();
}

/// <summary>Xbox-style controller navigation for WinForms windows: the d-pad or
/// left stick moves focus between controls (or within a slider, list or open
/// dropdown), A activates, B goes back, Y is the focused control's alternate
/// action and LB/RB switch tab pages. XInput is loaded on demand, so a missing
/// DLL leaves the poll inert.</summary>
public static class PadUi
{
    const ushort Up = 0x0001, Down = 0x0002, Left = 0x0004, Right = 0x0008, LB = 0x0100, RB = 0x0200,
        A = 0x1000, B = 0x2000, Y = 0x8000;
    /// <summary>
    /// Stick threshold is about half deflection on the signed 16-bit axis. Repeat delays are in
    /// milliseconds.
    /// </summary>
    const int StickOn = 16000, FirstRepeatMs = 350, RepeatMs = 120;
    static System.Windows.Forms.Timer? _timer;
    static bool _started, _xinputMissing;
    static ushort _prevButtons, _prevDirs;
    static long _nextRepeat;

    public static bool Active { get; private set; }
    public static event Action<bool>? ActiveChanged;

    [DllImport("xinput1_4.dll")]
    static extern uint XInputGetState(uint index, out XState state);
    [DllImport("user32.dll")]
    static extern nint SendMessage(nint h, int msg, nint w, nint l);

    public static void Start(PadMode mode)
    {
        SetMode(mode);
        // SetMode runs on every call, but the timer and message filter are created only once.
        if (_started) return;
        _started = true;
        // Starts at the idle 1 s rate; Tick drops it to 33 ms once a controller answers.
        _timer = new System.Windows.Forms.Timer { Interval = 1000 };
        _timer.Tick += (_, _) =>
        {
            // Errors go to the app's ThreadException handling rather than escaping the timer tick.
            try { Tick(); }
            catch (Exception ex) { Application.OnThreadException(ex); }
        };
        _timer.Start();
        Application.AddMessageFilter(new Filter());
    }

    /// <summary>Parses a stored Pad Mode setting: on, off, anything else auto.</summary>
    public static PadMode Parse(string? s) =>
        string.Equals(s, "on", StringComparison.OrdinalIgnoreCase) ? PadMode.On :
        string.Equals(s, "off", StringComparison.OrdinalIgnoreCase) ? PadMode.Off : PadMode.Auto;

    public static PadMode Mode { get; private set; } = PadMode.Auto;

    public static void SetMode(PadMode mode)
    {
        Mode = mode;
        // Auto keeps the current engaged state; Off always disengages.
        SetActive(mode == PadMode.On || (mode == PadMode.Auto && Active));
    }

    static void SetActive(bool v)
    {
        if (Active == v) return;
        Active = v;
        // Baseline for the filter's mouse-jitter check.
        if (v) _lastMouse = Cursor.Position;
        var f = Form.ActiveForm;
        // Shows focus cues while the pad is engaged and hides them again when it is not.
        if (f is { IsHandleCreated: true }) SendMessage(f.Handle, WmUpdateUiState, UisfHideFocus | (v ? UisClear : UisSet), 0);
        // A throwing subscriber must not break the poll.
        try { ActiveChanged?.Invoke(v); } catch { }
    }

    static void Tick()
    {
        if (Mode == PadMode.Off || _xinputMissing) return;
        var form = Form.ActiveForm;
        // Only a process with an active window reads the pad.
        if (form is null) return;
        // No controller: poll once a second; a connected one is polled about 30 times a second.
        if (!Read(out var st)) { _slot = -1; _timer!.Interval = 1000; _prevButtons = 0; _prevDirs = 0; return; }
        _timer!.Interval = 33;
        // The d-pad occupies the low four bits; the stick is ORed in, positive LY meaning up.
        ushort dirs = (ushort)(st.Buttons & 0xF);
        if (st.LY > StickOn) dirs |= Up; else if (st.LY < -StickOn) dirs |= Down;
        if (st.LX < -StickOn) dirs |= Left; else if (st.LX > StickOn) dirs |= Right;
        ushort btns = (ushort)(st.Buttons & (LB | RB | A | B | Y));
        long now = Environment.TickCount64;
        ushort press = (ushort)(btns & ~_prevButtons);
        ushort go = (ushort)(dirs & ~_prevDirs);
        // Held direction repeats: pressed at t=0 it moves, again at 350 ms, then every 120 ms.
        // Adding a second direction while one is held acts on the new bit only and restarts the
        // 350 ms delay.
        if (dirs != 0 && go == 0 && now >= _nextRepeat) { go = dirs; _nextRepeat = now + RepeatMs; }
        else if (go != 0) _nextRepeat = now + FirstRepeatMs;
        _prevButtons = btns; _prevDirs = dirs;
        if (press == 0 && go == 0) return;   // only act when something happened
        // Stamped even for the press that only engages the pad, so the filter ignores input for
        // the next 400 ms.
        _lastPad = now;
        if (!Active)
        {
            // The first press only engages the pad; the next one acts.
            if (Mode == PadMode.Auto) SetActive(true);
            return;
        }
        if ((form = Form.ActiveForm) is null) return;
        // Only one direction acts per tick, in Up, Down, Left, Right order, so a diagonal moves
        // vertically.
        foreach (var (bit, dx, dy) in Directions) if ((go & bit) != 0) { Move(form, dx, dy); break; }
        if ((press & A) != 0) Activate(form);
        // A may have closed the window; later buttons are skipped on a disposed form.
        if (form.IsDisposed) return;
        if ((press & B) != 0) Back(form);
        if ((press & Y) != 0) (Focused(form) as IPadNavigable)?.PadAlt();
        if ((press & LB) != 0) SwitchTab(form, -1);
        if ((press & RB) != 0) SwitchTab(form, 1);
    }

    static readonly (ushort, int, int)[] Directions = [(Up, 0, -1), (Down, 0, 1), (Left, -1, 0), (Right, 1, 0)];

    /// <summary>Cached index of a connected controller.</summary>
    static int _slot = -1;

    /// <returns>False when no controller is connected or XInput is unavailable;
    /// a missing DLL disables the poll.</returns>
    static bool Read(out XState state)
    {
        state = default;
        try
        {
            // Try the cached slot first, then scan all four.
            if (_slot >= 0)
            {
                // XInputGetState returns 0 when the controller in that slot is connected.
                if (XInputGetState((uint)_slot, out state) == 0) return true;
                _slot = -1;
            }
            for (uint i = 0; i < 4; i++)
            {
                if (XInputGetState(i, out state) == 0) { _slot = (int)i; return true; }
            }
        }
        catch (DllNotFoundException) { _xinputMissing = true; }
        catch (EntryPointNotFoundException) { _xinputMissing = true; }
        return false;
    }

    /// <summary>Innermost control in the form's focus chain.</summary>
    static Control? Focused(Form form)
    {
        Control c = form;
        while (c is ContainerControl cc && cc.ActiveControl is { } next) c = next;
        return c != form ? c : null;
    }

    /// <summary>Moves within the focused control where it has its own use for the
    /// direction (slider, open dropdown, list not at its edge), otherwise to the
    /// nearest control that way.</summary>
    static void Move(Form form, int dx, int dy)
    {
        var c = Focused(form);
        if (c is IPadNavigable nav && nav.PadMove(dx, dy)) return;
        // A slider takes directions along its own orientation; a NumericUpDown takes only left and
        // right as keys.
        if ((c is ComboBox { DroppedDown: true }) || (c is TrackBar tb && (tb.Orientation == Orientation.Horizontal) == (dy == 0)) || (c is NumericUpDown && dy == 0))
        {
            Keys(dx, dy);
            return;
        }
        // A list steps one item inside itself; focus moves on once the edge item is reached.
        if (dy != 0 && c is ListBox lb && lb.SelectedIndex + dy >= 0 && lb.SelectedIndex + dy < lb.Items.Count) { Keys(dx, dy); return; }
        if (dy != 0 && c is ListView lv && lv.SelectedIndices.Count == 1 && lv.SelectedIndices[0] + dy >= 0 && lv.SelectedIndices[0] + dy < lv.Items.Count) { Keys(dx, dy); return; }
        // Vertical moves never leave a TreeView or DataGridView; they always go to the control as
        // keys.
        if (dy != 0 && (c is TreeView || c is DataGridView)) { Keys(dx, dy); return; }
        var next = Nearest(form, c, dx, dy);
        if (next is null) return;
        next.Focus();
        // Each scrollable ancestor scrolls so the new control is visible.
        for (var p = next.Parent; p is not null; p = p.Parent) if (p is ScrollableControl sc) sc.ScrollControlIntoView(next);
    }

    /// <summary>
    /// Vertical wins when both dx and dy are set.
    /// </summary>
    static void Keys(int dx, int dy) => SendKeys.SendWait(dy < 0 ? "{UP}" : dy > 0 ? "{DOWN}" : dx < 0 ? "{LEFT}" : "{RIGHT}");

    static void Activate(Form form)
    {
        if (Focused(form) is { } c)
        {
            if (c is IPadNavigable nav) { nav.PadActivate(); return; }
            // Other button kinds, such as check boxes, use their accessibility default action.
            if (c is Button b) b.PerformClick();
            else if (c is ButtonBase bb) bb.AccessibilityObject.DoDefaultAction();
            else if (c is ComboBox cb) cb.DroppedDown = !cb.DroppedDown;
            else if (c is TextBoxBase or NumericUpDown) ShowKeyboard();
            else SendKeys.SendWait("{ENTER}");
        }
        else if (Nearest(form, null, 0, 0) is { } first) first.Focus();
    }

    /// <summary>B closes an open dropdown, else clicks the form's Cancel button,
    /// else closes a dialog or a secondary window.</summary>
    static void Back(Form form)
    {
        if (Focused(form) is ComboBox { DroppedDown: true } cb) { cb.DroppedDown = false; return; }
        if (form.CancelButton is Button { Enabled: true } cancel) { cancel.PerformClick(); return; }
        // Windows without a control box or border are never closed by B.
        if (!form.ControlBox || form.FormBorderStyle == FormBorderStyle.None) return;
        // The first open form counts as the main window and is closed only when shown modally.
        if (form.Modal || (Application.OpenForms.Count > 0 && Application.OpenForms[0] != form)) form.Close();
    }

    /// <summary>LB/RB: switch pages of the first visible tab control.</summary>
    static void SwitchTab(Form form, int step)
    {
        var tabs = All(form).OfType<TabControl>().FirstOrDefault(t => t.Visible && t.TabCount > 1);
        if (tabs is null) return;
        var i = tabs.SelectedIndex + step;
        // No wrap-around at either end.
        if (i >= 0 && i < tabs.TabCount) tabs.SelectedIndex = i;
    }

    /// <summary>Opens the on-screen keyboard unless it is already running.</summary>
    public static void ShowKeyboard()
    {
        try
        {
            if (System.Diagnostics.Process.GetProcessesByName("osk").Length == 0)
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("osk.exe") { UseShellExecute = true });
        }
        catch { }   // no keyboard available: nothing sensible to tell anyone
    }

    static IEnumerable<Control> All(Control root)
    {
        foreach (Control c in root.Controls)
        {
            // A hidden control's whole subtree is skipped.
            if (!c.Visible) continue;
            yield return c;
            foreach (var n in All(c)) yield return n;
        }
    }

    static bool Selectable(Control c) => c.Enabled && c.Visible && c is not TabControl && c.CanFocus
        && (c.TabStop || c is IPadNavigable);

    static Point Center(Control c)
    {
        var r = c.RectangleToScreen(c.ClientRectangle);
        return new(r.X + r.Width / 2, r.Y + r.Height / 2);
    }

    /// <summary>The closest control in that direction, preferring straight ahead
    /// to diagonal (Euclidean distance alone jumps sideways when an item above
    /// is fractionally closer).</summary>
    internal static Control? Nearest(Form form, Control? from, int dx, int dy)
    {
        // Excludes the focused control and every container holding it.
        var all = All(form).Where(Selectable).Where(c => c != from && !c.Contains(from!)).ToList();
        if (all.Count == 0) return null;
        // No focus yet: topmost centre first, leftmost on a tie.
        if (from is null) return all.OrderBy(c => Center(c).Y).ThenBy(c => Center(c).X).First();
        var f = Center(from);
        Control? best = null;
        long score = long.MaxValue;
        foreach (var c in all)
        {
            var p = Center(c);
            // Score is distance ahead plus twice the sideways offset. From (100,100) moving right,
            // (200,100) scores 100 and (150,140) scores 50+80=130, so the straight target wins
            // though it is farther.
            long ahead = dx != 0 ? (p.X - f.X) * dx : (p.Y - f.Y) * dy;
            long across = Math.Abs(dx != 0 ? p.Y - f.Y : p.X - f.X);
            // Controls level with or behind the focused one are never chosen.
            if (ahead <= 0) continue;
            long s = ahead + 2 * across;
            if (s < score) { score = s; best = c; }
        }
        return best;
    }

    sealed class Orig { public Font? Font; public bool Inherited; public int Height; public Font? Scaled; public int ScaledHeight = -1; }
    /// <summary>
    /// Weak table: recorded originals don't keep removed controls alive.
    /// </summary>
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Control, Orig> Originals = new();

    /// <summary>Scales fonts and button heights so a window is readable from a
    /// distance. Turning it off restores only what this method changed.</summary>
    public static void ApplyScale(Control root, bool on, float factor = 1.3f)
    {
        var all = new[] { root }.Concat(All(root)).ToList();
        // Originals are recorded on first visit only. A child whose font equals its parent's is
        // marked inherited and scales through the parent.
        foreach (var c in all) Originals.TryAdd(c, new Orig { Font = c.Font, Inherited = !ReferenceEquals(c, root) && c.Parent?.Font.Equals(c.Font) == true, Height = c.Height });
        foreach (var c in all)
        {
            if (Originals.TryGetValue(c, out var orig))
            {
                if (!on)
                {
                    // Only undo our own change: a font set since then stays.
                    if (!orig.Inherited && ReferenceEquals(c.Font, orig.Scaled)) c.Font = orig.Font!;
                    if (c is Button && c.Height == orig.ScaledHeight) c.Height = orig.Height;
                }
                else
                {
                    if (!orig.Inherited)
                    {
                        // A font changed since the last scaling becomes the new base, so scaling
                        // never compounds on an already scaled font. The base font restored by
                        // turning it off takes the scaled font made before.
                        if (orig.Scaled is null || (!ReferenceEquals(c.Font, orig.Scaled) && !ReferenceEquals(c.Font, orig.Font)))
                        {
                            orig.Font = c.Font;
                            orig.Scaled = new Font(orig.Font!.FontFamily, orig.Font.Size * factor, orig.Font.Style);
                        }
                        c.Font = orig.Scaled;   // explicit so descendants scale too
                    }
                    if (c is Button)
                    {
                        // Height is truncated: 25 with factor 1.5 gives 37. A height changed since
                        // the last scaling becomes the new base.
                        if (c.Height != orig.ScaledHeight) { orig.Height = c.Height; orig.ScaledHeight = (int)(orig.Height * factor); }
                        c.Height = orig.ScaledHeight;
                    }
                }
            }
        }
    }

    const int WmUpdateUiState = 0x0128, UisfHideFocus = 0x10000, UisSet = 1, UisClear = 2;
    const int IgnoreInputAfterPadMs = 400;   // a pad press's own synthetic mouse-move doesn't kick the pad out
    static Point _lastMouse;
    static long _lastPad;

    /// <summary>In Auto mode, real mouse or keyboard input anywhere in the app
    /// hands control back from the pad.</summary>
    sealed class Filter : IMessageFilter
    {
        public bool PreFilterMessage(ref Message m)
        {
            if (!(Active && Mode == PadMode.Auto)) return false;
            if (m.Msg == 0x0200)   // WM_MOUSEMOVE: ignore jitter
            {
                var p = Cursor.Position;
                // Cursor moves under 4 pixels (summed X and Y) are ignored.
                if (Math.Abs(p.X - _lastMouse.X) + Math.Abs(p.Y - _lastMouse.Y) < 4) return false;
                _lastMouse = p;
            }
            else if (m.Msg != 0x0201 && m.Msg != 0x0100 && m.Msg != 0x0104) return false;
            if (Environment.TickCount64 - _lastPad < IgnoreInputAfterPadMs) return false;
            if (PadHeld()) return false;   // the pad is still in use
            SetActive(false);
            // Never consumes the message; it always continues to its window.
            return false;
        }

        /// <summary>True while the connected pad reports a button, a trigger or a
        /// stick beyond its dead zone.</summary>
        static bool PadHeld()
        {
            // Checks only the cached slot, without scanning.
            if (_slot < 0 || !Read(out var s)) return false;
            var buttons = s.Buttons != 0;
            // Dead zones here are smaller than StickOn, so a lightly pushed stick still counts as
            // in use.
            var triggers = s.LT > 30 || s.RT > 30;
            var sticks = Math.Abs(s.LX) > 8000 || Math.Abs(s.LY) > 8000 || Math.Abs(s.RX) > 8000 || Math.Abs(s.RY) > 8000;
            return buttons || triggers || sticks;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    struct XState { public uint Packet; public ushort Buttons; public byte LT, RT; public short LX, LY, RX, RY; }
}
