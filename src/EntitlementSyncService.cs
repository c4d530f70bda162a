namespace AppUpdater;

/// <summary>
/// Entitlements as provisioning: entitlements.txt is
/// this PC's app list, kept true in both directions - listed app not installed
/// → installed to a data drive; installed, unlisted app → removed via
/// the same Recycle-Bin-first path as a manual removal.
/// One rule: NAS unreachable → the cached list is the truth (Entitlements.Resolve).
/// Removing most installed apps at once is treated as a defect - the removals stop.
/// </summary>
public static class EntitlementSyncService
{
    const string SelfId = "appupdater";   // own update path - never entitlement-gated

    /// <summary>Gate on ListUnknown, NOT AllowedAppIds is null: an unknown list
    /// also reads as null (unrestricted) and would otherwise auto-install what
    /// may be forbidden. Unknown skips all installs.</summary>
    public static async Task<string?> ApplyAsync(string releasesRoot,
        List<AppStatus> statuses, bool isPublisher)
    {
        try
        {
            var byId = new Dictionary<string, AppStatus>(StringComparer.OrdinalIgnoreCase);
            // The first status seen for an id wins, and later duplicates (ignoring case) are
            // dropped. Every id Decide returns is a key here.
            foreach (var s in statuses) byId.TryAdd(s.Entry.Id, s);
            var decision = Decide(
                byId.Values.Select(s => new AppFacts(s.Entry.Id, !s.LiveExeMissing, s.LatestRelease is not null)),
                Entitlements.AllowedAppIds, HiddenAppsService.LoadHidden(), isPublisher,
                Entitlements.ListUnknown);

            var done = new List<string>();
            var problems = new List<string>();
            // The brake counts as a problem, so the run is reported as an Issue.
            if (decision.Brake is not null) problems.Add(decision.Brake);

            ReportListState(Entitlements.AllowedAppIds, byId.Keys, decision.Install);

            if (decision.Install.Count > 0)
            {
                // A non-system data drive, or null. No folder picker here.
                var suggested = LocalSelfInstallService.SuggestInstallDir();
                if (suggested is null)
                    problems.Add("no non-system drive on this PC - nothing installed (never installs to C:)");
                else
                {
                    // Each app gets its own sanitized subfolder under the parent of the suggested
                    // path.
                    var baseDir = Path.GetDirectoryName(suggested)!;
                    foreach (var id in decision.Install)
                        await InstallOneAsync(releasesRoot, byId[id], baseDir, done, problems);
                }
            }

            // Removals run whatever the installs did. One app failing never stops the others.
            foreach (var id in decision.Remove)
                await RemoveOneAsync(releasesRoot, byId[id], statuses, done, problems);

            if (done.Count == 0 && problems.Count == 0)
            {
                // Skips alone still count as a quiet, Ok run.
                var quiet = decision.Skipped.Count == 0
                    ? NothingToDo : $"{NothingToDo}; {string.Join("; ", decision.Skipped)}";
                ServiceHealth.Ok("entitlements.sync", quiet);
                return quiet;
            }
            var note = string.Join("; ", done.Concat(problems).Concat(decision.Skipped));
            ServiceHealth.Report("entitlements.sync",
                problems.Count == 0 ? HealthState.Ok : HealthState.Issue, note);
            return note;
        }
        catch (Exception ex) { ServiceHealth.Issue("entitlements.sync", ex.Message); return $"entitlement sync failed: {ex.Message}"; }
    }

    const string NothingToDo = "nothing to do";

    /// <summary>
    /// Why an app got installed, shown everywhere it shows - auto-install is
    /// magic until the UI says when, why and that it came from entitlements.txt.
    /// </summary>
    internal static string AutoInstallNote(IReadOnlyList<string> ids) =>
        $"installing {string.Join(", ", ids)} because this PC's app list (entitlements.txt) " +
        $"names {(ids.Count == 1 ? "it" : "them")}";

    /// <summary>
    /// Listed ids the feed doesn't have are a silent forever-failure otherwise
    /// (a typo permanently retries nothing). The feed ids come from the caller.
    /// UnknownIds is pure (testable).
    /// </summary>
    internal static void ReportListState(ISet<string>? allowed,
        IEnumerable<string> feedIds, IReadOnlyList<string> installIds)
    {
        var unknown = UnknownIds(allowed, feedIds);
        if (unknown.Count > 0)
            ServiceHealth.Issue("entitlements.ids",
                $"this PC's list names app id(s) the feed does not have: {string.Join(", ", unknown)} (typo?)");
        else
            ServiceHealth.Remove("entitlements.ids");

        if (installIds.Count > 0)
        {
            var note = AutoInstallNote(installIds);
            RunLog.Write($"entitlements: {note}");
            ServiceHealth.Ok("entitlements.install-note", note);
        }
    }

