/*
 * Drives UpdateService through install, update, rollback, full reinstall and delete, and
 * DuplicateFinder, against a feed and an install folder built under one temp folder per test.
 * Publish writes a version's exe and VERSION.txt under feed\tool\<version> and returns a
 * ReleaseEntry carrying both files' SHA-256 values. Status points an AppStatus at that feed and,
 * through LocalOverridePath, at installs\<folder>\<exe>. Each test publishes, builds a status,
 * calls the service, then checks the files and backups left behind. MainForm.ReleasesRootOverride
 * is set in the constructor and cleared in Dispose; because this is shared static state, the class
 * sits in the UpdateService collection.
 */
using System.Security.Cryptography;
using System.Text;

namespace AppUpdater.Tests;

/// <summary>Installs, updates, reinstalls, deletes and duplicate scans on folders the test makes:
/// a feed (root\tool\&lt;version&gt;\Tool.exe + VERSION.txt, hashes recorded) and an install folder.</summary>
[Collection("UpdateService")]
public sealed class UpdateTests : IDisposable
{
    readonly string _tmp = Path.Combine(Path.GetTempPath(), "hd-upd-" + Guid.NewGuid().ToString("N"));
    readonly string _feed, _installs, _exe;

    public UpdateTests()
    {
        _feed = Path.Combine(_tmp, "feed");
        _installs = Path.Combine(_tmp, "installs");
        // A name no real program has, so scans of the usual install places find only the test's copies.
        _exe = "T" + Guid.NewGuid().ToString("N")[..10] + ".exe";
        Directory.CreateDirectory(_feed);
        // The feed gets a manifest whose apps array is empty.
        File.WriteAllText(Path.Combine(_feed, "manifest.json"), "{\"apps\":[]}");
        // Sandbox: install records and shortcuts stay in the sandbox's own state.
        MainForm.ReleasesRootOverride = _feed;
    }

    public void Dispose()
    {
        MainForm.ReleasesRootOverride = null;
        // Only IOException is swallowed; any other failure to delete still fails the test.
        try { Directory.Delete(_tmp, true); } catch (IOException) { }
    }

    static string Sha(string path) => VerificationService.ComputeSha256(path);

