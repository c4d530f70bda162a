using System.Text.Json;

namespace AppUpdater;

/// <summary>
/// The person's choice of apps on this PC. Hidden apps stay out of the list while they are not
/// installed and are never installed automatically; chosen apps are the ones they want here.
/// </summary>
public static class HiddenAppsService
{
    private const string FileName = "hidden-apps.json";

    private sealed class Choices
    {
        public List<string> Hidden { get; set; } = new();
        public List<string> Chosen { get; set; } = new();
    }

    /// <summary>Test seam: the state folder, so tests never touch this profile's choices.</summary>
    internal static string? DirForTest;

    /// <summary>This profile's state folder (sandbox runs get their own), created on demand.</summary>
    public static string Dir() => DirForTest ?? AppProfile.StateDir(DataDir.BaseOr(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AppUpdater")));

    /// <summary>Ids hidden on this PC, ignoring case.</summary>
    public static HashSet<string> LoadHidden()
    {
        lock (AtomicFile.StateLock) return new(Read().Hidden, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Ids chosen for this PC, ignoring case.</summary>
    public static HashSet<string> LoadChosen()
    {
        lock (AtomicFile.StateLock) return new(Read().Chosen, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Records a pick: chosen ids stop being hidden, the others become hidden.</summary>
    public static void SaveChoice(IEnumerable<string> chosen, IEnumerable<string> notChosen) => Change((hidden, picked) =>
    {
        foreach (string id in chosen) { picked.Add(id); hidden.Remove(id); }
        foreach (string id in notChosen) { hidden.Add(id); picked.Remove(id); }
    });

    /// <summary>Shows the app in the list again.</summary>
    public static void Unhide(string id) => Change((hidden, _) => hidden.Remove(id));

    // Load, edit and write as one step, so two changes at once cannot drop each other's ids.
    private static void Change(Action<HashSet<string>, HashSet<string>> edit)
    {
        lock (AtomicFile.StateLock)
        {
            Choices c = Read();
            var hidden = new HashSet<string>(c.Hidden, StringComparer.OrdinalIgnoreCase);
            var chosen = new HashSet<string>(c.Chosen, StringComparer.OrdinalIgnoreCase);
            edit(hidden, chosen);
            // Sorted so the same choice always writes the same file.
            c.Hidden = hidden.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
            c.Chosen = chosen.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
            AtomicFile.WriteAllText(Path.Combine(Dir(), FileName), JsonSerializer.Serialize(c, ManifestService.WriteOptions));
        }
    }

    private static Choices Read()
    {
        string path = Path.Combine(Dir(), FileName);
        if (!File.Exists(path)) return new();
        try
        {
            return JsonSerializer.Deserialize<Choices>(File.ReadAllText(path), ManifestService.ReadOptions) ?? new();
        }
        catch (JsonException ex)
        {
            // Keep the evidence before the next save replaces it; until then nothing is hidden.
            Console.Error.WriteLine("app choices unreadable: " + ex.Message);
            AtomicFile.KeepBadCopy(path);
            return new();
        }
    }
}
