using System.Reflection;

namespace AppUpdater.Tests;

/// <summary>Jobs that show on screen, on the NAS or in a run, each through the window or
/// flag that has it. They set the NAS setting, the releases root override and the language, so they
/// share the collection that runs alone.</summary>
[Collection("FeedTests")]
public sealed class WindowAndFlagTests : IDisposable
{
    readonly string _dir = TestHome.NewFolder("window-jobs");
    readonly string _nas;
    readonly string? _nasSetting = Environment.GetEnvironmentVariable("APPUPDATER_NAS_RELEASES_ROOT");

    public WindowAndFlagTests()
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

    /// <summary>The window after its start and its first refresh, as the program opens it.</summary>
    static MainForm OpenWindow()
    {
        var form = new MainForm();
        // The list needs its window for a row to be selected, as it has on screen.
        _ = All(form).OfType<ListView>().Single().Handle;
        form.InitializeAsync(headless: true).GetAwaiter().GetResult();
        form.RefreshListAsync().GetAwaiter().GetResult();
        return form;
    }

    [Fact]
    public void With_support_off_the_refresh_after_a_restart_removes_this_PCs_old_report_from_the_NAS()
    {
        string report = Path.Combine(Directory.CreateDirectory(SupportService.SupportRoot(_nas, Environment.MachineName)).FullName, "report.json");
        File.WriteAllText(report, "{\"consent\":true}");
        Assert.False(SupportConsent.IsEnabled());

        using var form = OpenWindow();

        Assert.True(WaitFor(() => !File.Exists(report)), "the old report is still on the NAS");
    }

    /// <summary>The window thread's queue of await continuations, run by <see cref="RunWithDialogs"/>'s
    /// loop. (Mono's WindowsFormsSynchronizationContext posts to the thread that first made one.)</summary>
    sealed class WindowThreadContext : SynchronizationContext
    {
        readonly System.Collections.Concurrent.ConcurrentQueue<(SendOrPostCallback Work, object? State)> _queue = new();
        public override void Post(SendOrPostCallback d, object? state) => _queue.Enqueue((d, state));
        public void RunPending() { while (_queue.TryDequeue(out var next)) next.Work(next.State); }
    }

    /// <summary>Runs <paramref name="act"/> on the window thread and runs its continuations and
    /// messages until <paramref name="done"/>, as the program's own loop would; <paramref name="answer"/>
    /// answers each dialog the job opens, on the dialog's own thread.</summary>
    static bool RunWithDialogs(Action act, Func<bool> done, Action<Form> answer)
    {
        var context = SynchronizationContext.Current;
        var windowThread = new WindowThreadContext();
        SynchronizationContext.SetSynchronizationContext(windowThread);
        var answered = new HashSet<Form>();
        using var stop = new CancellationTokenSource();
        var answering = Task.Run(() =>
        {
            while (!stop.IsCancellationRequested)
            {
                // The window thread may change the list while it is read here: read it again.
                try
                {
                    foreach (var f in Application.OpenForms.Cast<Form>().ToArray())
                        if (f is not MainForm && f.IsHandleCreated && f.Visible && answered.Add(f)) f.BeginInvoke(new Action(() => answer(f)));
                }
                catch (InvalidOperationException) { }
                Thread.Sleep(50);
            }
        });
        try
        {
            act();
            return WaitFor(() => { windowThread.RunPending(); Application.DoEvents(); return done(); }, 30);
        }
        finally
        {
            stop.Cancel();
            answering.Wait();
            SynchronizationContext.SetSynchronizationContext(context);
        }
    }

