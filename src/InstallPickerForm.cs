using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace AppUpdater;

/// <summary>
/// The catalogue as a ticked list. Apps set up for this PC come first, the other apps after,
/// each in its own section. Ticking an app that is not installed chooses it; unticking an
/// installed app marks it for removal.
///
/// The actions sit at the bottom: All and None on the left, Cancel, Save and Install on the
/// right. When both sections have apps, each gets its own All and None above the list.
/// </summary>
public sealed class InstallPickerForm : Form
{
    /// <summary>
    /// True only through the Install button; Save leaves it false.
    /// </summary>
    public bool InstallNow { get; private set; }
    public List<AppStatus> Chosen { get; private set; } = new();   // ticked, and not installed before
    public List<AppStatus> NotChosen { get; private set; } = new();// unticked, and not installed
    public List<AppStatus> ToRemove { get; private set; } = new();   // installed, and now unticked
    public List<AppStatus> AddedToThisPc { get; private set; } = new(); // ticked, and not in this PC's set

    private sealed class Row
    {
        public required AppStatus Status { get; init; }
        public required bool Installed { get; init; }
        public required string Tag { get; init; }
        public override string ToString() => Status?.ToString() + Tag; // the app, then its tag
    }

    private readonly ListView _list;
    private readonly HashSet<string>? _setUpHere;