    /// <summary>listed ∖ feed, ordered by id; empty when unrestricted.</summary>
    internal static List<string> UnknownIds(ISet<string>? allowed, IEnumerable<string> feedIds)
    {
        if (allowed is null) return new();
        var feed = new HashSet<string>(feedIds, StringComparer.OrdinalIgnoreCase);
        // The self id is left out: it is never gated, so naming it is not a typo even if the feed
        // lacks it.
        return allowed
            .Where(id => !string.Equals(id, SelfId, StringComparison.OrdinalIgnoreCase) && !feed.Contains(id))
            .OrderBy(id => id, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    static async Task InstallOneAsync(string releasesRoot, AppStatus s, string baseDir,
        List<string> done, List<string> problems)
    {
        var name = s.Entry.DisplayName;
        try
        {
            var release = s.LatestRelease;
            if (release is null) { problems.Add($"{name}: no release to install"); return; }
            // The layout: the entry's name as sanitized folder under the base.
            var installDir = Path.Combine(baseDir, AppInstallLocator.SanitizeForPath(s.Entry.Name));
            Directory.CreateDirectory(installDir);
            var livePath = Path.Combine(installDir, Path.GetFileName(s.Entry.LiveExePath));

            // The override goes in before the copy; it is taken back if the install fails.
            LocalInstallService.SaveOverride(s.Entry.Id, livePath);
            s.LocalOverridePath = livePath;

            var result = await Task.Run(() =>
                UpdateService.InstallVersion(releasesRoot, s, release, null, false));
            // A non-null result from InstallVersion is still counted as installed; the result is
            // only appended as a note.
            done.Add($"installed {name} {release.Version}" + (result is null ? "" : $" ({result})"));
        }
        catch (Exception ex)
        {
            // Undo the override set before the copy, both on disk and in memory, so a failed
            // install leaves no stale install path.
            LocalInstallService.RemoveOverride(s.Entry.Id);
            s.LocalOverridePath = null;
            problems.Add($"{name}: not installed - {ex.Message}");
        }
    }

    static async Task RemoveOneAsync(string releasesRoot, AppStatus s, List<AppStatus> all,
        List<string> done, List<string> problems)
    {
        var name = s.Entry.DisplayName;
        try
        {
            // A running app is never removed. The using disposes whatever handle the lookup
            // returns.
            using (var running = UpdateService.FindRunningInstance(ManifestService.ResolveLiveExePath(releasesRoot, s)))
                if (running is not null)
                {
                    problems.Add($"{name}: running - removal retried at the next start");
                    return;
                }

            var plan = UpdateService.PlanDelete(releasesRoot, s, all);
            var problem = await Task.Run(() =>
                UpdateService.DeleteApp(plan, false, false, true));
            // Success is judged by whether the live exe is gone, not by the problem list. Problems
            // that come with a successful removal are still reported.
            if (File.Exists(plan.LivePath))
                problems.Add($"{name}: left in place - {string.Join("; ", problem)}");
            else
            {
                done.Add($"removed {name} (Recycle Bin)");
                problems.AddRange(problem.Select(p => $"{name}: {p}"));
            }
        }
        catch (Exception ex) { problems.Add($"{name}: not removed - {ex.Message}"); }
    }

    /// <summary>
    /// Installed means the live exe is present.
    /// </summary>
    public sealed record AppFacts(string Id, bool Installed, bool HasRelease);

    public sealed record Decision(List<string> Install, List<string> Remove,
        string? Brake, List<string> Skipped);

    /// <summary>The whole decision, pure (facts in, actions out): installs,
    /// removals, the mass-removal brake, and the skips with their reasons.
    /// <paramref name="listUnknown"/>: installs suppressed and the skip recorded.</summary>
    public static Decision Decide(IEnumerable<AppFacts> apps,
        ISet<string>? allowed, ISet<string> hidden, bool isPublisher,
        bool listUnknown = false)
    {
        bool IsAllowed(string id) => allowed is null || allowed.Contains(id);
        // The self entry is left out of installs, removals and the installed count the brake uses.
        var rows = apps.Where(a => !string.Equals(a.Id, SelfId, StringComparison.OrdinalIgnoreCase)).ToList();
        // An unknown list blocks installs only. Removals are already off then, because an unknown
        // list reads as null.
        var install = listUnknown ? new List<string>() : rows
            .Where(a => IsAllowed(a.Id) && !a.Installed && a.HasRelease && !hidden.Contains(a.Id))
            .Select(a => a.Id).ToList();

        var skipped = listUnknown
            ? new List<string> { "entitlement list unknown (NAS unreachable, nothing cached) - nothing new installed" }
            : rows
                .Where(a => IsAllowed(a.Id) && !a.Installed && (hidden.Contains(a.Id) || !a.HasRelease))
                .Select(a => $"{a.Id} not installed: {(hidden.Contains(a.Id) ? "hidden on this PC" : "no release")}")
                .ToList();

        // Publishers keep what they have installed; nothing is removed while unrestricted.
        var remove = allowed is null || isPublisher
            ? new List<string>() : rows.Where(a => a.Installed && !allowed.Contains(a.Id)).Select(a => a.Id).ToList();
        string? brake = null;
        var installed = rows.Count(a => a.Installed);
        // The brake trips when removals are at least half of the installed apps. With 4 installed,
        // removing 2 trips it (2*2 >= 4) and removing 1 does not. The >= 1 test keeps an empty
        // removal list from tripping it when nothing is installed.
        if (remove.Count >= 1 && remove.Count * 2 >= installed)
        {
            brake = $"would remove {remove.Count} of {installed} installed apps - nothing removed; check this PC's list in Machine Manager";
            // All removals are dropped, not just the excess.
            remove.Clear();
        }
        return new Decision(install, remove, brake, skipped);
    }
}
