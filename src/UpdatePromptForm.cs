using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AppUpdater;

/// <summary>Dialog for a background "update available" detection: release notes (scrollable, plain-text) with a
/// header showing the version transition on its own line, and an "Update now" button that updates
/// this app in place with progress.</summary>
public sealed class UpdatePromptForm : Form
{
    private readonly string _root;
    private readonly AppStatus _status;
    private readonly Process? _toClose;
    private readonly Button _update;
    private readonly Button _later;
    private readonly ThemedProgressBar _bar;
    private readonly Label _state;
    private bool _installing;

    /// <summary>True once the app was actually updated.</summary>
    public bool Installed { get; private set; }

    /// <summary>True once the running app was closed for the update.</summary>
    public bool ClosedApp { get; private set; }

    // When set, the dialog is shown without taking focus.
    internal static bool NoActivate;

    protected override bool ShowWithoutActivation => NoActivate;

    public UpdatePromptForm(string root, AppStatus status, Process? toClose)
    {
        _root = root;
        _status = status;
        _toClose = toClose;

        string app = status.Entry.DisplayName;
        // Callers must pass a status with a latest release.
        ReleaseEntry rel = status.LatestRelease!;

        Text = app + " - " + Localization.T("UpdatePromptUpdateAvailable");
        StartPosition = FormStartPosition.CenterScreen;
        TopMost = true; // popped up by the background check - make sure it's seen
        Size = new Size(560, 420);
        MinimumSize = new Size(460, 340);
        BackColor = Theme.Page;
        ForeColor = Theme.Text;
        Font = Theme.Ui();

        try
        {
            // If the exe path cannot be resolved or read, the default icon is kept.
            string exe = ManifestService.ResolveLiveExePath(root, status);
            Icon = Icon.ExtractAssociatedIcon(exe);
        }
        catch
        {
        }

        // Fixed-height header; the version transition is always on its own line.
        var header = new Label
        {
            Dock = DockStyle.Top,
            AutoSize = false,
            Height = 64,
            Padding = new Padding(16, 12, 16, 0),
            Font = Theme.Heading(),
            ForeColor = Theme.Text,
            Text = string.Format(Localization.T("UpdatePromptANewVersionOf"), app) + "\n" + VersionUtil.Display(status.InstalledVersion ?? "?") + "  →  " + VersionUtil.Display(rel.Version)
        };

        var notes = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            BackColor = Theme.Surface,
            ForeColor = Theme.Text,
            BorderStyle = BorderStyle.FixedSingle,
            Font = new Font("Segoe UI", 9.5f),
            TabStop = false,
            // WinForms multi-line wants CRLF.
            Text = (string.IsNullOrWhiteSpace(rel.LocalizedNotes) ? Localization.T("UpdatePromptNoNotesForThis") : rel.LocalizedNotes)
                       .Replace("\r\n", "\n").Replace("\n", "\r\n")
        };
        var notesHost = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 4, 16, 8), BackColor = Theme.Page };
        notesHost.Controls.Add(notes);

        _bar = new ThemedProgressBar { Dock = DockStyle.Bottom, Height = 8, Visible = false, Maximum = 100 };
        _state = new Label
        {
            Dock = DockStyle.Bottom,
            AutoSize = false,
            Height = 22,
            Padding = new Padding(16, 2, 16, 0),
            ForeColor = Theme.TextDim
        };

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(16, 8, 16, 12),
            BackColor = Theme.Page
        };
        _update = new Button { Text = Localization.T("UpdatePromptUpdateNow") };
        Theme.Primary(_update, 150);
        _later = new Button { Text = Localization.T("UpdatePromptLater"), DialogResult = DialogResult.Cancel };
        Theme.Secondary(_later, 110);
        _update.Click += async (_, _) => await UpdateAsync();
        buttons.Controls.Add(_update);
        buttons.Controls.Add(_later);

        AcceptButton = _update;
        CancelButton = _later;

        // Controls added later dock first, at the outer edges. Adding the Fill host first lets it
        // take only the space the header, status, bar and buttons leave.
        Controls.Add(notesHost);
        Controls.Add(header);
        Controls.Add(_state);
        Controls.Add(_bar);
        Controls.Add(buttons);

        // Themed headers and buttons, title bar included.
        Theme.ApplyWindow(this);

        // Don't let the user dismiss by close-X while an update is mid-flight.
        FormClosing += (_, e) =>
        {
            if (_installing) e.Cancel = true;
        };

        // Once shown: activate (unless NoActivate), then drop TopMost so other windows can surface above ours.
        Shown += (_, _) =>
        {
            if (IsDisposed) return;
            notes.Select(0, 0); // scroll to the top so long notes don't start scrolled to the bottom
            _update.Focus();
            if (!NoActivate)
            {
                Activate();
            }
            TopMost = false;
        };
    }

    private async Task UpdateAsync()
    {
        // Both buttons are disabled so a second click cannot start another update. Later would
        // also close the dialog through its Cancel result.
        _update.Enabled = _later.Enabled = false;
        string app = _status.Entry.DisplayName;
        try
        {
            if (_toClose is { HasExited: false })
            {
                _state.Text = string.Format(Localization.T("UpdatePromptClosing"), app);
                // The wait of up to 5 seconds runs off the UI thread so the dialog keeps painting.
                bool closed = await Task.Run(() => UpdateService.TryCloseGracefully(_toClose, TimeSpan.FromSeconds(5)));
                // The dialog can be disposed while the app is being closed, because closing it is
                // not blocked during that wait. Stop before touching any controls.
                if (IsDisposed) return;
                if (!closed)
                {
                    UiGuard.Box(this, string.Format(Localization.T("UpdatePromptIsStillBusySo"), app), Text,
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    Close();
                    return;
                }
                // Set only when this dialog closed the app. It stays false if no process was
                // passed or the process had already exited.
                ClosedApp = true;
            }

            _state.Text = Localization.T("UpdatePromptInstalling");
            _bar.Visible = true;
            var progress = new Progress<int>(p =>
            {
                // Progress reports arrive through the UI context and may land after the form is
                // gone. Values are clamped to the bar's 0–100 range, so 130 shows as 100.
                if (UiGuard.Alive(this)) _bar.Value = Math.Clamp(p, 0, 100);
            });
            // Closing is blocked only while the install runs. The finally resets the flag even if
            // the install throws, so the Close at the end is not cancelled by the FormClosing
            // handler.
            _installing = true;
            string? note;
            try
            {
                note = await OpenCheckService.InstallAsync(_root, _status, progress);
            }
            finally
            {
                _installing = false;
            }

            if (!string.IsNullOrEmpty(note))
                UiGuard.Box(this, note, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);

            // This is reached only if the install did not throw. A non-empty note is a warning,
            // and the update still counts as installed.
            Installed = true;
        }
        catch (Exception ex)
        {
            UiGuard.Box(this,
                string.Format(Localization.T("UpdatePromptTheUpdateCouldNot"), ex.Message),
                Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        if (!IsDisposed) Close();
    }
}