    public InstallPickerForm(List<AppStatus> apps, HashSet<string> hidden, HashSet<string> chosen, HashSet<string>? setUpHere = null)
    {
        _setUpHere = setUpHere;
        Text = Localization.T("ChooseMyAppsTitle"); Width = Theme.Px(600); Height = Theme.Px(520);
        MinimumSize = new(Theme.Px(580), Theme.Px(320));
        StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.Sizable; MaximizeBox = false;
        BackColor = Theme.Page; ForeColor = Theme.Text;

        var head = new Label { Text = Localization.T("ChooseMyAppsHeading"), Dock = DockStyle.Top, Height = 52, Padding = new Padding(10, 10, 10, 0) };

        _list = new ListView
        {
            Dock = DockStyle.Fill, View = View.Details, CheckBoxes = true, FullRowSelect = true,
            HeaderStyle = ColumnHeaderStyle.None, ShowGroups = true,
            BackColor = Theme.Surface, ForeColor = Theme.Text,
        };
        _list.Columns.Add("", -2);
        // The single column tracks the list's width less a few pixels, so the text runs the full
        // row.
        _list.Resize += (_, _) => { if (_list.Columns.Count > 0) _list.Columns[0].Width = _list.ClientSize.Width - 4; };

        // Set up here first, then the rest of the catalogue.
        var sections = new[]
        {
            (apps.Where(InSection).ToList(), Localization.T("GroupSetUpHere")),
            (apps.Where(a => !InSection(a)).ToList(), Localization.T("GroupOtherApps")),
        };
        // The numbering runs on across both sections: with three apps set up here, the first other
        // app is 4.
        var number = 0;
        var groups = new List<(ListViewGroup Group, string Header)>();
        foreach (var (all, header) in sections)
        {
            if (all.Count == 0) continue;
            // The group shows the count, but the plain header is kept for the caption test below.
            var group = new ListViewGroup($"{header} ({all.Count})");
            _list.Groups.Add(group);
            groups.Add((group, header));
            // Installed apps sort first, since false orders before true, then by name regardless
            // of case.
            foreach (var a in all.OrderBy(a => a.LiveExeMissing).ThenBy(a => a.Entry.DisplayName, StringComparer.CurrentCultureIgnoreCase))
            {
                var id = a.Entry.Id;
                bool installed = !a.LiveExeMissing;
                // The New tag goes only to apps in this PC's section that are neither installed,
                // hidden nor already chosen.
                bool brandNew = !installed && !hidden.Contains(id) && !chosen.Contains(id) && InSection(a);
                var row = new Row { Status = a, Installed = installed, Tag = installed ? Localization.T("TagInstalled") : brandNew ? Localization.T("TagNew") : "" };
                // A chosen app starts ticked only inside this PC's section; in the other section
                // it starts unticked.
                var item = new ListViewItem($"{++number}.  {row}", group)
                {
                    Tag = row,
                    Checked = installed || (chosen.Contains(id) && InSection(a))
                };
                _list.Items.Add(item);
            }
        }
        Text = $"{Localization.T("ChooseMyAppsTitle")} ({apps.Count})";

        var btnInstall = new Button
        {
            Text = Localization.T("InstallTicked"), AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            MinimumSize = new Size(Theme.Px(130), Theme.Px(30)), Padding = new Padding(Theme.Px(8), 0, Theme.Px(8), 0),
            DialogResult = DialogResult.OK, Font = new Font(Font, FontStyle.Bold),
            BackColor = Theme.Ok, ForeColor = Theme.OnAccent, FlatStyle = FlatStyle.Flat,
        };
        btnInstall.FlatAppearance.BorderSize = 0;
        // The lists are filled in the click handler, before the dialog result ends ShowDialog;
        // Cancel leaves them empty.
        btnInstall.Click += (_, _) => Collect(true);
        var btnSave = new Button { Text = Localization.T("SaveChoice"), Width = 90, Height = 30, DialogResult = DialogResult.OK };
        Theme.Secondary(btnSave, 90);
        btnSave.Click += (_, _) => Collect(false);
        var btnCancel = new Button { Text = Localization.T("Cancel"), Width = 80, Height = 30, DialogResult = DialogResult.Cancel };
        Theme.Secondary(btnCancel, 80);

          // Buttons lie in a Panel so they can be placed by hand: All and None from the left,
          // the three actions from the right edge, placed again on every resize.
          var selectAll = new Button { Text = Localization.T("SelectAll"), Width = 90, Height = 30 };
          Theme.Secondary(selectAll, 90);
          selectAll.Click += (_, _) => SetAllChecked(true);
          var selectNone = new Button { Text = Localization.T("SelectNone"), Width = 90, Height = 30 };
          Theme.Secondary(selectNone, 90);
          selectNone.Click += (_, _) => SetAllChecked(false);
          var btnPanel = new Panel { Dock = DockStyle.Bottom, Height = 46 };
          foreach (var b in new[] { selectAll, selectNone, btnCancel, btnSave, btnInstall })
          { b.Top = 8; b.Margin = Padding.Empty; }
          selectAll.Left = 10; selectAll.Anchor = AnchorStyles.Top | AnchorStyles.Left;
          // Uses the larger of the set and preferred widths, so None never overlaps a widened All.
          selectNone.Left = selectAll.Left + Math.Max(selectAll.Width, selectAll.GetPreferredSize(Size.Empty).Width) + 6;
          selectNone.Anchor = AnchorStyles.Top | AnchorStyles.Left;
          btnPanel.Controls.AddRange([selectAll, selectNone, btnCancel, btnSave, btnInstall]);
          void placeButtons()
          {
              // Placed from the right with 10 px of margin and 6 px gaps: in a 600 px panel with
              // widths 130, 90 and 80, Install starts at 460, Save at 364 and Cancel at 278.
              var right = btnPanel.ClientSize.Width - 10;
              foreach (var b in new[] { btnInstall, btnSave, btnCancel })
              { right -= b.Width; b.Left = right; right -= 6; }
          }
          btnPanel.Resize += (_, _) => placeButtons();
          placeButtons();

        // Enter saves the choice without installing.
        AcceptButton = btnSave; CancelButton = btnCancel;

        // All and None per section, shown only when both sections have apps.
        var guide = new Panel { Dock = DockStyle.Top, Height = groups.Count > 1 ? 36 : 0, Visible = groups.Count > 1 };
        int gx = 10;
        foreach (var (group, header) in groups)
        {
            // Compares the plain header, since the group's own header carries the count.
            var caption = new Label { Text = (header == Localization.T("GroupSetUpHere") ? Localization.T("SectionThisPc") : Localization.T("SectionOthers")) + ":", AutoSize = true, Left = gx, Top = 9 };
            guide.Controls.Add(caption);
            gx += caption.PreferredWidth + 6;
            foreach (var (label, value) in new[] { (Localization.T("SectionAll"), true), (Localization.T("SectionNone"), false) })
            {
                var b = new Button { Text = label, Height = 26, Top = 5, Left = gx };
                Theme.Secondary(b, 64);
                b.Height = 26; b.Top = 5; b.Left = gx;
                // The foreach variables are fresh each pass, so each button acts on its own
                // section and value.
                b.Click += (_, _) => SetGroupChecked(group, value);
                guide.Controls.Add(b);
                // Each section button is 64 px wide with a 4 px gap.
                gx += 68;
            }
            gx += 16;
        }

        // Fill first, so it is filled to whatever the two above it leave; added last it would
        // be the one sized to the whole form and run underneath them.
        Controls.Add(_list);
        Controls.Add(btnPanel);
        // The guide is added before the heading, so the heading docks above it at the very top.
        Controls.Add(guide);
        Controls.Add(head);
        Theme.ApplyWindow(this);
    }

