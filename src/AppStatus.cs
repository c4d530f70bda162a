using System.Text.Json.Serialization;

namespace AppUpdater;

/// <summary>An app of the feed together with what this PC has of it.</summary>
public sealed class AppStatus
{
    public AppEntry Entry { get; set; } = new();
    /// <summary>The app's releases folder: the root joined with <see cref="AppEntry.ReleasesDir"/>.</summary>
    public string ReleasesRootDir { get; set; } = "";
    public List<ReleaseEntry> Releases { get; set; } = new();
    public string? InstalledVersion { get; set; }
    public bool LiveExeMissing { get; set; }
    /// <summary>This PC's recorded exe path; wins over the manifest's path.</summary>
    public string? LocalOverridePath { get; set; }
    /// <summary>The version this PC is pinned to, if any.</summary>
    public string? PinnedVersion { get; set; }

    /// <summary>The highest release whose version parses.</summary>
    [JsonIgnore]
    public ReleaseEntry? NewestRelease => Releases
        .Select(r => (r, v: VersionUtil.TryParse(r.Version)))
        .Where(x => x.v != null)
        .OrderByDescending(x => x.v)
        .Select(x => x.r)
        .FirstOrDefault();

    /// <summary>The release this PC should run: the pinned one (null when the pin names a release
    /// the feed lacks; it never falls back), else the newest.</summary>
    [JsonIgnore]
    public ReleaseEntry? LatestRelease => PinnedVersion == null
        ? NewestRelease
        : Releases.FirstOrDefault(r => string.Equals(r.Version, PinnedVersion, StringComparison.OrdinalIgnoreCase)
                                       || VersionUtil.Same(VersionUtil.TryParse(r.Version), VersionUtil.TryParse(PinnedVersion)));

    /// <summary>True when the installed app differs from the wanted release: under a pin any
    /// difference counts (downgrades too), otherwise only a newer release. An installed version
    /// that doesn't parse always counts; an app that isn't installed has nothing to update.</summary>
    [JsonIgnore]
    public bool UpdateAvailable
    {
        get
        {
            Version? wanted = VersionUtil.TryParse(LatestRelease?.Version);
            if (wanted == null || LiveExeMissing) return false;
            Version? installed = VersionUtil.TryParse(InstalledVersion);
            if (installed == null) return true;
            return PinnedVersion != null
                ? !VersionUtil.Same(wanted, installed)
                : wanted > installed && !VersionUtil.Same(wanted, installed);
        }
    }

    public override string ToString() => Entry.DisplayName;
}
