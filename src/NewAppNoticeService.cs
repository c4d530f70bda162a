using System.Text.Json;

namespace AppUpdater;

/// <summary>
/// Tracks which new-app notices the user has already been shown, so the Updates page only surfaces
/// each one once.
/// </summary>
public static class NewAppNoticeService
{
    /// <summary>
    /// Holds a JSON array of app ids, kept in the same folder as HiddenAppsService's data.
    /// </summary>
    private const string FileName = "new-app-notices.json";

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private static string FilePath() => Path.Combine(HiddenAppsService.Dir(), FileName);

    /// <summary>
    /// Discovered apps worth surfacing: they have a blurb, are waiting on the user (LiveExeMissing), have
    /// a newest release, are not hidden, chosen or already shown, and match the current language by their
    /// id suffix. Sorted by display name.
    /// </summary>
    public static List<AppStatus> Pending(
        IEnumerable<AppStatus> apps,
        HashSet<string> hidden,
        HashSet<string> chosen,
        bool french)
    {
        // Any failure, such as an unreadable or malformed file, is logged, and the result is an
        // empty list so the Updates page simply shows no notices.
        try
        {
            // Read again on every call, so ids added by MarkShown take effect on the next call.
            HashSet<string> shown = LoadShown();
            return apps
                .Where(s => !string.IsNullOrWhiteSpace(s.Entry.DisplayBlurb)
                    && s.LiveExeMissing
                    && s.NewestRelease != null
                    && !hidden.Contains(s.Entry.Id)
                    && !chosen.Contains(s.Entry.Id)
                    && !shown.Contains(s.Entry.Id)
                    && MatchesLanguage(s.Entry.Id, french))
                .OrderBy(s => s.Entry.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }
        catch (Exception ex)
        {
            ServiceHealth.Issue("new-app-notice", "could not work out new-app notices: " + ex.Message);
            return new List<AppStatus>();
        }
    }

    // "-violet" ids are shown on the English surface only, "-rose" / "-pink" ids on the French surface
    // only; any other id is shown everywhere.
    public static bool MatchesLanguage(string id, bool french)
    {
        // Suffixes are compared ignoring case, so "-VIOLET" counts too.
        if (id.EndsWith("-violet", StringComparison.OrdinalIgnoreCase))
        {
            return !french;
        }
        if (id.EndsWith("-rose", StringComparison.OrdinalIgnoreCase)
            || id.EndsWith("-pink", StringComparison.OrdinalIgnoreCase))
        {
            return french;
        }
        return true;
    }

    /// <summary>Record that this app's notice has been shown to the user, so it isn't re-raised.</summary>
    public static void MarkShown(string id)
    {
        try
        {
            // The lock makes load, add and write a single step, so two marks made at once can't
            // drop each other's id.
            lock (AtomicFile.StateLock)
            {
                HashSet<string> shown = LoadShown();
                // Already recorded means no write.
                if (!shown.Add(id))
                {
                    return;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(FilePath())!);
                // Sorted so the same set always produces the same file.
                AtomicFile.WriteAllText(FilePath(), JsonSerializer.Serialize(shown.OrderBy(x => x).ToList(), JsonOptions));
            }
        }
        catch (Exception ex)
        {
            ServiceHealth.Issue("new-app-notice", "could not remember a new-app notice: " + ex.Message);
        }
    }

    private static HashSet<string> LoadShown()
    {
        string path = FilePath();
        if (!File.Exists(path))
        {
            // A missing file means nothing has been shown yet. Ids are compared ignoring case, and
            // a JSON null counts as an empty list.
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
        return new HashSet<string>(
            JsonSerializer.Deserialize<List<string>>(File.ReadAllText(path), JsonOptions) ?? new List<string>(),
            StringComparer.OrdinalIgnoreCase);
    }
}
