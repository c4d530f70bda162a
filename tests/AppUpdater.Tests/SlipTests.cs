using System.Reflection;

namespace AppUpdater.Tests;

/// <summary>The plain slips of issue 8 that show on screen or on the NAS, each through the window
/// that has it. They set the NAS setting, the releases root override and the language, so they
/// share the collection that runs alone.</summary>
[Collection("FeedTests")]
public sealed class SlipTests : IDisposable
{
    readonly string _dir = TestHome.NewFolder("slips");
    readonly string _nas;
    readonly string? _nasSetting = Environment.GetEnvironmentVariable("APPUPDATER_NAS_RELEASES_ROOT");

    public SlipTests()
    {
        // No WinForms context: the test thread runs no message loop for the handlers' continuations.
        WindowsFormsSynchronizationContext.AutoInstall = false;
        _nas = Directory.CreateDirectory(Path.Combine(_dir, "nas")).FullName;
        File.WriteAllText(Path.Combine(_nas, "manifest.json"), "{\"apps\":[]}");
        Environment.SetEnvironmentVariable("APPUPDATER_NAS_RELEASES_ROOT", _nas);
    }

    public void Dispose()
    {
        MainForm.ReleasesRootOverride = null;
        Localization.SetLanguageLive(false);
        Environment.SetEnvironmentVariable("APPUPDATER_NAS_RELEASES_ROOT", _nasSetting);
    }

    static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(k => All(k).Prepend(k));
    static Button ButtonNamed(Control f, string key) => All(f).OfType<Button>().Single(b => b.Text == Localization.T(key));
    // A click runs the button's own handler; the window is never shown, so PerformClick would not.
    static void Click(Button b) => typeof(Button).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(b, [EventArgs.Empty]);

    static bool WaitFor(Func<bool> done, int seconds = 10)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!done()) { if (DateTime.UtcNow > until) return false; Thread.Sleep(50); }
        return true;
    }

    [Fact]
    public void Turning_support_off_removes_this_PCs_old_report_from_the_NAS()
    {
        string report = Path.Combine(Directory.CreateDirectory(SupportService.SupportRoot(_nas, Environment.MachineName)).FullName, "report.json");
        File.WriteAllText(report, "{\"consent\":true}");
        Assert.False(SupportConsent.IsEnabled());
        using var form = new MainForm();

        // The support timer's tick, which keeps running after support is turned off.
        typeof(MainForm).GetMethod("WriteSupportReportIfDue", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form, null);

        Assert.True(WaitFor(() => !File.Exists(report)), "the old report is still on the NAS");
    }

    [Fact]
    public void Machine_Manager_buttons_and_the_Remote_PCs_title_are_translated()
    {
        Localization.SetLanguageLive(true);
        using var mm = new MachineManagerForm(_nas, []);
        Assert.Equal("Épingler à la version choisie", ButtonNamed(mm, "MmPinBtn").Text);
        Assert.Equal("Enregistrer les droits", ButtonNamed(mm, "MmSaveBtn").Text);

        using var pcs = new RemotePcsForm(_nas, isAdmin: true);
        Assert.Equal("PC à distance", pcs.Text);
    }

    [Fact]
    public void The_Status_page_opens_with_no_releases_root_and_Check_again_rebuilds_the_sizes_table()
    {
        // As MainForm opens it before a root is found: no own status, no statuses, no root.
        using var form = new SelfStatusForm(null!, null!, null);
        var disk = All(form).OfType<Label>().Single(l => l.Text == Localization.T("SelfStatusDisk"));
        var sizes = (TableLayoutPanel)disk.Parent.Controls[disk.Parent.Controls.GetChildIndex(disk) + 1];
        var recheck = ButtonNamed(form, "SelfStatusRecheck");

        for (int pass = 0; pass < 2; pass++)
        {
            Click(recheck);
            Assert.True(WaitFor(() => recheck.Enabled, 30), "the check did not finish");
        }

        Assert.NotEmpty(sizes.Controls);
        // Three cells a row, the first row at the top: no empty rows left above from the first pass.
        Assert.Equal(sizes.Controls.Count / 3, sizes.RowCount);
        Assert.Equal(0, sizes.GetRow(sizes.Controls[0]));
    }

    /// <summary>Clicks the button and returns the NAS root handed to the window of type T it opens,
    /// closing that window from a pool thread (the handler waits in ShowDialog).</summary>
    static string? RootHandedTo<T>(Button button) where T : Form
    {
        var seen = Task.Run(() =>
        {
            if (!WaitFor(() => Application.OpenForms.Cast<Form>().ToArray().OfType<T>().Any(f => f.IsHandleCreated), 30)) return null;
            var dialog = Application.OpenForms.Cast<Form>().ToArray().OfType<T>().First();
            // The root is held only by the window: nothing on it shows the path.
            var root = (string?)typeof(T).GetField("_nasRoot", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(dialog);
            dialog.BeginInvoke(new Action(dialog.Close));
            return root;
        });
        Click(button);
        return seen.Wait(TimeSpan.FromSeconds(40)) ? seen.Result : null;
    }

    [Fact]
    public void App_Explorer_in_the_sandbox_opens_Bug_reports_and_Machine_Manager_on_the_sandbox()
    {
        string sandbox = Directory.CreateDirectory(Path.Combine(_dir, "sandbox")).FullName;
        File.WriteAllText(Path.Combine(sandbox, "manifest.json"), "{\"apps\":[]}");
        MainForm.ReleasesRootOverride = sandbox;
        // In the sandbox MainForm's releases root is the override.
        using var explorer = new AppExplorerForm(sandbox);

        Assert.Equal(sandbox, RootHandedTo<BugReportsForm>(ButtonNamed(explorer, "BugReports")));
        Assert.Equal(sandbox, RootHandedTo<MachineManagerForm>(ButtonNamed(explorer, "MmHeading")));
    }
}