    /// <summary>Publishes a version: the payload and VERSION.txt, with their hashes.</summary>
    ReleaseEntry Publish(string version, string payload, string? sha = null)
    {
        string dir = Path.Combine(_feed, "tool", version);
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, _exe), payload);
        File.WriteAllText(Path.Combine(dir, "VERSION.txt"), version + "\n");
        // File is relative to the tool folder. A supplied sha replaces the payload's real hash so
        // a test can publish a mismatch; VERSION.txt's hash is always the real one.
        return new ReleaseEntry
        {
            Version = version,
            File = version + "/" + _exe,
            Date = "2026-01-01",
            Sha256 = sha ?? Sha(Path.Combine(dir, _exe)),
            Files = [new ReleaseFileHash { Name = "VERSION.txt", Sha256 = Sha(Path.Combine(dir, "VERSION.txt")) }],
        };
    }

    /// <summary>
    /// Resolved against the feed folder, LiveExePath reaches the same file as LocalOverridePath.
    /// ReleasesRootDir is the folder the release files are read from.
    /// </summary>
    AppStatus Status(string id, string folder, params ReleaseEntry[] releases) => new()
    {
        Entry = new AppEntry { Id = id, Name = "Test " + id, LiveExePath = "../installs/" + folder + "/" + _exe, ReleasesDir = "tool" },
        ReleasesRootDir = Path.Combine(_feed, "tool"),
        Releases = releases.ToList(),
        LocalOverridePath = Path.Combine(_installs, folder, _exe),
    };

    [Fact]
    public void Install_then_update_keeps_a_backup_and_reads_back_the_version()
    {
        var v1 = Publish("1.0.0", "one");
        var v2 = Publish("1.1.0", "two");
        var s = Status("tool", "Tool", v1, v2);
        string live = Path.Combine(_installs, "Tool", _exe);
        var seen = new List<int>();

        // Null means no warning note. SyncProgress records each value on this thread, so the last
        // one, 100, can be checked right away.
        Assert.Null(UpdateService.InstallVersion(_feed, s, v1, new SyncProgress(seen.Add)));
        Assert.Equal("one", File.ReadAllText(live));
        Assert.Equal("1.0.0", ManifestService.ReadInstalledVersion(live));
        Assert.Equal(100, seen.Last());

        // A file the release does not ship; the update must leave it in place.
        File.WriteAllText(Path.Combine(_installs, "Tool", "settings.ini"), "mine");
        Assert.Null(UpdateService.InstallVersion(_feed, s, v2));
        Assert.Equal("two", File.ReadAllText(live));
        Assert.Equal("1.1.0", ManifestService.ReadInstalledVersion(live));
        Assert.Equal("1.1.0", s.InstalledVersion);
        // An update moves the version's files aside, not the app's own settings.
        Assert.Equal("mine", File.ReadAllText(Path.Combine(_installs, "Tool", "settings.ini")));
        // Exactly one backup exists, named from the replaced version, and it holds both the old
        // exe and its VERSION.txt.
        string backup = Assert.Single(UpdateService.LocalBackups(Path.Combine(_installs, "Tool"), "tool"));
        Assert.StartsWith("1.0.0_", Path.GetFileName(backup));
        Assert.Equal("one", File.ReadAllText(Path.Combine(backup, _exe)));
        Assert.Equal("1.0.0\n", File.ReadAllText(Path.Combine(backup, "VERSION.txt")));
    }

    [Fact]
    public void A_file_that_does_not_match_its_hash_is_refused_and_nothing_moves()
    {
        var v1 = Publish("1.0.0", "one");
        var s = Status("tool", "Tool", v1);
        UpdateService.InstallVersion(_feed, s, v1);

        // The published hash is replaced, so the payload check throws with a message naming
        // SHA-256.
        var bad = Publish("1.2.0", "tampered", sha: new string('0', 64));
        var ex = Assert.Throws<InvalidOperationException>(() => UpdateService.InstallVersion(_feed, s, bad));
        Assert.Contains("SHA-256", ex.Message);
        var swapped = Publish("1.3.0", "three");
        // Here the exe matches its hash but VERSION.txt no longer matches its recorded hash, so
        // this install is refused as well.
        File.WriteAllText(Path.Combine(_feed, "tool", "1.3.0", "VERSION.txt"), "9.9.9\n");
        Assert.Throws<InvalidOperationException>(() => UpdateService.InstallVersion(_feed, s, swapped));

        // After both refusals, the 1.0.0 install is unchanged and no backup was made.
        Assert.Equal("one", File.ReadAllText(Path.Combine(_installs, "Tool", _exe)));
        Assert.Equal("1.0.0", ManifestService.ReadInstalledVersion(Path.Combine(_installs, "Tool", _exe)));
        Assert.Empty(UpdateService.LocalBackups(Path.Combine(_installs, "Tool"), "tool"));
    }

    [Fact]
    public void A_release_without_a_hash_installs_with_a_warning()
    {
        var v1 = Publish("1.0.0", "one");
        // With no published hash the install still goes ahead, and the returned note says so.
        v1.Sha256 = null;
        string? note = UpdateService.InstallVersion(_feed, Status("tool", "Tool", v1), v1);
        Assert.Contains("no published SHA-256", note);
    }

    [Fact]
    public void Full_reinstall_moves_everything_aside_then_installs_fresh()
    {
        var v1 = Publish("1.0.0", "one");
        var s = Status("tool", "Tool", v1);
        UpdateService.InstallVersion(_feed, s, v1);
        string dir = Path.Combine(_installs, "Tool");
        File.WriteAllText(Path.Combine(dir, "cache.db"), "stale");
        Directory.CreateDirectory(Path.Combine(dir, "data"));

        // Unlike an update, everything in the folder goes to a single backup, including files the
        // release never shipped.
        UpdateService.FullReinstall(_feed, s, v1, [s], null, false);

        Assert.Equal("one", File.ReadAllText(Path.Combine(dir, _exe)));
        Assert.False(File.Exists(Path.Combine(dir, "cache.db")));
        Assert.False(Directory.Exists(Path.Combine(dir, "data")));
        string backup = Assert.Single(UpdateService.LocalBackups(dir, "tool"));
        Assert.True(File.Exists(Path.Combine(backup, "cache.db")));
        Assert.True(Directory.Exists(Path.Combine(backup, "data")));
    }

    [Fact]
    public void Rolling_back_installs_the_older_version()
    {
        var v1 = Publish("1.0.0", "one");
        var v2 = Publish("1.1.0", "two");
        var s = Status("tool", "Tool", v1, v2);
        UpdateService.InstallVersion(_feed, s, v2);

        // Installing 1.0.0 over 1.1.0 works like any install: the 1.1.0 files become the backup.
        UpdateService.InstallVersion(_feed, s, v1);

        string live = Path.Combine(_installs, "Tool", _exe);
        Assert.Equal("one", File.ReadAllText(live));
        Assert.Equal("1.0.0", ManifestService.ReadInstalledVersion(live));
        Assert.StartsWith("1.1.0_", Path.GetFileName(Assert.Single(UpdateService.LocalBackups(Path.GetDirectoryName(live)!, "tool"))));
    }

    [Fact]
    public void Delete_recycles_the_app_folder_and_leaves_other_copies_and_settings()
    {
        var v1 = Publish("1.0.0", "one");
        var s = Status("tool", "Tool", v1);
        UpdateService.InstallVersion(_feed, s, v1);
        // A second copy in a sibling folder, which the plan lists under OtherCopies.
        string other = Path.Combine(_installs, "Tool old", _exe);
        Directory.CreateDirectory(Path.GetDirectoryName(other)!);
        File.WriteAllText(other, "old copy");

        // The app is alone in its folder, so the whole folder is planned and no exe-only reason is
        // given.
        var plan = UpdateService.PlanDelete(_feed, s, [s]);
        Assert.True(plan.WholeFolder);
        Assert.Null(plan.ExeOnlyReason);
        Assert.Equal([Path.GetFullPath(other)], plan.OtherCopies);

        // With both flags false, the returned list is empty, the app folder goes and the other
        // copy stays.
        Assert.Empty(UpdateService.DeleteApp(plan, alsoOthers: false, alsoSettings: false));
        Assert.False(Directory.Exists(Path.Combine(_installs, "Tool")));
        Assert.True(File.Exists(other));
    }

    [Fact]
    public void Delete_with_other_copies_and_settings_removes_them_too()
    {
        var v1 = Publish("1.0.0", "one");
        // Names no real program uses, so only the test's own settings folder matches.
        var s = Status("hd" + Guid.NewGuid().ToString("N")[..8], "Tool", v1);
        s.Entry.Name = "HdSettings" + Guid.NewGuid().ToString("N")[..8];
        UpdateService.InstallVersion(_feed, s, v1);
        string other = Path.Combine(_installs, "Elsewhere", _exe);
        Directory.CreateDirectory(Path.GetDirectoryName(other)!);
        File.WriteAllText(other, "old copy");
        // The settings folder is named after Entry.Name under the roaming ApplicationData folder,
        // and the plan is expected to list exactly this one.
        string settings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), s.Entry.Name);
        Directory.CreateDirectory(settings);
        try
        {
            var plan = UpdateService.PlanDelete(_feed, s, [s]);
            Assert.Equal([Path.GetFullPath(settings)], plan.SettingsFolders.Select(Path.GetFullPath));

            // With both flags set, the other copy and the settings folder are removed as well.
            Assert.Empty(UpdateService.DeleteApp(plan, alsoOthers: true, alsoSettings: true));
            Assert.False(File.Exists(Path.Combine(_installs, "Tool", _exe)));
            Assert.False(File.Exists(other));
            Assert.False(Directory.Exists(settings));
        }
        finally { if (Directory.Exists(settings)) Directory.Delete(settings, true); }
    }

    [Fact]
    public void A_folder_another_app_lives_in_loses_only_the_exe()
    {
        var v1 = Publish("1.0.0", "one");
        var s = Status("tool", "Shared", v1);
        UpdateService.InstallVersion(_feed, s, v1);
        string neighbour = Path.Combine(_installs, "Shared", "Other.exe");
        File.WriteAllText(neighbour, "other app");
        // Another app's exe in the same folder makes the plan remove only this exe, with the
        // reason "shared".
        var otherApp = new AppStatus { Entry = new AppEntry { Id = "other", Name = "Other" }, LocalOverridePath = neighbour };

        var plan = UpdateService.PlanDelete(_feed, s, [s, otherApp]);
        Assert.False(plan.WholeFolder);
        Assert.Equal("shared", plan.ExeOnlyReason);

        UpdateService.DeleteApp(plan, false, false);
        Assert.False(File.Exists(Path.Combine(_installs, "Shared", _exe)));
        Assert.True(File.Exists(neighbour));
    }

    [Fact]
    public void Duplicates_are_every_copy_outside_the_feed_and_backups_with_the_live_one_kept()
    {
        var v1 = Publish("1.0.0", "one");
        var v2 = Publish("1.1.0", "two");
        var s = Status("tool", "Tool", v1, v2);
        UpdateService.InstallVersion(_feed, s, v1);
        UpdateService.InstallVersion(_feed, s, v2);   // leaves a backup copy of the exe
        string copy = Path.Combine(_installs, "Tool (2)", "bin", _exe);
        Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
        File.WriteAllText(copy, "stray");

        // The feed's copies and the backup copy are not counted. The live copy and the stray one
        // are, with the live one marked as the one to keep.
        var found = DuplicateFinder.FindDuplicates(_feed, [s]);

        Assert.Equal(2, found.Count);
        Assert.Equal(Path.GetFullPath(Path.Combine(_installs, "Tool", _exe)), Assert.Single(found, e => e.IsRecommendedKeep).Path);
        Assert.Equal(Path.GetFullPath(copy), Assert.Single(found, e => !e.IsRecommendedKeep).Path);
        Assert.All(found, e => Assert.Equal(s.Entry.DisplayName, e.AppName));
    }

    /// <summary>Reports on the calling thread, so the test sees every value before it asserts.</summary>
    sealed class SyncProgress(Action<int> report) : IProgress<int>
    {
        /// <summary>
        /// Calls the callback directly instead of posting it elsewhere, as Progress&lt;T&gt; can,
        /// so values arrive before InstallVersion returns.
        /// </summary>
        public void Report(int value) => report(value);
    }
}
