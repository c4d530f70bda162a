namespace AppUpdater.Tests;

// Window-layer rules. Everything here creates controls, so it runs under a display (xvfb-run).
public class UiTests : IDisposable
{
    private readonly string _dir = TestHome.NewFolder("ui");

    public UiTests()
    {
        // Each test starts with no saved choice of its own.
        Theme.DirForTest = Path.Combine(_dir, "state");
        Directory.CreateDirectory(Theme.DirForTest);
    }

    public void Dispose() => Theme.DirForTest = null;

    // A NAS that answers for this PC but holds no theme files (an unreachable one would hand back
    // the last copy NasConfig cached).
    private string EmptyNas()
    {
        var nas = Path.Combine(_dir, "nas");
        Directory.CreateDirectory(Path.GetDirectoryName(NasLayout.MachineFile(nas, Environment.MachineName, "theme.txt"))!);
        return nas;
    }

    // Blocking on purpose: once a thread has made a control, WinForms posts await continuations to
    // its message loop, which a test thread never runs.
    private static void InitThemeFrom(string nasRoot)
    {
        NasConfig.ResetDownMemory();
        Theme.InitializeAsync(nasRoot, Environment.MachineName).GetAwaiter().GetResult();
    }

    [Fact]
    public void Tray_tooltip_is_cut_to_63_characters_and_only_more_updates_ask_for_a_balloon()
    {
        using var tray = new TrayService("App Updater", "Open", "Check", "Update all", "Exit");
        var longText = "App Updater: " + new string('x', 100);

        Assert.False(tray.Update(2, longText, "Update all (2)"));   // the first report never balloons
        Assert.True(tray.ToolTip.Length <= 63);
        Assert.StartsWith("App Updater: xxx", tray.ToolTip);
        Assert.True(tray.Update(3, "3 updates", "Update all (3)"));
        Assert.False(tray.Update(3, "3 updates", "Update all (3)"));
        Assert.False(tray.Update(1, "1 update", "Update all (1)"));
    }

    [Fact]
    public void Theme_takes_the_NAS_value_over_this_PCs_own_choice()
    {
        var nas = EmptyNas();
        // This PC chose violet/light; the NAS fixes pink/dark.
        File.WriteAllText(Path.Combine(Theme.DirForTest!, "theme-override.txt"), "violet");
        File.WriteAllText(Path.Combine(Theme.DirForTest!, "appearance-override.txt"), "light");
        var themeFile = NasLayout.MachineFile(nas, Environment.MachineName, "theme.txt");
        var lookFile = NasLayout.MachineFile(nas, Environment.MachineName, "appearance.txt");
        File.WriteAllText(themeFile, "Pink\r\n");
        File.WriteAllText(lookFile, "dark");

        InitThemeFrom(nas);
        Assert.Equal(Theme.ThemeColor.Pink, Theme.Current);
        Assert.True(Theme.IsDark);

        // No NAS value: this PC's own choice applies.
        File.Delete(themeFile);
        File.Delete(lookFile);
        InitThemeFrom(nas);
        Assert.Equal(Theme.ThemeColor.Violet, Theme.Current);
        Assert.False(Theme.IsDark);
    }

    [Fact]
    public void ApplyLive_recolours_open_forms_saves_the_choice_and_raises_LiveChanged_once()
    {
        InitThemeFrom(EmptyNas());     // violet, light
        var oldPage = Theme.Page;
        using (var form = new Form { BackColor = Theme.Page, ShowInTaskbar = false })
        {
            var label = new Label { ForeColor = Theme.Text };
            var chip = new Button();
            Theme.Chip(chip, true);
            form.Controls.Add(label);
            form.Controls.Add(chip);
            form.Show();
            int raised = 0;
            Action count = () => raised++;
            Theme.LiveChanged += count;
            try
            {
                Theme.ApplyLive(Theme.ThemeColor.Pink, Theme.Appearance.Dark);
                Theme.ApplyLive(Theme.ThemeColor.Pink, Theme.Appearance.Dark);   // no change, no event
            }
            finally { Theme.LiveChanged -= count; }

            Assert.Equal(1, raised);
            Assert.NotEqual(oldPage.ToArgb(), Theme.Page.ToArgb());
            Assert.Equal(Theme.Page.ToArgb(), form.BackColor.ToArgb());
            Assert.Equal(Theme.Text.ToArgb(), label.ForeColor.ToArgb());
            Assert.Equal(Theme.Accent.ToArgb(), chip.BackColor.ToArgb());
            Assert.Equal(Theme.OnAccent.ToArgb(), chip.ForeColor.ToArgb());
            form.Close();
        }

        // The choice outlives the run: the next start without a NAS value comes back pink and dark.
        InitThemeFrom(EmptyNas());
        Assert.Equal(Theme.ThemeColor.Pink, Theme.Current);
        Assert.True(Theme.IsDark);
        Theme.ApplyLive(Theme.ThemeColor.Violet, Theme.Appearance.Light);
    }

    [Fact]
    public void RunAsync_records_a_failure_under_its_key_and_does_not_rethrow()
    {
        using var owner = new Form();   // never shown: no message box blocks the test
        UiGuard.RunAsync(owner, "ui.test.fail", () => throw new InvalidOperationException("disk full")).GetAwaiter().GetResult();

        var entry = Assert.Single(ServiceHealth.Snapshot(), e => e.Key == "ui.test.fail");
        Assert.Equal(HealthState.Issue, entry.State);
        Assert.Equal("disk full", entry.Detail);
    }

    [Fact]
    public void Update_progress_window_shows_each_apps_outcome_in_its_row_and_takes_reports_after_it_was_closed()
    {
        var form = new UpdateProgressForm([("a", "App A"), ("b", "App B")]);
        form.SetUpdating("a");
        form.SetDone("a", "2.0.0");
        form.SetFailed("b", "disk full");
        form.SetFailed("unknown", "no such row");
        form.MarkFinished();
        form.MarkFinished();
        // Three cells a row: name, bar, state.
        var cells = form.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>()).OfType<TableLayoutPanel>().Single().Controls.Cast<Control>().ToArray();
        Assert.Equal(["App A", string.Format(Localization.T("RowDone"), "2.0.0"), "App B", string.Format(Localization.T("RowFailed"), "disk full")],
            new[] { cells[0].Text, cells[2].Text, cells[3].Text, cells[5].Text });
        Assert.Equal((100, Theme.Ok.ToArgb(), 0, Theme.Missing.ToArgb()),
            (((ThemedProgressBar)cells[1]).Value, cells[2].ForeColor.ToArgb(), ((ThemedProgressBar)cells[4]).Value, cells[5].ForeColor.ToArgb()));
        Assert.Equal(Localization.T("UpdateProgressDone"), form.Text);
        form.Dispose();
        // The batch goes on after the user closed the window.
        form.SetFailed("b", "gone");
        form.MarkFinished();
    }
}
