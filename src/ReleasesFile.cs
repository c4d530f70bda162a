/*
 * Root object of releases.json, holding its list of release entries.
 */
namespace AppUpdater;

/// <summary>&lt;releasesDir&gt;/releases.json: {"releases":[...]}.</summary>
public sealed class ReleasesFile
{
    public List<ReleaseEntry> Releases { get; set; } = new();
}
