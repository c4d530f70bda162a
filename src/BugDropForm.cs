namespace AppUpdater;

// "Report a bug": which app, what happened, and pictures or videos. Each file is checked with
// BugDropService.CheckFile before it is listed, so a refused one says why at once; Send runs
// off the UI thread. Given an earlier report's id, the same window adds more to that report
// instead (Part E: nothing already in it is changed).
public sealed class BugDropForm : Form
{
    private readonly string? _nasRoot;
    private readonly string? _moreId;
    private readonly Label _counts, _status;
    private readonly Button _send;
    private bool _dirty;

    /// <summary>Which app the report is about (unused when adding more).</summary>
    internal readonly ComboBox App = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 360 };
    /// <summary>What happened, as the user wrote it.</summary>
    internal readonly TextBox Description = new() { Multiline = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
    /// <summary>The files that passed the check, in the order they were added.</summary>
    internal readonly List<string> Files = new();
    private readonly ListBox _fileList = new() { Dock = DockStyle.Fill, IntegralHeight = false };

    /// <param name="nasRoot">The NAS releases root; null queues every report on this PC.</param>
    /// <param name="appNames">The installed apps to choose from.</param>
    /// <param name="moreToId">An earlier report to add to, or null for a new report.</param>
    public BugDropForm(string? nasRoot, IEnumerable<string> appNames, string? moreToId = null)
    {
        _nasRoot = nasRoot;
        _moreId = moreToId;
        Text = _moreId == null ? Localization.T("BugTitle") : string.Format(Localization.T("BugMoreTitle"), _moreId);
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(Theme.Px(720), Theme.Px(640));
        MinimumSize = new Size(Theme.Px(560), Theme.Px(480));
        Theme.FitToWorkArea(this);
        BackColor = Theme.Page; ForeColor = Theme.Text; Font = Theme.Ui(9);

        var title = new Label
        {
            Dock = DockStyle.Top, AutoSize = false, Height = Theme.Px(64),
            Padding = new Padding(Theme.Px(16), Theme.Px(10), Theme.Px(16), 0),
            Text = _moreId == null ? Text + "\r\n" + Localization.T("BugSubtitle") : Text,
            Font = Theme.Heading(11), ForeColor = Theme.Text,
        };
        var grid = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 1, BackColor = Theme.Page,
            Padding = new Padding(Theme.Px(16), Theme.Px(4), Theme.Px(16), Theme.Px(4)),
        };
        Label Caption(string key) => new() { Text = Localization.T(key), AutoSize = true, ForeColor = Theme.TextDim, Margin = new Padding(0, Theme.Px(6), 0, Theme.Px(2)) };

        grid.Controls.Add(new Label
        {
            Text = Localization.T(_moreId == null ? "BugHint" : "BugMoreHint"), AutoSize = true,
            MaximumSize = new Size(Theme.Px(660), 0), ForeColor = Theme.TextDim,
        });
        if (_moreId == null)
        {
            grid.Controls.Add(Caption("BugWhichApp"));
            App.Items.AddRange(appNames.Select(n => (object)n).ToArray());
            App.Items.Add(Localization.T("BugAppPc"));
            App.Items.Add(Localization.T("BugAppOther"));
            // "Other / not sure" until the user picks: a wrong app is worse than none.
            App.SelectedIndex = App.Items.Count - 1;
            grid.Controls.Add(App);
        }
        grid.Controls.Add(Caption(_moreId == null ? "BugWhat" : "BugMoreWhat"));
        grid.Controls.Add(Description);
        grid.Controls.Add(Caption("BugPictures"));
        grid.Controls.Add(_fileList);
        var fileBar = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, BackColor = Theme.Page };
        fileBar.Controls.Add(FileButton("BugAddImages", () => AddFromDialog("BugFilterImages", "*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.webp;*.svg")));
        fileBar.Controls.Add(FileButton("BugAddVideos", () => AddFromDialog("BugFilterVideos", "*.mp4;*.mov;*.avi;*.mkv;*.webm;*.wmv")));
        fileBar.Controls.Add(FileButton("BugPaste", PastePicture));
        fileBar.Controls.Add(FileButton("BugRemove", RemoveSelected));
        _counts = new Label { AutoSize = true, ForeColor = Theme.TextDim, Margin = new Padding(Theme.Px(8), Theme.Px(8), 0, 0) };
        fileBar.Controls.Add(_counts);
        grid.Controls.Add(fileBar);
        _status = new Label { AutoSize = true, MaximumSize = new Size(Theme.Px(660), 0), ForeColor = Theme.Text };
        grid.Controls.Add(_status);
        grid.RowCount = grid.Controls.Count;
        foreach (Control c in grid.Controls)
            grid.RowStyles.Add(c == Description ? new RowStyle(SizeType.Percent, 60)
                : c == _fileList ? new RowStyle(SizeType.Percent, 40) : new RowStyle(SizeType.AutoSize));

        var bar = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(Theme.Px(16), Theme.Px(8), Theme.Px(16), Theme.Px(12)), BackColor = Theme.Page,
        };
        _send = new Button { Text = Localization.T("BugSend") };
        Theme.Primary(_send, 120);
        _send.Click += async (_, _) => await SendAsync();
        var close = new Button { Text = Localization.T("ConsentClose"), DialogResult = DialogResult.Cancel };
        Theme.Secondary(close, 110);
        var terms = new Button { Text = Localization.T("BugTermsButton") };
        Theme.Quiet(terms, 110);
        terms.Click += (_, _) => { using var t = new BugTermsForm(readOnly: true); t.ShowDialog(this); };
        bar.Controls.Add(_send);
        bar.Controls.Add(close);
        bar.Controls.Add(terms);
        if (_moreId == null)
        {
            var more = new Button { Text = Localization.T("BugAddMoreButton") };
            Theme.Quiet(more, 230);
            more.Click += (_, _) => AddMoreToEarlier();
            bar.Controls.Add(more);
        }
        CancelButton = close;

        Description.TextChanged += (_, _) => _dirty = true;
        FormClosing += (_, e) =>
        {
            // Closing with unsent text or files asks first; what was sent is not lost.
            if (_dirty && (Description.Text.Trim().Length > 0 || Files.Count > 0)
                && UiGuard.Box(this, Localization.T("BugDiscard"), Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                e.Cancel = true;
        };

        Controls.Add(grid);
        Controls.Add(title);
        Controls.Add(bar);
        UpdateCounts();
        Theme.ApplyWindow(this);
    }

    private static Button FileButton(string key, Action click)
    {
        var b = new Button { Text = Localization.T(key) };
        Theme.Secondary(b, 140);
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>Lists the file when it passes <see cref="BugDropService.CheckFile"/>; otherwise
    /// returns why it was refused, in the current language.</summary>
    internal string? AddFile(string path)
    {
        string? why = File.Exists(path) ? BugDropService.CheckFile(path) : Localization.T("BugFileMissing");
        if (why != null) return why;
        Files.Add(path);
        _fileList.Items.Add(BugDropGuard.CleanName(path));
        _dirty = true;
        UpdateCounts();
        return null;
    }

    private void AddFiles(IEnumerable<string> paths)
    {
        var refused = paths.Select(p => (p, why: AddFile(p))).Where(x => x.why != null)
                           .Select(x => BugDropGuard.CleanName(x.p) + ": " + x.why).ToList();
        if (refused.Count > 0)
            UiGuard.Box(this, Localization.T("BugRefusedList") + "\r\n" + string.Join("\r\n", refused), Text,
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    private void AddFromDialog(string filterKey, string pattern)
    {
        using var dlg = new OpenFileDialog
        {
            Multiselect = true,
            Filter = $"{Localization.T(filterKey)}|{pattern}|{Localization.T("BugFilterAll")}|*.*",
        };
        if (dlg.ShowDialog(this) == DialogResult.OK) AddFiles(dlg.FileNames);
    }

    private void PastePicture()
    {
        using Image? img = Clipboard.ContainsImage() ? Clipboard.GetImage() : null;
        if (img == null) { UiGuard.Box(this, Localization.T("BugPasteNone"), Text); return; }
        // The pasted picture goes through the same check as a chosen file.
        string path = Path.Combine(Path.GetTempPath(), $"pasted-{DateTime.Now:yyyyMMdd-HHmmss-fff}.png");
        img.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        AddFiles([path]);
    }

    private void RemoveSelected()
    {
        int i = _fileList.SelectedIndex;
        if (i < 0) return;
        Files.RemoveAt(i);
        _fileList.Items.RemoveAt(i);
        UpdateCounts();
    }

    private void UpdateCounts()
    {
        int videos = Files.Count(BugDropService.IsVideo);
        _counts.Text = string.Format(Localization.T("BugCounts"), Files.Count - videos, videos, 3);
    }

    /// <summary>Sends the report (or the addition) off the UI thread and shows the outcome:
    /// sent with its id, queued on this PC, or why it failed.</summary>
    internal async Task<BugDropOutcome> SendAsync()
    {
        string app = App.Text, text = Description.Text;
        var files = Files.ToList();
        _send.Enabled = false;
        _status.Text = Localization.T("BugSending");
        BugDropOutcome outcome = await Task.Run(() => _moreId == null
            ? BugDropService.SubmitEx(_nasRoot, app, text, files)
            : BugDropService.AddMore(_nasRoot, _moreId, text, files));
        if (IsDisposed) return outcome;
        _send.Enabled = true;
        string head = outcome.Result switch
        {
            BugDropResult.Sent => string.Format(Localization.T(_moreId == null ? "BugSent" : "BugMoreSent"), outcome.ReportId),
            BugDropResult.Queued => string.Format(Localization.T(_moreId == null ? "BugQueued" : "BugMoreQueued"), outcome.ReportId),
            _ => Localization.T(outcome.FailKey ?? "BugFailed"),
        };
        _status.Text = outcome.Notes.Count == 0 ? head
            : head + "\r\n" + Localization.T("BugRefusedList") + "\r\n" + string.Join("\r\n", outcome.Notes);
        if (outcome.Result != BugDropResult.Failed)
        {
            // Sent or queued: the form is clear, so closing it asks nothing.
            Files.Clear(); _fileList.Items.Clear(); Description.Clear(); _dirty = false;
            UpdateCounts();
        }
        return outcome;
    }

    /// <summary>Lets the user pick one of this PC's earlier reports and opens the window that
    /// adds to it.</summary>
    private void AddMoreToEarlier()
    {
        var own = BugDropService.ListOwn(_nasRoot);
        if (own.Count == 0) { UiGuard.Box(this, Localization.T("BugChooseNone"), Localization.T("BugChooseTitle")); return; }
        using var pick = new Form
        {
            Text = Localization.T("BugChooseTitle"), StartPosition = FormStartPosition.CenterParent,
            Size = new Size(Theme.Px(600), Theme.Px(400)), BackColor = Theme.Page, ForeColor = Theme.Text, Font = Theme.Ui(9),
        };
        var list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false };
        list.Columns.Add(Localization.T("BugColWhen"), Theme.Px(170));
        list.Columns.Add(Localization.T("BugColText"), Theme.Px(390));
        foreach (OwnReport r in own)
            // The id begins with its yyyy-MM-dd_HH-mm-ss stamp.
            list.Items.Add(new ListViewItem([r.Id[..Math.Min(19, r.Id.Length)].Replace('_', ' '),
                (r.Queued ? Localization.T("BugChooseQueued") + " " : "") + r.Preview]) { Tag = r.Id });
        list.Items[0].Selected = true;
        var choose = new Button { Text = Localization.T("BugChoose"), DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
        Theme.Primary(choose, 120);
        pick.Controls.Add(list);
        pick.Controls.Add(new Label { Text = Localization.T("BugChooseHint"), Dock = DockStyle.Top, Height = Theme.Px(28) });
        pick.Controls.Add(choose);
        pick.AcceptButton = choose;
        list.DoubleClick += (_, _) => pick.DialogResult = DialogResult.OK;
        if (pick.ShowDialog(this) != DialogResult.OK || list.SelectedItems.Count == 0) return;
        using var more = new BugDropForm(_nasRoot, [], (string)list.SelectedItems[0].Tag);
        more.ShowDialog(this);
    }
}
