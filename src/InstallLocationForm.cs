/*
 * Builds a fixed-size dialog with one radio button per drive, showing the drive's label, free
 * space and a Windows-drive flag, and preselects the drive that matches current. Pressing the pick
 * button reads the checked radio's root. If that root is on the Windows drive and other drives are
 * listed, it asks for confirmation first. It then stores the root in ChosenDrive and closes with
 * OK. The later button closes with Cancel and leaves ChosenDrive null.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace AppUpdater;

/// <summary>
/// Lists the drives with their free space and takes the pick. The Windows drive is offered
/// too; it is flagged, and choosing it while another drive is available asks once more.
/// </summary>
public sealed class InstallLocationForm : Form
{
    /// <summary>
    /// Set only by the pick handler, so it stays null after Cancel or closing the window.
    /// </summary>
    public string? ChosenDrive { get; private set; }

    public InstallLocationForm(IReadOnlyList<DriveInfo> drives, string? current)
    {
        Text = Localization.T("InstallLocWhereShouldAppUpdater");
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        BackColor = Theme.Page; ForeColor = Theme.Text; Font = Theme.Ui(9.5f, FontStyle.Regular);

        var panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Padding = new Padding(18, 14, 18, 8), BackColor = Theme.Page };
        panel.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(460, 0), Font = Theme.Heading(12), ForeColor = Theme.Text, Text = Localization.T("InstallLocChooseTheDriveFor") });
        panel.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(460, 0), ForeColor = Theme.TextDim, Margin = new Padding(3, 6, 3, 10), Text = Localization.T("InstallLocAppUpdaterAndAll") });

        var radios = new List<(RadioButton Radio, string Root)>();
        foreach (var d in drives)
        {
            var root = d.RootDirectory.FullName;
            bool windows = LocalSelfInstallService.IsOnCDrive(root);
            // Bytes to GiB, for example 53,687,091,200 / 1024³ = 50.0.
            var free = d.AvailableFreeSpace / 1024.0 / 1024 / 1024;
            var text = $"{root.TrimEnd('\\')}   {(string.IsNullOrWhiteSpace(d.VolumeLabel) ? "" : $"{d.VolumeLabel}  ·  ")}{string.Format(Localization.T("InstallLocGBFree"), free)}{(windows ? Localization.T("InstallLocWindowsDrive") : "")}";
            // Roots are matched to current without regard to case, so "d:\" preselects "D:\".
            var rb = new RadioButton { AutoSize = true, Text = text, ForeColor = Theme.Text, Margin = new Padding(6, 3, 3, 3), Checked = current != null && string.Equals(root, current, StringComparison.OrdinalIgnoreCase) };
            radios.Add((rb, root));
            panel.Controls.Add(rb);
        }
        // With no match the first drive is chosen. With no drives at all nothing is checked.
        if (!radios.Any(r => r.Radio.Checked) && radios.Count > 0) radios[0].Radio.Checked = true;

        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Width = 460, Margin = new Padding(0, 14, 0, 4), BackColor = Theme.Page };
        var pick = new Button { Text = Localization.T("InstallLocUseThisDrive") };
        Theme.Primary(pick, 160);
        var later = new Button { Text = Localization.T("InstallLocAskMeLater"), DialogResult = DialogResult.Cancel };
        Theme.Secondary(later, 120);
        pick.Click += (_, _) =>
        {
            // With no checked radio, FirstOrDefault yields a default tuple, so root is null.
            var root = radios.FirstOrDefault(r => r.Radio.Checked).Root;
            // The dialog defaults to No, and any answer but Yes returns without closing, so the
            // person can pick again.
            if (root != null && LocalSelfInstallService.IsOnCDrive(root) && radios.Count > 1 &&
                MessageBox.Show(this, Localization.T("InstallLocCIsTheWindows"), Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            ChosenDrive = root; DialogResult = DialogResult.OK; Close();
        };
        buttons.Controls.Add(pick); buttons.Controls.Add(later);
        panel.Controls.Add(buttons);
        Controls.Add(panel);
        // Enter runs the pick handler, including its confirmation, and Escape acts as Ask me
        // later.
        AcceptButton = pick; CancelButton = later;
        Theme.ApplyWindow(this);
    }
}
