/*
 * Builds a window that lists the log files and submitted bug reports found on the share, newest
 * first, and previews the selected one. LoadReports gathers rows by running ReadLogTree and
 * ReadSubmittedBugs on both AppLogCollector.LogsRoot and NasLayout.NewLogsRoot, sorts them, and
 * stores each file's full path in the list item's Tag. ShowSelectedPreview and the open-folder
 * button read that Tag back. The preview shows at most 256 KB of the file and, for a report.txt,
 * the names of the files stored beside it. Scan failures give empty lists and read failures put a
 * message in the preview, so nothing here throws to the caller.
 */
using System.Diagnostics;
using System.Text;

namespace AppUpdater;

// Troubleshooting viewer for the log + crash-report stores written by the
// apps.
public sealed class BugReportsForm : Form
{
    /// <summary>
    /// Share root passed in by the caller; every folder LoadReports scans is derived from it.
    /// </summary>
    private readonly string _nasRoot;
    /// <summary>
    /// Each item's Tag holds the full path of its file, which both the preview and the open-folder
    /// button depend on.
    /// </summary>
    private readonly ListView _lv;
    private readonly TextBox _preview;
    private readonly Label _lblSummary;

    public BugReportsForm(string nasRoot)
    {
        _nasRoot = nasRoot;
        Text = Localization.T("BugReportsTitle");
        Width = Theme.Px(1000); Height = Theme.Px(620);
        MinimumSize = new Size(Theme.Px(700), Theme.Px(400));
        Theme.FitToWorkArea(this);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Theme.Page; ForeColor = Theme.Text;
        Font = Theme.Ui(9);

        var header = new Theme.Header();
        var title = new Label { Text = Localization.T("BugReportsHeading"), AutoSize = true,
                                Left = 16, Top = 8, ForeColor = Theme.OnAccent,
                                BackColor = Color.Transparent, Font = Theme.Heading(14) };
        var subtitle = new Label { Text = Localization.T("BugReportsSubtitle"), AutoSize = true,
                                   Left = 18, Top = 30, ForeColor = Theme.OnAccentDim,
                                   BackColor = Color.Transparent, Font = Theme.Ui(8.5f) };
        header.Controls.Add(title); header.Controls.Add(subtitle);

        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 42, WrapContents = false,
                                        Padding = new Padding(12, 6, 12, 6), BackColor = Theme.Page };
        var btnRefresh = new Button { Text = Localization.T("Refresh") };
        Theme.Secondary(btnRefresh, 80);
        btnRefresh.Click += (_, _) => LoadReports();
        bar.Controls.Add(btnRefresh);
        var btnOpenFolder = new Button { Text = Localization.T("BugReportOpenFolder") };
        Theme.Secondary(btnOpenFolder, 130);
        btnOpenFolder.Click += (_, _) =>
        {
            // With no selection, or a Tag that is not a path string, the button does nothing.
            if (_lv.SelectedItems.Count == 0 || _lv.SelectedItems[0].Tag is not string p) return;
            // Explorer opens the folder that contains the file, and the quotes keep paths with
            // spaces intact. A failure is shown in the preview box instead of a dialog.
            try { Process.Start(new ProcessStartInfo("explorer.exe", $"\"{Path.GetDirectoryName(p)}\"") { UseShellExecute = true }); }
            catch (Exception ex) { _preview.Text = string.Format(Localization.T("BrReadFail"), ex.Message); }
        };
        bar.Controls.Add(btnOpenFolder);

