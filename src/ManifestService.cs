using System.Text.Json;
using System.Text.Json.Serialization;

namespace AppUpdater;

/// <summary>
/// Reads and writes a release feed (manifest.json and each app's releases.json) and works out
/// what this PC has of every app in it.
/// </summary>
public static class ManifestService
{
    /// <summary>Feeds are written by hand, by the publisher and by GitHub's mirror: read names in any case.</summary>
    internal static readonly JsonSerializerOptions ReadOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Written the way GitHub's mirror spells it: lower-camel, indented, no null members.</summary>
    internal static readonly JsonSerializerOptions WriteOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Every app of the feed at <paramref name="releasesRoot"/> with its releases and this PC's
    /// install state. <paramref name="force"/> trusts the manifest's live-exe paths as this PC's
    /// installs (the publisher's own tree); otherwise only an install recorded on this PC counts.
    /// Throws when the manifest is missing or unreadable.
    /// </summary>
    public static List<AppStatus> LoadAppStatuses(string releasesRoot, bool force)
    {
        ManifestFile manifest = LoadManifest(releasesRoot);
        Dictionary<string, string> overrides = LocalInstallService.LoadOverrides();
        var statuses = new List<AppStatus>();
        foreach (AppEntry entry in manifest.Apps)
        {
            var status = new AppStatus
            {
                Entry = entry,
                ReleasesRootDir = Path.Combine(releasesRoot, entry.ReleasesDir),
                LocalOverridePath = overrides.TryGetValue(entry.Id, out var recorded) ? recorded : null,
            };
            string releasesJson = Path.Combine(status.ReleasesRootDir, "releases.json");
            // An app with nothing published yet simply has no releases.
            if (File.Exists(releasesJson))
                status.Releases = JsonSerializer.Deserialize<ReleasesFile>(File.ReadAllText(releasesJson), ReadOptions)?.Releases ?? new();
            ReleaseSignature.Observe(entry.Id, status.Releases);

            // A feed from elsewhere (the NAS, GitHub) names the publisher's paths, which say
            // nothing about this PC: there only the recorded install counts.
            if (force || status.LocalOverridePath != null)
            {
                string live = ResolveLiveExePath(releasesRoot, status);
                status.LiveExeMissing = !File.Exists(live);
                if (!status.LiveExeMissing) status.InstalledVersion = ReadInstalledVersion(live);
            }
            else
            {
                status.LiveExeMissing = true;
            }
            statuses.Add(status);
        }
        return statuses;
    }

    /// <summary>The feed's manifest.json. Throws when it is missing or unreadable.</summary>
    public static ManifestFile LoadManifest(string releasesRoot)
    {
        string path = Path.Combine(releasesRoot, "manifest.json");
        return JsonSerializer.Deserialize<ManifestFile>(File.ReadAllText(path), ReadOptions)
            ?? throw new InvalidDataException(path + " holds no manifest");
    }

    /// <summary>Writes &lt;releasesRoot&gt;/manifest.json.</summary>
    public static void SaveManifest(string releasesRoot, ManifestFile manifest) =>
        AtomicFile.WriteAllText(Path.Combine(releasesRoot, "manifest.json"), JsonSerializer.Serialize(manifest, WriteOptions));

    /// <summary>Writes &lt;appDir&gt;/releases.json.</summary>
    public static void SaveReleases(string appDir, ReleasesFile releases) =>
        AtomicFile.WriteAllText(Path.Combine(appDir, "releases.json"), JsonSerializer.Serialize(releases, WriteOptions));

    /// <summary>
    /// The app's live exe on this PC: the recorded install when there is one, else the
    /// manifest's path (absolute, or relative to the releases root). Never null.
    /// </summary>
    public static string ResolveLiveExePath(string releasesRoot, AppStatus status)
    {
        if (!string.IsNullOrWhiteSpace(status.LocalOverridePath)) return status.LocalOverridePath!;
        string path = status.Entry.LiveExePath;
        return Path.IsPathRooted(path) ? path : Path.GetFullPath(Path.Combine(releasesRoot, path));
    }

    /// <summary>
    /// The publisher's local feed: the first "_releases" folder holding a manifest.json beside
    /// this exe or in a folder above it; null when there is none.
    /// </summary>
    public static string? FindReleasesRoot()
    {
        string? dir = Path.GetDirectoryName(Environment.ProcessPath);
        for (; !string.IsNullOrEmpty(dir); dir = Path.GetDirectoryName(dir))
        {
            string candidate = Path.Combine(dir, "_releases");
            if (File.Exists(Path.Combine(candidate, "manifest.json"))) return candidate;
        }
        return null;
    }

    /// <summary>
    /// The version of the exe at <paramref name="exe"/>: its VERSION.txt when one lies beside it
    /// (what the release pipeline ships), else the file's own version; null when neither reads.
    /// </summary>
    public static string? ReadInstalledVersion(string? exe)
    {
        if (string.IsNullOrEmpty(exe) || !File.Exists(exe)) return null;
        try
        {
            string versionTxt = Path.Combine(Path.GetDirectoryName(exe) ?? "", "VERSION.txt");
            if (File.Exists(versionTxt) && File.ReadLines(versionTxt).FirstOrDefault()?.Trim() is { Length: > 0 } v) return v;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable VERSION.txt leaves the file's own version to answer.
        }
        return AppExplorerService.ReadVersion(exe) is { Length: > 0 } fileVersion ? fileVersion : null;
    }

    /// <summary>How many apps the feed lists; 0 when its manifest is missing or unreadable.</summary>
    public static int CountApps(string releasesRoot)
    {
        try { return LoadManifest(releasesRoot).Apps.Count; }
        catch { return 0; }
    }
}
