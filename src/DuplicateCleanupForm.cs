/*
 * Pairs each found copy of an app file (DuplicateEntry) with a dialog that lists the copies, and
 * the dialog sends the copies the user checks to the recycle bin. The constructor makes sure every
 * AppName group has at least one entry marked keep, then pre-checks every entry that is neither
 * marked keep nor the running updater. The ItemCheck handler stops the running copy from being
 * checked. DeleteChecked filters the checked items once more, asks for confirmation, deletes the
 * files one at a time and reports each result. AnyDeleted lets the caller know whether any file
 * was actually removed.
 */
using System.Drawing;
using System.Windows.Forms;

namespace AppUpdater;

public sealed class DuplicateEntry
{
    public required string AppName { get; init; }
    public required string Path { get; init; }
    public required long Size { get; init; }
    public required DateTime LastWriteTime { get; init; }
    /// <summary>
    /// This is settable because the form marks the newest copy as keep in any group that has no
    /// keep entry.
    /// </summary>
    public required bool IsRecommendedKeep { get; set; }

    /// <summary>True when this entry is the running AppUpdater.exe itself — it cannot be deleted.</summary>
    public bool IsRunningSelf =>
        !string.IsNullOrEmpty(Environment.ProcessPath) &&
        string.Equals(System.IO.Path.GetFullPath(Path), System.IO.Path.GetFullPath(Environment.ProcessPath), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The CheckedListBox shows this text for each item. For example, a Size of 15728640 gives "15
    /// MB". The localized note is appended directly after "MB", and an entry that is neither
    /// running nor kept gets no note.
    /// </summary>
    public override string ToString()
    {
        var mb = Size / 1024.0 / 1024.0;
        var note = IsRunningSelf ? (IsRecommendedKeep ? Localization.T("KeepInUse") : Localization.T("RunningCantDelete")) :
                   IsRecommendedKeep ? Localization.T("Keep") : "";
        return $"{AppName} - {ShortenPath(Path, 55)} - {mb:0.#} MB{note}";
    }

    /// <summary>Path capped at maxLen chars: drive root + ... + the tail that matters (the folder carrying the version).</summary>
    private static string ShortenPath(string path, int maxLen)
    {
        // For example, with maxLen 55, root "C:\" and a 14-character file name, keep = 55 - 3 - 14
        // - 4 = 34. The method then takes the last 48 characters and trims them forward to the
        // next backslash, so the path never breaks inside a folder name.
        if (path.Length <= maxLen) return path;
        var root = System.IO.Path.GetPathRoot(path) ?? "";
        var name = System.IO.Path.GetFileName(path);
        var keep = maxLen - root.Length - name.Length - 4;
        // When the file name leaves fewer than 8 characters for folders, only the root and the
        // file name are shown.
        if (keep < 8) return root + "...\\" + name;
        var tail = path[^(keep + name.Length)..];
        // If the tail contains no backslash, cut is -1 and the tail is kept whole. If cut is 0,
        // the tail already starts at a separator.
        var cut = tail.IndexOf('\\');
        if (cut > 0) tail = tail[cut..];
        return root + "..." + tail;
    }
}

/// <summary>
/// Lists duplicate copies of installed apps; the checked ones are sent to the recycle bin —
/// recoverable if the recommendation was wrong. The running updater and copies in the release tree are never deleted.
/// </summary>
public sealed class DuplicateCleanupForm : Form
{
    private readonly CheckedListBox _list;
    private readonly Button _btnDelete;

    /// <summary>True once any file was sent to the recycle bin.</summary>
    public bool AnyDeleted { get; private set; }

