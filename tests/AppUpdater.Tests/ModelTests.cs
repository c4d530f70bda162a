/*
 * Tests how AppStatus picks a release. Status builds a status whose releases each point at
 * version/Tool.exe; the test then changes PinnedVersion and checks LatestRelease, UpdateAvailable
 * and NewestRelease.
 */
namespace AppUpdater.Tests;

public class ModelTests
{
    static AppStatus Status(string? installed, string? pin, params string[] versions) => new()
    {
        Entry = new AppEntry { Id = "tool", Name = "Tool" },
        InstalledVersion = installed,
        PinnedVersion = pin,
        Releases = versions.Select(v => new ReleaseEntry { Version = v, File = v + "/Tool.exe" }).ToList(),
    };

    [Fact]
    public void Pins_drive_the_wanted_release_and_never_fall_back()
    {
        var s = Status("1.5.0", null, "1.4.0", "1.5.0");
        Assert.Equal("1.5.0", s.LatestRelease!.Version);
        Assert.False(s.UpdateAvailable);

        // A two-part pin, "1.4", selects the 1.4.0 release.
        s.PinnedVersion = "1.4";
        Assert.Equal("1.4.0", s.LatestRelease!.Version);
        Assert.True(s.UpdateAvailable);          // a pin makes a downgrade an update

        // A pin that no release matches leaves nothing to install instead of falling back, while
        // NewestRelease still gives the highest version.
        s.PinnedVersion = "9.9.9";
        Assert.Null(s.LatestRelease);
        Assert.False(s.UpdateAvailable);
        Assert.Equal("1.5.0", s.NewestRelease!.Version);
    }
}
