using System.Diagnostics;
using System.Reflection;
using System.Text.Json;

namespace AppUpdater.Tests;

/// <summary>The main window through its own refresh, list, filter chips, ticks, skip and install, on a
/// feed the test writes. It sets the process-wide releases root, NAS setting and state folder, so it
/// shares the collection that runs alone.</summary>
[Collection("FeedTests")]
public sealed class MainFormTests : IDisposable
{
    readonly string _dir = TestHome.NewFolder("mainform");
    readonly string _feed, _installs;
    // App ids no other test uses: skips and install records outlive a test in this process.
    readonly string _upd, _same, _absent;
    readonly string? _nasSetting = Environment.GetEnvironmentVariable("APPUPDATER_NAS_RELEASES_ROOT");

    public MainFormTests()
    {
        // No WinForms context: the test thread runs no message loop for the refresh's continuations.
        WindowsFormsSynchronizationContext.AutoInstall = false;
        string tag = Guid.NewGuid().ToString("N").Substring(0, 6);
        (_upd, _same, _absent) = ("upd" + tag, "same" + tag, "absent" + tag);
        _feed = Path.Combine(_dir, "feed");
        _installs = Path.Combine(_dir, "installs");
        HiddenAppsService.DirForTest = Path.Combine(_dir, "state");
        Directory.CreateDirectory(HiddenAppsService.DirForTest);
        // An empty local NAS: nothing pins a version, and no share is looked for.
        Environment.SetEnvironmentVariable("APPUPDATER_NAS_RELEASES_ROOT", Directory.CreateDirectory(Path.Combine(_dir, "nas")).FullName);
        MainForm.ReleasesRootOverride = _feed;

        // upd: 1.0.0 installed, 1.1.0 out. same: 2.0.0 installed and the newest. absent: not installed.
        Publish(_upd, "1.0.0", "1.1.0");
        Publish(_same, "1.0.0", "2.0.0");
        Publish(_absent, "3.0.0");
        File.WriteAllText(Path.Combine(_feed, "manifest.json"), "{\"apps\":[" + string.Join(",",
            new[] { _upd, _same, _absent }.Select(id =>
                $"{{\"id\":\"{id}\",\"name\":\"{id}\",\"releasesDir\":\"{id}\",\"liveExePath\":\"../installs/{id}/App.exe\",\"projectDir\":\"\"}}")) + "]}");
        InstallCopy(_upd, "1.0.0");
        InstallCopy(_same, "2.0.0");
    }

    public void Dispose()
    {
        MainForm.ReleasesRootOverride = null;
        HiddenAppsService.DirForTest = null;
        Environment.SetEnvironmentVariable("APPUPDATER_NAS_RELEASES_ROOT", _nasSetting);
    }

    /// <summary>Version folders with a payload and VERSION.txt, and releases.json with their hashes.</summary>
    void Publish(string id, params string[] versions)
    {
        var releases = versions.Select(v =>
        {
            string dir = Directory.CreateDirectory(Path.Combine(_feed, id, v)).FullName;
            // A payload that starts, with its run bit, as the sample feed's.
            File.WriteAllText(Path.Combine(dir, "App.exe"), $"#!/bin/sh\necho payload {id} {v}\n");
            using (var chmod = Process.Start("chmod", "755 \"" + Path.Combine(dir, "App.exe") + "\"")!) chmod.WaitForExit();
            File.WriteAllText(Path.Combine(dir, "VERSION.txt"), v + "\n");
            return new ReleaseEntry
            {
                Version = v, File = v + "/App.exe", Date = "2026-05-01",
                Sha256 = VerificationService.ComputeSha256(Path.Combine(dir, "App.exe")),
                Files = [new ReleaseFileHash { Name = "VERSION.txt", Sha256 = VerificationService.ComputeSha256(Path.Combine(dir, "VERSION.txt")) }],
            };
        }).ToList();
        File.WriteAllText(Path.Combine(_feed, id, "releases.json"),
            JsonSerializer.Serialize(new ReleasesFile { Releases = releases }, ManifestService.WriteOptions));
    }

    void InstallCopy(string id, string version)
    {
        string dir = Directory.CreateDirectory(Path.Combine(_installs, id)).FullName;
        foreach (string f in Directory.GetFiles(Path.Combine(_feed, id, version)))
            File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
    }

    /// <summary>The window after its start in the sandbox and its first refresh, as the program opens it.</summary>
    static MainForm OpenWindow()
    {
        var form = new MainForm();
        // The list needs its window for a row to be selected, as it has on screen.
        _ = List(form).Handle;
        form.InitializeAsync(headless: true).GetAwaiter().GetResult();
        form.RefreshListAsync().GetAwaiter().GetResult();
        return form;
    }

    static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(k => All(k).Prepend(k));
    static ListView List(MainForm f) => All(f).OfType<ListView>().Single();
    static Button ButtonStarting(MainForm f, string text) => All(f).OfType<Button>().Single(b => b.Text.StartsWith(text, StringComparison.Ordinal));
    static Button Chip(MainForm f, string key) => ButtonStarting(f, Localization.T(key) + " (");
    // A click runs the button's own handler; the window is never shown, so PerformClick would not.
    static void Click(Button b) => typeof(Button).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(b, [EventArgs.Empty]);
    static string[] Row(ListViewItem item) => item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray();
    static ListViewItem Item(MainForm f, string id) => List(f).Items.Cast<ListViewItem>().Single(i => (string)i.Tag == id);

