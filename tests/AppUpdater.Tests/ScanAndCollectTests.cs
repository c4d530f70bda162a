using System.Text.RegularExpressions;

namespace AppUpdater.Tests;

/// <summary>The new-app scan of project folders and the app-log collection to a local NAS folder,
/// both on folders the test makes. They swap the NAS setting and the state folder, so they run alone.</summary>
[Collection("FeedTests")]
public sealed class ScanAndCollectTests : IDisposable
{
    readonly string? _nasSetting = Environment.GetEnvironmentVariable("APPUPDATER_NAS_RELEASES_ROOT");

    public ScanAndCollectTests()
    {
        // Live-install overrides are read from here; an empty folder means none.
        HiddenAppsService.DirForTest = TestHome.NewFolder("scan-state");
    }

    public void Dispose()
    {
        HiddenAppsService.DirForTest = null;
        Environment.SetEnvironmentVariable("APPUPDATER_NAS_RELEASES_ROOT", _nasSetting);
    }

    static string Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void The_scan_offers_project_folders_with_a_program_that_the_manifest_does_not_track()
    {
        string projects = TestHome.NewFolder("projects");
        string releases = Directory.CreateDirectory(Path.Combine(projects, "_releases")).FullName;
        // Tracked by its folder only: neither its id nor its name matches the folder's name.
        ManifestService.SaveManifest(releases, new ManifestFile
        {
            Apps = { new AppEntry { Id = "tracked", Name = "Tracked", ProjectDir = Path.Combine("..", "OldSource") } },
        });
        Write(Path.Combine(projects, "OldSource", "publish", "Old.exe"), "");

        string built = Write(Path.Combine(projects, "New Tool", "src", "NewTool.exe"), "");
        File.SetLastWriteTimeUtc(built, DateTime.UtcNow.AddDays(-1));
        string published = Write(Path.Combine(projects, "New Tool", "publish", "NewTool.exe"), "");
        Write(Path.Combine(projects, "Notes", "readme.txt"), "no program here");

        // A retired name listed on the NAS, and an open and a closed scan group.
        string nas = Directory.CreateDirectory(Path.Combine(TestHome.NewFolder("scan-nas"), "AppUpdaterReleases")).FullName;
        Environment.SetEnvironmentVariable("APPUPDATER_NAS_RELEASES_ROOT", nas);
        Write(Path.Combine(nas, "_retired-apps.txt"), "# gone\n  Old Thing  \n");
        Write(Path.Combine(projects, "Old Thing", "publish", "OldThing.exe"), "");
        Write(Path.Combine(projects, "GameHub", "publish", "GameHub.exe"), "");
        Write(Path.Combine(projects, "_scan-groups.txt"), "Group\n-Archive\n");
        string inner = Write(Path.Combine(projects, "Group", "Inner", "dist", "Inner.exe"), "");
        Write(Path.Combine(projects, "Archive", "Dead", "Dead.exe"), "");

        ManifestFile manifest = ManifestService.LoadManifest(releases);
        List<NewAppCandidate> found = NewAppScanner.ScanForUntrackedApps(releases, manifest);

        Assert.Equal(new[] { "Inner", "New Tool" }, found.Select(c => c.FolderName).ToArray());
        NewAppCandidate tool = found[1];
        Assert.Equal(Path.Combine(projects, "New Tool"), tool.ProjectDir);
        Assert.Equal(published, tool.ExePath);          // the publish folder's exe, though not the only one
        Assert.Equal(inner, found[0].ExePath);
    }

    [Fact]
    public async Task Collecting_logs_sends_a_covered_app_log_masked_to_the_NAS_log_folder()
    {
        string nas = Directory.CreateDirectory(Path.Combine(TestHome.NewFolder("collect-nas"), "AppUpdaterReleases")).FullName;
        Environment.SetEnvironmentVariable("APPUPDATER_NAS_RELEASES_ROOT", nas);
        // Every folder of Obbetec\Logs in local app data is an app the collector covers.
        string appId = "scanapp" + Guid.NewGuid().ToString("N").Substring(0, 8);
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string log = Write(Path.Combine(local, "Obbetec", "Logs", appId, "run.log"),
            "started\nopened C:\\Users\\alice\\doc.txt\npassword=hunter2 from 10.1.2.3\n");

        string result = await AppLogCollector.CollectAsync();

        Assert.Matches(new Regex(@"^[1-9]\d* app log file\(s\) sent"), result);
        string host = MachineStatusService.SafeHostname(Environment.MachineName);
        string copy = Path.Combine(Path.GetDirectoryName(nas)!, "Logs", host, appId, $"{DateTime.Now:yyyy-MM-dd}_run.log");
        Assert.Equal(AppLogCollector.AppDir(nas, appId), Path.GetDirectoryName(copy));
        string sent = File.ReadAllText(copy);
        Assert.Equal("started\nopened C:\\Users\\<user>\\doc.txt\npassword=<secret> from <ip>\n", sent);
        Assert.Equal("started\nopened C:\\Users\\alice\\doc.txt\npassword=hunter2 from 10.1.2.3\n", File.ReadAllText(log)); // the local log is left as it was
    }
}