        var split = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Vertical,
            BackColor = Theme.Line
        };
        // Load, not the constructor: the host size and DPI scale are only real by then.
        Load += (_, _) => { int max = split.Width - split.Panel2MinSize - split.SplitterWidth; if (max > split.Panel1MinSize) split.SplitterDistance = Math.Clamp(480, split.Panel1MinSize, max); };
        _lv = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true,
                             GridLines = false, BackColor = Theme.Surface, ForeColor = Theme.Text,
                             Font = Theme.Ui(9) };
        _lv.Columns.Add(Localization.T("ColApp"), 140);
        _lv.Columns.Add(Localization.T("ColHost"), Theme.Px(100));
        _lv.Columns.Add(Localization.T("ColLastModified"), 150);
        // Every selection change re-reads the file from disk, so the preview reflects the current
        // contents rather than a cached copy.
        _lv.SelectedIndexChanged += (_, _) => ShowSelectedPreview();
        split.Panel1.Controls.Add(_lv);

        _preview = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true,
                                 ScrollBars = ScrollBars.Both, WordWrap = false,
                                 BackColor = Theme.Surface, ForeColor = Theme.Text,
                                 Font = new Font("Consolas", 9f) };
        split.Panel2.Controls.Add(_preview);

        _lblSummary = new Label { Dock = DockStyle.Bottom, Height = 26, TextAlign = ContentAlignment.MiddleLeft,
                                  Padding = new Padding(16, 0, 16, 0), ForeColor = Theme.TextDim,
                                  BackColor = Theme.Surface, Font = Theme.Ui(8.5f) };

        // The Fill control is added first, so the Top and Bottom controls added after it claim
        // their edges and the split takes the remaining space.
        Controls.Add(split);
        Controls.Add(bar);
        Controls.Add(header);
        Controls.Add(_lblSummary);
        // The share is scanned inside the constructor, so a slow share delays the window's first
        // appearance.
        LoadReports();
        Theme.ApplyWindow(this);
    }

    private void LoadReports()
    {
        // BeginUpdate and EndUpdate stop the list from repainting for every item while it is
        // rebuilt.
        _lv.BeginUpdate();
        _lv.Items.Clear();

        var rows = new List<(FileInfo File, string App, string Host)>();
        // The older tree is laid out as <root>/<pc>/<app>, so the outer folder is the host. For
        // example, root/PC01/Updater/a.log becomes App "Updater", Host "PC01".
        rows.AddRange(ReadLogTree(AppLogCollector.LogsRoot(_nasRoot), pcFolderFirst: true));
        // The newer tree puts the product first, so root/Updater/PC01/a.log gives the same App and
        // Host.
        rows.AddRange(ReadLogTree(NasLayout.NewLogsRoot(_nasRoot), pcFolderFirst: false));
        rows.AddRange(ReadSubmittedBugs(AppLogCollector.LogsRoot(_nasRoot)));
        rows.AddRange(ReadSubmittedBugs(NasLayout.NewLogsRoot(_nasRoot)));

        // Rows are sorted by UTC write time, newest first, while the column below shows local
        // time.
        var ordered = rows.OrderByDescending(r => r.File.LastWriteTimeUtc).ToList();
        var files = ordered.Select(r => r.File).ToList();
        foreach (var (file, app, host) in ordered)
        {
            var item = new ListViewItem(app) { Tag = file.FullName };
            item.SubItems.Add(host);
            item.SubItems.Add(file.LastWriteTime.ToString("yyyy-MM-dd HH:mm"));
            _lv.Items.Add(item);
        }

        _lv.EndUpdate();
        _lblSummary.Text = files.Count == 0
            ? Localization.T("BugReportsNone")
            : string.Format(Localization.T("BugReportsCount"), files.Count);
        // Clear removed the selection, so the preview from the previous load is blanked to match.
        _preview.Text = "";
    }

    // For a submitted report.txt, lists the other files (pictures) stored beside it.
    private static string PicturesNote(string path)
    {
        // Only a submitted report.txt gets a note; any other file adds nothing.
        if (!string.Equals(Path.GetFileName(path), "report.txt", StringComparison.OrdinalIgnoreCase))
            return "";
        try
        {
            // The filter drops every sibling whose name ends in report.txt, not only the report
            // itself.
            var files = Directory.GetFiles(Path.GetDirectoryName(path)!)
                .Where(f => !f.EndsWith("report.txt", StringComparison.OrdinalIgnoreCase))
                .Select(Path.GetFileName).ToList();
            // With a.png and b.png beside the report, the note is a blank line, the localized
            // heading, then a.png and b.png, one per line.
            return files.Count == 0 ? ""
                : "\r\n\r\n" + Localization.T("BugReportPictures") + "\r\n"
                  + string.Join("\r\n", files!);
        }
        catch { return ""; }
    }

    // Walk <root>/<folder>/<folder>/files, skipping top folders that start with '_' or '#'.
    private static List<(FileInfo File, string App, string Host)> ReadLogTree(
        string root, bool pcFolderFirst)
    {
        var rows = new List<(FileInfo File, string App, string Host)>();
        // One unreadable folder ends the whole walk, and the rows gathered up to that point are
        // returned.
        try
        {
            if (!Directory.Exists(root)) return rows;
            foreach (var productDir in new DirectoryInfo(root).GetDirectories())
            {
                // Underscore and hash folders are internal, not logs.
                if (productDir.Name.StartsWith('_') || productDir.Name.StartsWith('#')) continue;
                // Only files exactly two levels down are listed. Files directly in a top folder,
                // and anything deeper, are ignored.
                foreach (var hostDir in productDir.GetDirectories())
                    foreach (var f in hostDir.GetFiles())
                        rows.Add(pcFolderFirst
                            ? (f, App: hostDir.Name, Host: productDir.Name)
                            : (f, App: productDir.Name, Host: hostDir.Name));
            }
        }
        catch { /* share unavailable — caller shows the empty state */ }
        return rows;
    }

    // Submitted bug reports: <root>/_reported-bugs/<host>/<ticket>/report.txt.
    private static List<(FileInfo File, string App, string Host)> ReadSubmittedBugs(string root)
    {
        var rows = new List<(FileInfo File, string App, string Host)>();
        try
        {
            // This folder starts with '_', so ReadLogTree skips it and its reports are listed only
            // here.
            string bug = Path.Combine(root, "_reported-bugs");
            if (!Directory.Exists(bug)) return rows;
            foreach (var hostDir in new DirectoryInfo(bug).GetDirectories())
                foreach (var ticketDir in hostDir.GetDirectories())
                {
                    if (ticketDir.Name.StartsWith('.')) continue; // control folders, not findings
                    var report = new FileInfo(Path.Combine(ticketDir.FullName, "report.txt"));
                    // A ticket folder without report.txt produces no row.
                    if (report.Exists)
                        rows.Add((report,
                            App: (AboutOf(report.FullName) ?? Localization.T("BugReportRowApp")) + (IsFlagged(report.FullName) ? "  [FLAGGED]" : ""),
                            Host: hostDir.Name));
                }
        }
        catch { /* share unavailable — caller shows the empty state */ }
        return rows;
    }

    // "About: ..." line of a report → what the report is about, or null.
    internal static string? AboutOf(string reportPath)
    {
        try
        {
            // FileShare.ReadWrite lets a report be read while another process still has it open
            // for writing.
            using var fs = new FileStream(reportPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var buf = new byte[2048];
            int n = fs.Read(buf, 0, buf.Length);
            // Only the first twelve lines are checked.
            foreach (var line in Encoding.UTF8.GetString(buf, 0, n).Split('\n').Take(12))
            {
                if (!line.StartsWith("About:", StringComparison.Ordinal)) continue;
                // Trim removes both the space after "About:" and a trailing \r, so "About: Login
                // freezes\r" becomes "Login freezes".
                string about = line[6..].Trim();
                // Only the first About line counts. If it is empty or longer than 60 characters,
                // the caller falls back to the default label.
                return about.Length is > 0 and <= 60 ? about : null;
            }
        }
        catch { }
        return null;
    }

    // True when the part of the report above the "=== UNTRUSTED" fence carries
    // a FLAGGED line; text below the fence never counts.
    private static bool IsFlagged(string reportPath)
    {
        try
        {
            using var fs = new FileStream(reportPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // Only the first 16 KB is searched, so a FLAGGED line later in a long report is not
            // seen.
            var buf = new byte[16 * 1024];
            int n = fs.Read(buf, 0, buf.Length);
            string text = Encoding.UTF8.GetString(buf, 0, n);
            int fence = text.IndexOf("=== UNTRUSTED", StringComparison.Ordinal);
            string clean = fence < 0 ? text : text[..fence];
            // The leading \n requires FLAGGED at the start of a line that is not the first line.
            // "x\nFLAGGED\n=== UNTRUSTED" is true, while FLAGGED placed only after the fence is
            // false.
            return clean.Contains("\nFLAGGED", StringComparison.Ordinal);
        }
        catch { return false; }
    }

    // Read at most the first 256 KB so an unexpectedly large crash log can't
    // freeze the viewer.
    private static string ReadCapped(string path)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var buf = new byte[256 * 1024];
        int read = fs.Read(buf, 0, buf.Length);
        string text = Encoding.UTF8.GetString(buf, 0, read);
        // The cut marker depends on the file's length, not on the bytes read, so it appears only
        // when the file exceeds 262144 bytes.
        if (fs.Length > buf.Length)
            text += "\r\n[...cut after 256 KB]";
        return text;
    }

    private void ShowSelectedPreview()
    {
        if (_lv.SelectedItems.Count == 0) { _preview.Text = ""; return; }
        // A Tag that is not a string leaves the preview empty.
        string? path = _lv.SelectedItems[0].Tag as string;
        // A file deleted or a share lost since the list was loaded surfaces here as the localized
        // read-failure message.
        try { _preview.Text = path != null ? ReadCapped(path) + PicturesNote(path) : ""; }
        catch (Exception ex) { _preview.Text = string.Format(Localization.T("BrReadFail"), ex.Message); }
    }
}