    [Fact]
    public void The_list_shows_each_app_with_its_versions_status_and_sizes_and_the_chips_count_them()
    {
        using var form = OpenWindow();

        // The window opens on the Updates filter with its chip lit, each chip counting what it holds.
        Assert.Equal(Theme.Accent.ToArgb(), Chip(form, "FilterUpdates").BackColor.ToArgb());
        Assert.Equal(Localization.T("FilterAll") + " (3)", Chip(form, "FilterAll").Text);
        Assert.Equal(Localization.T("FilterUpdates") + " (1)", Chip(form, "FilterUpdates").Text);
        Assert.Equal(Localization.T("FilterNotInstalled") + " (1)", Chip(form, "FilterNotInstalled").Text);
        Assert.Equal(Localization.T("FilterProblems") + " (0)", Chip(form, "FilterProblems").Text);
        Assert.Equal(_upd, (string)Assert.Single(List(form).Items.Cast<ListViewItem>()).Tag);

        Click(Chip(form, "FilterAll"));
        Assert.Equal([_upd, "1.0.0", "1.1.0", Localization.T("StatusUpdateAvailable"), "1 KB", "1 KB", "●"], Row(Item(form, _upd)));
        Assert.Equal([_same, "2.0.0", "2.0.0", Localization.T("StatusUpToDate"), "1 KB", "1 KB", "●"], Row(Item(form, _same)));
        Assert.Equal([_absent, "-", "3.0.0", Localization.T("StatusNotFound"), "-", "1 KB", "●"], Row(Item(form, _absent)));

        Click(Chip(form, "FilterNotInstalled"));
        Assert.Equal(_absent, (string)Assert.Single(List(form).Items.Cast<ListViewItem>()).Tag);
    }

    [Fact]
    public void The_search_box_narrows_the_filtered_list_by_name()
    {
        using var form = OpenWindow();
        Click(Chip(form, "FilterAll"));
        var search = All(form).OfType<TextBox>().Single();

        search.Text = "SAME";
        Assert.Equal(_same, (string)Assert.Single(List(form).Items.Cast<ListViewItem>()).Tag);
        search.Text = "no such app";
        Assert.Empty(List(form).Items);
        search.Text = "";
        Assert.Equal(3, List(form).Items.Count);
    }

    [Fact]
    public void A_ticked_update_counts_on_Update_selected_until_its_version_is_skipped()
    {
        using var form = OpenWindow();
        Click(ButtonStarting(form, Localization.T("SelectAllUpdates")));
        Assert.True(Item(form, _upd).Checked);
        Assert.Equal(string.Format(Localization.T("UpdateSelectedCount"), 1), ButtonStarting(form, Localization.T("UpdateSelected")).Text);

        // Skip this version on the selected app: it leaves the updates and the tick no longer counts.
        Click(Chip(form, "FilterAll"));
        Item(form, _upd).Selected = true;
        Click(ButtonStarting(form, Localization.T("SkipThisVersion")));
        Assert.Equal(Localization.T("UpdateSelected"), ButtonStarting(form, Localization.T("UpdateSelected")).Text);
        Assert.Equal(string.Format(Localization.T("SkippedVersion"), "1.1.0"), Row(Item(form, _upd))[3]);
        Assert.Equal(Localization.T("FilterUpdates") + " (0)", Chip(form, "FilterUpdates").Text);
        Assert.Equal("1.1.0", SkippedVersionsService.Load()[_upd]);

        // Stop skipping brings it back, ticked as before.
        Click(ButtonStarting(form, Localization.T("StopSkipping")));
        Assert.Equal(string.Format(Localization.T("UpdateSelectedCount"), 1), ButtonStarting(form, Localization.T("UpdateSelected")).Text);
        Assert.False(SkippedVersionsService.Load().ContainsKey(_upd));
    }

    [Fact]
    public void Install_of_the_selected_app_updates_it_to_the_picked_version_and_refreshes_the_list()
    {
        using var form = OpenWindow();
        Click(Chip(form, "FilterAll"));     // up to date after the install, the app leaves the Updates filter
        Item(form, _upd).Selected = true;
        var install = ButtonStarting(form, string.Format(Localization.T("UpdateTo"), "1.1.0"));

        form.InstallSelectedCore().GetAwaiter().GetResult();

        string live = Path.Combine(_installs, _upd, "App.exe");
        Assert.Equal("1.1.0", ManifestService.ReadInstalledVersion(live));
        // The installed copy starts, as the release file does.
        using (var run = Process.Start(new ProcessStartInfo(live) { UseShellExecute = false, RedirectStandardOutput = true })!)
            Assert.Equal($"payload {_upd} 1.1.0", run.StandardOutput.ReadToEnd().Trim());
        Assert.Equal([_upd, "1.1.0", "1.1.0", Localization.T("StatusUpToDate")], Row(Item(form, _upd)).Take(4).ToArray());
        Assert.Equal(string.Format(Localization.T("Reinstall"), "1.1.0"), install.Text);
    }
}
