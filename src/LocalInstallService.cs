using System.Text.Json;

namespace AppUpdater;

/// <summary>
/// Where each app lives on this PC, as chosen or installed here (app id → live exe path). This
/// record wins over the feed's path; it is kept per profile, so a sandbox never sees the real one.
/// </summary>
public static class LocalInstallService
{
    private const string SelfId = "appupdater";

    private static string FilePath => Path.Combine(HiddenAppsService.Dir(), "local-installs.json");

    /// <summary>Every recorded install, keyed by app id ignoring case; empty when none or unreadable.</summary>
    public static Dictionary<string, string> LoadOverrides()
    {
        lock (AtomicFile.StateLock) return new(Read().Overrides, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Records where this PC keeps the app's live exe.</summary>
    public static void SaveOverride(string appId, string exePath) => Change(f => f.Overrides[appId] = exePath);

    /// <summary>Forgets this PC's recorded install of the app.</summary>
    public static void RemoveOverride(string appId) => Change(f => f.Overrides.Remove(appId));

    /// <summary>
    /// True when no App Updater install is recorded yet, or the running exe is the recorded one:
    /// only that copy may speak for this PC's install (record, start-up task, shortcuts).
    /// </summary>
    public static bool IsRecordedInstallOrNoneRecorded()
    {
        string? recorded = LoadOverrides().TryGetValue(SelfId, out var r) ? r : null;
        if (string.IsNullOrWhiteSpace(recorded)) return true;
        // The sandbox keeps its own record, so it is judged like any other copy here.
        return PostLaunchCheck.MayRepair(recorded, Environment.ProcessPath ?? "", sandbox: false, File.Exists);
    }

    // Load, edit and write as one step, so two saves at once cannot drop each other's entry.
    private static void Change(Action<LocalInstallsFile> edit)
    {
        lock (AtomicFile.StateLock)
        {
            LocalInstallsFile file = Read();
            // Ids compare ignoring case, as everywhere else: replace an entry spelled differently.
            file.Overrides = new(file.Overrides, StringComparer.OrdinalIgnoreCase);
            edit(file);
            AtomicFile.WriteAllText(FilePath, JsonSerializer.Serialize(file, ManifestService.WriteOptions));
        }
    }

    private static LocalInstallsFile Read()
    {
        string path = FilePath;
        if (!File.Exists(path)) return new();
        try
        {
            return JsonSerializer.Deserialize<LocalInstallsFile>(File.ReadAllText(path), ManifestService.ReadOptions) ?? new();
        }
        catch (JsonException ex)
        {
            // Keep the evidence before the next save replaces it; until then nothing is recorded.
            Console.Error.WriteLine("local installs unreadable: " + ex.Message);
            AtomicFile.KeepBadCopy(path);
            return new();
        }
    }
}
