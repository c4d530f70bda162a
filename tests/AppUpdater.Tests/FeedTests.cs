/*
 * Tests the release feed. ManifestService reads manifest.json and each app's releases.json into
 * AppStatus values, and VersionPinService and SkippedVersionsService change what counts as the
 * update. RemoteReleasesService publishes a local feed to a NAS folder or merges a NAS feed back
 * in. The tests redirect process-wide state through test hooks (the state folder, the health file,
 * the signature keys) and through the NAS environment variable, so the collection runs with
 * parallelization off and Dispose restores every hook. Feeds are written as small JSON strings by
 * Releases and App, and installs by Install, so each test builds exactly the layout it checks.
 */
using System.Text;
using System.Text.Json;
using HashAlgorithmName = System.Security.Cryptography.HashAlgorithmName;

namespace AppUpdater.Tests;

/// <summary>These tests swap process-wide seams (state folder, health file, settings), so they run alone.</summary>
[CollectionDefinition("FeedTests", DisableParallelization = true)]
public sealed class FeedTestsCollection { }

/// <summary>The release feed read into statuses, its signature report, and publishing it to a local NAS folder.</summary>
[Collection("FeedTests")]
public sealed class FeedTests : IDisposable
{
    /// <summary>
    /// A GUID-named temp root, deleted in Dispose.
    /// </summary>
    readonly string _dir = Path.Combine(Path.GetTempPath(), "feedtests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The NAS setting as the process had it, put back in Dispose because the sync tests overwrite
    /// it.
    /// </summary>
    readonly string? _nasSetting = Environment.GetEnvironmentVariable("APPUPDATER_NAS_RELEASES_ROOT");

    public FeedTests()
    {
        Directory.CreateDirectory(_dir);
        // Points the state folder hook into the temp root and creates it before any service writes
        // there.
        HiddenAppsService.DirForTest = Path.Combine(_dir, "state");
        Directory.CreateDirectory(HiddenAppsService.DirForTest);
        ServiceHealth.PathForTest = Path.Combine(_dir, "health.json");
        // Resets the signature checker for this test; Dispose resets it again after clearing the
        // test keys.
        ReleaseSignature.ResetForTest();
    }

    public void Dispose()
    {
        HiddenAppsService.DirForTest = null;
        ServiceHealth.PathForTest = null;
        ReleaseSignature.KeysForTest = null;
        ReleaseSignature.ResetForTest();
        Environment.SetEnvironmentVariable("APPUPDATER_NAS_RELEASES_ROOT", _nasSetting);
        try { Directory.Delete(_dir, true); } catch { }
        // The pin reads keep a copy of each pin in the data folder's config cache.
        string cache = Path.Combine(DataDir.Root is { } root ? AppProfile.StateDir(root) : _dir, "config-cache");
        if (Directory.Exists(cache))
            foreach (string f in Directory.GetFiles(cache, "TESTPC.*-pin.txt")) File.Delete(f);
    }

    static void Write(string path, string text)
    {
        // Creates the parent folders so a deep path can be written in one call.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    /// <summary>An installed exe with the VERSION.txt the release pipeline puts beside it.</summary>
    static string Install(string dir, string exe, string version)
    {
        // The exe's content is its name and version, so each version's file differs.
        Write(Path.Combine(dir, exe), exe + " " + version + "\n");
        Write(Path.Combine(dir, "VERSION.txt"), version + "\n");
        return Path.Combine(dir, exe);
    }

    /// <summary>
    /// A releases.json with one entry per version, each file at &lt;version&gt;/App.exe and all
    /// with the same date.
    /// </summary>
    static string Releases(params string[] versions) =>
        "{\"releases\":[" + string.Join(",", versions.Select(v =>
            $"{{\"version\":\"{v}\",\"file\":\"{v}/App.exe\",\"date\":\"2026-05-01\"}}")) + "]}";

    /// <summary>
    /// An app entry whose releases folder is its id and whose live exe path is relative to the feed
    /// root.
    /// </summary>
    static string App(string id, string liveExe) =>
        $"{{\"id\":\"{id}\",\"name\":\"{id}\",\"releasesDir\":\"{id}\",\"liveExePath\":\"{liveExe}\",\"projectDir\":\"\"}}";

    [Fact]
    public void A_feed_loads_into_statuses_with_pins_skips_and_overrides()
    {
        string root = Path.Combine(_dir, "feed");
        string installs = Path.Combine(_dir, "installs");
        // Mixed-case names: feeds are read ignoring case.
        Write(Path.Combine(root, "manifest.json"), "{\"Apps\":[" + string.Join(",",
            App("upd", "../installs/upd/App.exe"), App("same", "../installs/same/App.exe"),
            App("absent", "../installs/absent/App.exe"), App("moved", "../installs/moved/App.exe"),
            App("pinned", "../installs/pinned/App.exe"), App("pinmiss", "../installs/pinmiss/App.exe")) + "]}");
        Write(Path.Combine(root, "upd", "releases.json"), Releases("1.0.0", "1.1.0"));
        Write(Path.Combine(root, "same", "releases.json"), Releases("1.0.0", "2.0.0"));
        Write(Path.Combine(root, "absent", "releases.json"), Releases("1.0.0"));
        Write(Path.Combine(root, "moved", "releases.json"), Releases("1.0.0"));
        Write(Path.Combine(root, "pinned", "releases.json"), Releases("1.0.0", "1.1.0"));
        Write(Path.Combine(root, "pinmiss", "releases.json"), Releases("1.0.0", "1.1.0"));
        Install(Path.Combine(installs, "upd"), "App.exe", "1.0.0");
        Install(Path.Combine(installs, "same"), "App.exe", "2.0.0");
        Install(Path.Combine(installs, "pinned"), "App.exe", "1.1.0");
        Install(Path.Combine(installs, "pinmiss"), "App.exe", "1.0.0");
        // "moved" lives where this PC recorded it, not where the manifest says.
        string movedExe = Install(Path.Combine(_dir, "elsewhere"), "App.exe", "1.0.0");
        // Records a local path for moved that takes precedence over the manifest's path.
        LocalInstallService.SaveOverride("moved", movedExe);
        // Pins are this machine's config files in the feed's _machines folder.
        Write(Path.Combine(root, "_machines", "TESTPC", "pinned-pin.txt"), "1.0.0\n");
        Write(Path.Combine(root, "_machines", "TESTPC", "pinmiss-pin.txt"), "3.0\n");
        // A pin file holding only whitespace.
        Write(Path.Combine(root, "_machines", "TESTPC", "upd-pin.txt"), "   \n");

        // With force: true the manifest's exe paths are used on this PC; the load with false
        // further down relies on local records only.
        List<AppStatus> statuses = ManifestService.LoadAppStatuses(root, force: true);
        NasConfig.ResetDownMemory();
        // Reads TESTPC's pins from the feed's _machines folder and applies them to the statuses in
        // place.
        VersionPinService.Apply(root, "TESTPC", statuses);
        AppStatus S(string id) => statuses.Single(s => s.Entry.Id == id);

        Assert.Equal(6, statuses.Count);
        Assert.Equal(Path.Combine(root, "upd"), S("upd").ReleasesRootDir);
        Assert.Equal("1.0.0", S("upd").InstalledVersion);
        Assert.Null(S("upd").PinnedVersion);                            // a blank pin file is no pin
        // Installed 1.0.0 against a newest release of 1.1.0 with no pin: an update is offered.
        Assert.True(S("upd").UpdateAvailable);
        Assert.Equal("1.1.0", S("upd").LatestRelease!.Version);

        Assert.Equal("2.0.0", S("same").InstalledVersion);
        // The installed 2.0.0 is the newest listed release, so no update is offered.
        Assert.False(S("same").UpdateAvailable);

        // No exe at the manifest path: the app is missing, with no version and no update.
        Assert.True(S("absent").LiveExeMissing);
        Assert.Null(S("absent").InstalledVersion);
        Assert.False(S("absent").UpdateAvailable);

        Assert.Equal(movedExe, S("moved").LocalOverridePath);
        // ResolveLiveExePath returns the override rather than the manifest path.
        Assert.Equal(movedExe, ManifestService.ResolveLiveExePath(root, S("moved")));
        Assert.False(S("moved").LiveExeMissing);
        Assert.Equal("1.0.0", S("moved").InstalledVersion);

        // A pin to an older release makes the downgrade the update.
        Assert.Equal("1.0.0", S("pinned").PinnedVersion);
        Assert.Equal("1.0.0", S("pinned").LatestRelease!.Version);
        // Installed 1.1.0 with a pin of 1.0.0: LatestRelease becomes 1.0.0, which differs from the
        // install, so the downgrade is offered.
        Assert.True(S("pinned").UpdateAvailable);

        // A pin to a version the feed lacks never falls back to the newest.
        Assert.Null(S("pinmiss").LatestRelease);
        // NewestRelease still reports the top of the feed, 1.1.0.
        Assert.Equal("1.1.0", S("pinmiss").NewestRelease!.Version);
        Assert.False(S("pinmiss").UpdateAvailable);

        // "Skip this version": the same release written another way is still skipped.
        SkippedVersionsService.Save(new Dictionary<string, string> { ["UPD"] = "1.1" });
        Dictionary<string, string> skipped = SkippedVersionsService.Load();
        // The skip for UPD at 1.1 matches upd's 1.1.0, so ids compare without case and versions by
        // value.
        Assert.True(SkippedVersionsService.IsSkipped(skipped, "upd", S("upd").LatestRelease!.Version));
        // pinned has no skip entry.
        Assert.False(SkippedVersionsService.IsSkipped(skipped, "pinned", S("pinned").LatestRelease!.Version));
        // A null version is not skipped.
        Assert.False(SkippedVersionsService.IsSkipped(skipped, "upd", null));

        // A feed from elsewhere: the publisher's paths say nothing about this PC, the record does.
        List<AppStatus> untrusted = ManifestService.LoadAppStatuses(root, force: false);
        // Untrusted load: same has an exe at the manifest path yet counts as missing, while moved
        // is still found through its override.
        Assert.True(untrusted.Single(s => s.Entry.Id == "same").LiveExeMissing);
        Assert.False(untrusted.Single(s => s.Entry.Id == "moved").LiveExeMissing);

        // Forgetting the record leaves the manifest's (missing) path.
        LocalInstallService.RemoveOverride("moved");
        // Once the override is removed, moved falls back to the manifest path, where nothing is
        // installed.
        Assert.True(ManifestService.LoadAppStatuses(root, force: true).Single(s => s.Entry.Id == "moved").LiveExeMissing);
    }

    [Fact]
    public void A_missing_or_broken_manifest_fails_the_load_and_counts_no_apps()
    {
        string root = Path.Combine(_dir, "broken");
        Directory.CreateDirectory(root);
        // No manifest: the load throws an IOException or a subclass, and CountApps returns 0
        // without throwing.
        Assert.ThrowsAny<IOException>(() => ManifestService.LoadAppStatuses(root, force: true));
        Assert.Equal(0, ManifestService.CountApps(root));
        // Truncated JSON: the load throws a JsonException, and the count is 0 again.
        Write(Path.Combine(root, "manifest.json"), "{\"apps\":[");
        Assert.ThrowsAny<JsonException>(() => ManifestService.LoadAppStatuses(root, force: true));
        Assert.Equal(0, ManifestService.CountApps(root));
    }

    [Fact]
    public void Loading_a_feed_reports_its_signatures_in_health()
    {
        string root = Path.Combine(_dir, "signed-feed");
        Write(Path.Combine(root, "manifest.json"), "{\"apps\":[" + App("signed", "../x/App.exe") + "]}");
        Write(Path.Combine(root, "signed", "releases.json"), Releases("1.0.0"));

        // No key built in: nothing is checked, and health says so.
        ManifestService.LoadAppStatuses(root, force: true);
        // Each load writes one health entry under the key feed.signature.
        HealthEntry none = ServiceHealth.Snapshot().Single(e => e.Key == "feed.signature");
        Assert.Equal(HealthState.Ok, none.State);
        Assert.Contains("no signing key is embedded", none.Detail);

        // A P-256 key pair; its public key, exported as SubjectPublicKeyInfo and base64-encoded,
        // is installed as key k1.
        using var key = AppUpdater.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256);
        ReleaseSignature.KeysForTest = [("k1", Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()))];
        // Builds an entry and signs CanonicalBytes for app id signed and that entry with SHA-256,
        // storing the DER signature in base64.
        ReleaseEntry Signed(string version, string keyId)
        {
            // Sha256 is 64 a characters, the length of a hex SHA-256.
            var e = new ReleaseEntry { Version = version, File = version + "/App.exe", Date = "2026-12-05", Sha256 = new string('a', 64), KeyId = keyId };
            e.Signature = Convert.ToBase64String(key.SignData(ReleaseSignature.CanonicalBytes("signed", e),
                HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
            return e;
        }
        ReleaseEntry tampered = Signed("1.3.0", "k1");
        tampered.Sha256 = new string('b', 64);                           // changed after signing
        // Five entries, one for each count the health detail reports.
        ManifestService.SaveReleases(Path.Combine(root, "signed"), new ReleasesFile
        {
            Releases =
            [
                Signed("1.2.0", "k1"),
                new ReleaseEntry { Version = "1.0.0", File = "1.0.0/App.exe", Date = "2026-05-01" },
                new ReleaseEntry { Version = "1.1.0", File = "1.1.0/App.exe", Date = "2026-12-01" },
                tampered,
                Signed("1.4.0", "k9"),
            ],
        });

        ManifestService.LoadAppStatuses(root, force: true);
        HealthEntry report = ServiceHealth.Snapshot().Single(e => e.Key == "feed.signature");
        Assert.Equal(HealthState.Issue, report.State);
        // 1.2.0 is valid. 1.0.0 counts as older unsigned, and 1.1.0 as unsigned since its own
        // date. 1.3.0 is invalid, and 1.4.0 names k9, which is not installed, so any issue marks
        // the entry.
        Assert.StartsWith("1 valid, 1 older unsigned, 1 unsigned since 2026-12-01, 1 invalid, 1 unknown key", report.Detail);
    }

    /// <summary>A publisher's local feed: one app with a release and a companion, one with nothing published.</summary>
    string LocalFeed()
    {
        // The feed lives in a _releases folder. tool has release 1.0.0 with its exe and
        // VERSION.txt, and fresh has no releases.json.
        string local = Path.Combine(_dir, "local", "_releases");
        Write(Path.Combine(local, "manifest.json"), "{\"apps\":[" + App("tool", "../Tool/App.exe") + "," + App("fresh", "../Fresh/App.exe") + "]}");
        Write(Path.Combine(local, "tool", "releases.json"), Releases("1.0.0"));
        Install(Path.Combine(local, "tool", "1.0.0"), "App.exe", "1.0.0");
        return local;
    }

    [Fact]
    public async Task Sync_publishes_the_local_feed_to_the_NAS_folder_and_says_how_it_went()
    {
        string local = LocalFeed();
        string nas = Path.Combine(_dir, "nas", "AppUpdaterReleases");
        Directory.CreateDirectory(nas);
        // NasReleasesRoot is read from this variable, as the next assert shows.
        Environment.SetEnvironmentVariable("APPUPDATER_NAS_RELEASES_ROOT", nas);
        Assert.Equal(nas, RemoteReleasesService.NasReleasesRoot);
        Assert.False(RemoteReleasesService.IsHostReachableSync("127.0.0.1"));   // a local NAS folder: no host is probed

        // Sync returns English status text, and MainForm.SyncOutcomeText maps it to a localized
        // message.
        string result = await RemoteReleasesService.SyncReleasesToNasAsync(local, RemoteReleasesService.NasReleasesRoot);
        Assert.Equal("Synced to NAS.", result);
        Assert.Equal(Localization.T("SyncOk"), MainForm.SyncOutcomeText(result));
        Assert.True(File.Exists(Path.Combine(nas, "tool", "1.0.0", "App.exe")));
        Assert.True(File.Exists(Path.Combine(nas, "tool", "1.0.0", "VERSION.txt")));
        Assert.False(Directory.Exists(Path.Combine(nas, "fresh")));      // nothing published yet
        // The published feed loads from the NAS with tool's single release.
        AppStatus onNas = ManifestService.LoadAppStatuses(nas, force: false).Single(s => s.Entry.Id == "tool");
        Assert.Equal("1.0.0", onNas.Releases.Single().Version);

        // Unchanged files are not sent again; the result is the same.
        Assert.Equal("Synced to NAS.", await RemoteReleasesService.SyncReleasesToNasAsync(local, nas));

        // A file another program holds open is left for the next sync, and the outcome counts it.
        Write(Path.Combine(local, "tool", "releases.json"), Releases("1.0.0", "1.1.0"));
        Install(Path.Combine(local, "tool", "1.1.0"), "App.exe", "1.1.0");
        // FileShare.None makes reading this VERSION.txt fail while the stream is open, but the exe
        // beside it is still copied.
        using (new FileStream(Path.Combine(local, "tool", "1.1.0", "VERSION.txt"), FileMode.Open, FileAccess.Read, FileShare.None))
            result = await RemoteReleasesService.SyncReleasesToNasAsync(local, nas);
        Assert.Equal("Synced to NAS (1 file(s) skipped, e.g. locked by another process).", result);
        // SyncOutcomeText takes the skipped count from the English text and puts it into the
        // localized format.
        Assert.Equal(string.Format(Localization.T("SyncOkSkipped"), "1"), MainForm.SyncOutcomeText(result));
        Assert.True(File.Exists(Path.Combine(nas, "tool", "1.1.0", "App.exe")));
        Assert.False(File.Exists(Path.Combine(nas, "tool", "1.1.0", "VERSION.txt")));

        // One app's unreadable list: the rest is published, the outcome says what is missing.
        Write(Path.Combine(local, "fresh", "releases.json"), "{\"releases\":[");
        result = await RemoteReleasesService.SyncReleasesToNasAsync(local, nas);
        Assert.StartsWith("Sync to NAS incomplete: fresh: ", result);
        // The text after the colon becomes the argument of the localized incomplete message.
        Assert.Equal(string.Format(Localization.T("SyncIncomplete"), result.Substring("Sync to NAS incomplete:".Length).Trim()),
            MainForm.SyncOutcomeText(result));
    }

    [Fact]
    public async Task Sync_refuses_an_empty_manifest_and_reports_a_NAS_that_does_not_answer()
    {
        string local = LocalFeed();
        string nas = Path.Combine(_dir, "nas");
        Directory.CreateDirectory(nas);
        // The NAS already lists tool, while the local manifest lists no apps.
        Write(Path.Combine(nas, "manifest.json"), "{\"apps\":[" + App("tool", "x") + "]}");
        Write(Path.Combine(local, "manifest.json"), "{\"apps\":[]}");

        string result = await RemoteReleasesService.SyncReleasesToNasAsync(local, nas);
        Assert.StartsWith("Not synced: ", result);
        Assert.Equal(1, ManifestService.CountApps(nas));                 // the NAS keeps its apps

        // A NAS path that does not exist is reported as unreachable.
        result = await RemoteReleasesService.SyncReleasesToNasAsync(LocalFeed(), Path.Combine(_dir, "no-nas"));
        Assert.Equal("NAS unreachable", result);
        Assert.Equal(Localization.T("SyncUnreachable"), MainForm.SyncOutcomeText(result));
    }

    [Fact]
    public async Task Merging_the_NAS_feed_adds_only_the_releases_the_local_feed_lacks()
    {
        string local = LocalFeed();
        string nas = Path.Combine(_dir, "nas");
        Write(Path.Combine(nas, "manifest.json"), "{\"apps\":[" + App("tool", "x") + "," + App("other", "y") + "]}");
        // For tool the NAS lists 1.0 and 1.1.0, and it also has an app the local feed lacks.
        Write(Path.Combine(nas, "tool", "releases.json"), Releases("1.0", "1.1.0"));
        Write(Path.Combine(nas, "other", "releases.json"), Releases("5.0.0"));
        List<AppStatus> statuses = ManifestService.LoadAppStatuses(local, force: true);

        // TryMergeAsync changes the statuses in place and returns true once the NAS feed has been
        // read.
        Assert.True(await RemoteReleasesService.TryMergeAsync(statuses, nas));
        AppStatus tool = statuses.Single(s => s.Entry.Id == "tool");
        Assert.Equal(["1.0.0", "1.1.0"], tool.Releases.Select(r => r.Version));    // "1.0" is the local 1.0.0
        // The local release keeps a null SourceRoot; the merged one points at the NAS app folder
        // it came from.
        Assert.Null(tool.Releases[0].SourceRoot);
        Assert.Equal(Path.Combine(nas, "tool"), tool.Releases[1].SourceRoot);
        Assert.Equal(2, statuses.Count);                                  // apps the local feed lacks stay out
        // A missing NAS folder gives false.
        Assert.False(await RemoteReleasesService.TryMergeAsync(statuses, Path.Combine(_dir, "no-nas")));
    }

    [Fact]
    public void Release_files_are_plain_names_inside_their_version_folder()
    {
        // A release file is a version folder plus a file name, with either kind of slash; spaces
        // in the name are allowed.
        Assert.True(VerificationService.IsSafeReleaseFile("1.2.0/Hello Tool.exe"));
        Assert.True(VerificationService.IsSafeReleaseFile(@"1.2.0\Tool.exe"));
        // Parent steps, dot segments, empty segments, drive roots and wildcard characters are all
        // rejected.
        Assert.False(VerificationService.IsSafeReleaseFile("../Tool.exe"));
        Assert.False(VerificationService.IsSafeReleaseFile(@"1.2.0\.\Tool.exe"));
        Assert.False(VerificationService.IsSafeReleaseFile("1.2.0//Tool.exe"));
        Assert.False(VerificationService.IsSafeReleaseFile("C:/Tool.exe"));
        Assert.False(VerificationService.IsSafeReleaseFile("1.2.0/Tool?.exe"));
    }
}