    /// <summary>
    /// Rebuilds all four lists from the ticks as they stand. AddedToThisPc can overlap Chosen and
    /// includes ticked installed apps, and it is always empty when no set-up-here list was given.
    /// </summary>
    internal void Collect(bool installNow)
    {
        InstallNow = installNow;
        // Every item was given a Row as its Tag when it was built, so the cast holds.
        var rows = _list.Items.Cast<ListViewItem>().Select(i => ((Row)i.Tag, i.Checked)).ToList();
        Chosen = rows.Where(r => r.Checked && !r.Item1.Installed).Select(r => r.Item1.Status).ToList();
        NotChosen = rows.Where(r => !r.Checked && !r.Item1.Installed).Select(r => r.Item1.Status).ToList();
        ToRemove = rows.Where(r => !r.Checked && r.Item1.Installed).Select(r => r.Item1.Status).ToList();
        AddedToThisPc = [.. rows.Where(r => r.Checked && _setUpHere != null && !_setUpHere.Contains(r.Item1.Status.Entry.Id)).Select(r => r.Item1.Status)];
    }

    // Ticks every row of the given app.
    internal void TickForTest(string appId)
    {
        foreach (ListViewItem item in _list.Items)
            if (item.Tag is Row r && string.Equals(r.Status.Entry.Id, appId, StringComparison.OrdinalIgnoreCase))
                item.Checked = true;
    }

    // Draws the list to a bitmap and looks for anything other than the background where the
    // first row's check box sits.
    internal bool CheckBoxPaintedForTest()
    {
        if (_list.Items.Count == 0) return false;
        var r = _list.Items[0].Bounds;
        using var bmp = new Bitmap(_list.Width, _list.Height);
        _list.DrawToBitmap(bmp, new Rectangle(Point.Empty, _list.Size));
        int surface = Theme.Surface.ToArgb();
        // Scans a 16 px wide strip, 4 px in from the row's left edge, where the check box is
        // drawn.
        for (int x = r.Left + 4; x < r.Left + 20; x++)
            for (int y = r.Top + 2; y < r.Bottom - 2; y++)
                if (bmp.GetPixel(x, y).ToArgb() != surface) return true;
        return false;
    }

    internal int GroupCountForTest => _list.Groups.Count;
    internal IEnumerable<string> RowTextsForTest => _list.Items.Cast<ListViewItem>().Select(i => i.Text);

    /// <summary>
    /// Installed rows are skipped, so None in a section never marks anything for removal.
    /// </summary>
    private void SetGroupChecked(ListViewGroup group, bool value)
    {
        foreach (ListViewItem item in _list.Items)
            if (item.Group == group && item.Tag is Row r && !r.Installed) item.Checked = value; // installed stays ticked, which is already on
    }
    internal void SectionForTest(int groupIndex, bool value) => SetGroupChecked(_list.Groups[groupIndex], value);
    private void SetAllChecked(bool value)
    {
        foreach (ListViewItem item in _list.Items)
            if (item.Tag is Row r && !r.Installed) item.Checked = value; // installed stays ticked, which is already on
    }

    // An app belongs to this PC's section when it is in the set-up-here list; with no list,
    // every app does.
    private bool InSection(AppStatus a) => _setUpHere == null || _setUpHere.Contains(a.Entry.Id);
}
