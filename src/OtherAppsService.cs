namespace AppUpdater;

/// <summary>
/// Apps on the release feed that this App Updater does not already manage, so they can be
/// offered for install.
/// </summary>
public static class OtherAppsService
{
    /// <summary>
    /// Injected flat feed (a folder), for tests: <see cref="ResolveFlatFeedAsync"/>
    /// checks this first, before its own NAS reachability check.
    /// </summary>
    public static string? FlatFeedOverride { get; set; }

    /// <summary>
    /// True when the App Updater's own feed is only a subset of the apps: a per-machine
    /// feed, or when a flat feed is injected.
    /// </summary>
    public static bool FeedIsSubset(bool perMachineFeed) => perMachineFeed || FlatFeedOverride != null;

    /// <summary>
    /// The feed's apps that are not in <paramref name="have"/>, optionally narrowed by
    /// <paramref name="only"/>. All failure reads as nothing to show.
    /// </summary>
    public static async Task<List<AppStatus>> LoadMissingAsync(
        IEnumerable<AppStatus> have, Func<string, bool>? only = null)
    {
        try
        {
            // Ids are compared ignoring case, matching the id lookup in FindAsync.
            var haveIds = new HashSet<string>(have.Select(s => s.Entry.Id),
                StringComparer.OrdinalIgnoreCase);
            var flat = await ResolveFlatFeedAsync();
            // With no feed there is nothing to offer, and that is not an error.
            if (flat == null) return [];
            // LoadAppStatuses is synchronous, so it runs off the calling thread. The false flag
            // means a non-dev root.
            return (await Task.Run(() => ManifestService.LoadAppStatuses(flat, false)))
                .Where(s => !haveIds.Contains(s.Entry.Id) && (only == null || only(s.Entry.Id)))
                .ToList();
        }
        catch (Exception e)
        {
            Console.Error.WriteLine($"other apps: {e.Message}"); // never fatal
            return [];
        }
    }

    /// <summary>
    /// The NAS layout when it is reachable and has a manifest, falling back to the
    /// GitHub feed when one is configured. Null under a releases-root override, or when
    /// neither is available.
    /// </summary>
    private static async Task<string?> ResolveFlatFeedAsync()
    {
        if (FlatFeedOverride != null) return FlatFeedOverride;                       // test seam, wins
        if (MainForm.ReleasesRootOverride != null) return null;                // override, no NAS check
        var nas = RemoteReleasesService.NasReleasesRoot;
        // The NAS is used only when it answers and also holds manifest.json.
        if (await RemoteReleasesService.IsReachableAsync(nas) &&
            File.Exists(Path.Combine(nas, "manifest.json")))
            return nas;
        // Null when neither the NAS nor a configured GitHub feed is available.
        return ReleaseSources.GitHubConfigured ? await ReleaseSources.BuildGitHubFeedAsync() : null;
    }
}