    public DuplicateCleanupForm(List<DuplicateEntry> entries)
    {
        Text = Localization.T("CleanupTitle");
        Width = Theme.Px(720); Height = Theme.Px(500);
        MinimumSize = new Size(Theme.Px(500), Theme.Px(320));
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        BackColor = Theme.Page; ForeColor = Theme.Text;

        var heading = new Label
        {
            Text = Localization.T("CleanupHeading"),
            Dock = DockStyle.Top, Height = 76, Padding = new Padding(10, 10, 10, 0)
        };

        _list = new CheckedListBox
        {
            Dock = DockStyle.Fill,
            CheckOnClick = true,
            IntegralHeight = false,
            BorderStyle = BorderStyle.None,
            BackColor = Theme.Surface, ForeColor = Theme.Text
        };
        // Ensures each app keeps at least one copy. The newest LastWriteTime wins, and among equal
        // times the entry earliest in the list wins. Groups that already have a keep entry are
        // left alone.
        foreach (var group in entries.GroupBy(e => e.AppName))
            if (!group.Any(e => e.IsRecommendedKeep))
                group.OrderByDescending(e => e.LastWriteTime).First().IsRecommendedKeep = true;
        foreach (var entry in entries)
        {
            var idx = _list.Items.Add(entry);
            _list.SetItemChecked(idx, !entry.IsRecommendedKeep && !entry.IsRunningSelf);
        }
        // ItemCheck fires before the check state changes, so setting NewValue back to Unchecked
        // cancels the click.
        _list.ItemCheck += (_, e) =>
        {
            // The running copy of the updater cannot be deleted.
            if (e.NewValue == CheckState.Checked &&
                _list.Items[e.Index] is DuplicateEntry d && d.IsRunningSelf)
            {
                e.NewValue = CheckState.Unchecked;
                UiGuard.Box(this, Localization.T("CantDeleteRunningCopyBody"),
                    Localization.T("CantDeleteRunningCopyTitle"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        };

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, Height = 46,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(10, 8, 10, 8)
        };
        _btnDelete = new Button
        {
            Text = Localization.T("DeleteChecked"), AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            MinimumSize = new Size(140, 30), Padding = new Padding(10, 0, 10, 0),
            Font = new Font(Font, FontStyle.Bold),
            BackColor = Theme.Missing, ForeColor = Theme.OnAccent, FlatStyle = FlatStyle.Flat
        };
        _btnDelete.FlatAppearance.BorderSize = 0;
        Theme.ReadableWhenDisabled(_btnDelete);
        _btnDelete.Click += (_, _) => DeleteChecked();

        var btnClose = new Button { Text = Localization.T("Close"), Width = 80, Height = 30, DialogResult = DialogResult.Cancel };
        Theme.Secondary(btnClose, 80);
        buttons.Controls.Add(_btnDelete);
        buttons.Controls.Add(btnClose);
        CancelButton = btnClose;

        Controls.Add(_list);
        Controls.Add(buttons);
        Controls.Add(heading);
        Theme.ApplyWindow(this);
    }

    private void DeleteChecked()
    {
        // Entries inside the releases tree can still be checked in the list, but they are dropped
        // here. The confirmation count and the "nothing checked" message both reflect this
        // filtered list.
        var selected = _list.CheckedItems.Cast<DuplicateEntry>().Where(e => !e.IsRunningSelf && !AppInstallLocator.IsInReleasesTree(e.Path)).ToList();
        if (selected.Count == 0)
        {
            UiGuard.Box(this, Localization.T("NothingChecked"), Localization.T("AppUpdaterTitle"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (UiGuard.Box(this,
                string.Format(Localization.T("ConfirmSendToRecycleBin"), selected.Count,
                              string.Join("\n", selected.Select(e => "  " + e.Path))),
                Localization.T("ConfirmTitle"),
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            return;

        _btnDelete.Enabled = false;
        var results = new List<string>();
        foreach (var entry in selected)
        {
            try
            {
                // A failed deletion throws and is caught below. That entry stays in the list and
                // its error appears in the summary.
                Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(
                    entry.Path,
                    Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                    Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
                results.Add(string.Format(Localization.T("Deleted"), entry.Path));
                // Removing items here is fine because the loop walks the selected copy, not
                // CheckedItems.
                _list.Items.Remove(entry);
                AnyDeleted = true;
            }
            catch (Exception ex)
            {
                results.Add(string.Format(Localization.T("FailedToDelete"), entry.Path, ex.Message));
            }
        }
        _btnDelete.Enabled = true;

        UiGuard.Box(this, string.Join("\n", results), Localization.T("DuplicateCleanupResults"),
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
}