    [Fact]
    public void Delete_with_both_boxes_ticked_also_removes_the_other_copy_and_the_settings_folder()
    {
        string tag = Guid.NewGuid().ToString("N").Substring(0, 6), exe = "DeskClock" + tag + ".exe", name = "Desk Clock " + tag;
        string feed = Directory.CreateDirectory(Path.Combine(_dir, "feed", "clock")).Parent!.FullName;
        File.WriteAllText(Path.Combine(feed, "manifest.json"),
            $"{{\"apps\":[{{\"id\":\"clock{tag}\",\"name\":\"{name}\",\"releasesDir\":\"clock\",\"liveExePath\":\"../installs/clock/{exe}\",\"projectDir\":\"\"}}]}}");
        string live = Path.Combine(_dir, "installs", "clock", exe), other = Path.Combine(_dir, "installs", "clock-old", exe);
        foreach (var copy in new[] { live, other })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.WriteAllText(copy, "clock");
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(copy)!, "VERSION.txt"), "1.0.0");
        }
        string settings = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), name)).FullName;
        MainForm.ReleasesRootOverride = feed;
        using var form = OpenWindow();
        var list = All(form).OfType<ListView>().Single();
        Click(All(form).OfType<Button>().Single(b => b.Text.StartsWith(Localization.T("FilterAll") + " (", StringComparison.Ordinal)));
        list.Items.Cast<ListViewItem>().Single(i => (string)i.Tag == "clock" + tag).Selected = true;

        // Both boxes ticked, then Delete; the box that says it is done is closed.
        var seen = new List<string>();
        Assert.True(RunWithDialogs(() => Click(ButtonNamed(form, "DeleteApp")), () => seen.Count == 2, dialog =>
        {
            seen.Add(dialog.GetType().Name + ": " + dialog.Text);
            if (dialog is not DeleteConfirmForm) { dialog.Close(); return; }
            foreach (var box in All(dialog).OfType<CheckBox>()) box.Checked = true;
            ButtonNamed(dialog, "DelButton").PerformClick();
        }), "the delete did not finish: " + string.Join(" | ", seen));
        Assert.False(File.Exists(live));
        Assert.False(File.Exists(other), "the other copy is still there");
        Assert.False(Directory.Exists(settings), "the settings folder is still there");
    }

    [Fact]
    public void Open_still_launches_the_app_and_check_update_ends_quietly_when_the_update_lookup_fails()
    {
        // A releases.json cut off mid-write makes the lookup throw.
        string feed = Directory.CreateDirectory(Path.Combine(_dir, "feed", "hello")).Parent!.FullName;
        File.WriteAllText(Path.Combine(feed, "manifest.json"),
            "{\"apps\":[{\"id\":\"hello-tool\",\"name\":\"Hello\",\"releasesDir\":\"hello\",\"liveExePath\":\"../installs/Hello.exe\",\"projectDir\":\"\"}]}");
        File.WriteAllText(Path.Combine(feed, "hello", "releases.json"), "{\"releases\":[{\"version\":\"1.");
        string exe = Path.Combine(Directory.CreateDirectory(Path.Combine(_dir, "installs")).FullName, "Hello.exe"), started = exe + ".started";
        File.WriteAllText(exe, $"#!/bin/sh\necho started > \"{started}\"\n");
        StandIns.Run("chmod", "755", exe);
        MainForm.ReleasesRootOverride = feed;

        Assert.Equal(0, OpenCheckService.Run(["--open", "hello-tool", "--exe", exe]));
        Assert.True(WaitFor(() => File.Exists(started)), "the app was not launched");
        Assert.Equal(0, OpenCheckService.Run(["--check-update", "hello-tool", "--caller-exe", exe]));
    }

    [Fact]
    public void Repair_icon_writes_App_Updaters_shortcut_with_the_cached_theme_icon()
    {
        // A PC of its own for the run: data folders, a desktop and the working folder under this test's folder.
        var run = new System.Diagnostics.ProcessStartInfo("mono", $"\"{Environment.ProcessPath}\" --repair-icon")
            { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = _dir };
        foreach (var (name, sub) in new[] { ("XDG_DATA_HOME", "data"), ("XDG_CONFIG_HOME", "config"), ("XDG_DESKTOP_DIR", "Desktop") })
            run.EnvironmentVariables[name] = Directory.CreateDirectory(Path.Combine(_dir, sub)).FullName;
        using (var p = System.Diagnostics.Process.Start(run)!)
        {
            Assert.StartsWith("icon restored", p.StandardOutput.ReadToEnd());
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
        }

        string link = Assert.Single(Directory.GetFiles(Path.Combine(_dir, "Desktop"), "*.lnk"));
        string icon = File.ReadAllLines(link).Single(l => l.StartsWith("IconLocation=", StringComparison.Ordinal)).Substring("IconLocation=".Length);
        Assert.EndsWith(".ico,0", icon);
        using var embedded = typeof(MainForm).Assembly.GetManifestResourceStream("AppUpdater.icon.violet.ico")!;
        using var copy = new MemoryStream();
        embedded.CopyTo(copy);
        Assert.Equal(copy.ToArray(), File.ReadAllBytes(icon.Substring(0, icon.Length - 2)));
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
    public void App_Explorer_Refresh_on_a_feed_that_cannot_be_read_says_so_and_can_be_pressed_again()
    {
        string feed = Directory.CreateDirectory(Path.Combine(_dir, "cut-feed")).FullName;
        File.WriteAllText(Path.Combine(feed, "manifest.json"), "{\"apps\":[");
        using var explorer = new AppExplorerForm(feed);
        _ = explorer.Handle;
        var refresh = ButtonNamed(explorer, "Refresh");

        var seen = new List<string>();
        Assert.True(RunWithDialogs(() => Click(refresh), () => seen.Count == 1, box => { seen.Add(box.Text); box.Close(); }), "no message");
        Assert.Equal(Localization.T("AppUpdaterTitle"), seen[0]);
        Assert.True(refresh.Enabled);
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
