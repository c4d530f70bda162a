using System.Text.Json;

namespace AppUpdater;

/// <summary>
/// Versions the person chose to skip on this PC (app id → version): such an update is not
/// offered until a newer release appears or they stop skipping it.
/// </summary>
public static class SkippedVersionsService
{
    private static string FilePath => Path.Combine(HiddenAppsService.Dir(), "skipped-versions.json");

    /// <summary>The skipped version per app id, ignoring case; empty when none or unreadable.</summary>
    public static Dictionary<string, string> Load()
    {
        lock (AtomicFile.StateLock)
        {
            string path = FilePath;
            var skipped = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(path)) return skipped;
            try
            {
                foreach (var pair in JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new())
                    skipped[pair.Key] = pair.Value;
            }
            catch (JsonException ex)
            {
                // Keep the evidence before the next save replaces it; until then nothing is skipped.
                Console.Error.WriteLine("skipped versions unreadable: " + ex.Message);
                AtomicFile.KeepBadCopy(path);
            }
            return skipped;
        }
    }

    /// <summary>Writes the whole set, as "Skip this version" / "Stop skipping" leave it.</summary>
    public static void Save(Dictionary<string, string> skipped)
    {
        lock (AtomicFile.StateLock)
            AtomicFile.WriteAllText(FilePath, JsonSerializer.Serialize(skipped, ManifestService.WriteOptions));
    }

    /// <summary>True when <paramref name="version"/> is the one skipped for the app (same text or same version).</summary>
    public static bool IsSkipped(Dictionary<string, string> skipped, string appId, string? version) =>
        version != null && skipped.TryGetValue(appId, out var v)
        && (string.Equals(v, version, StringComparison.OrdinalIgnoreCase)
            || VersionUtil.Same(VersionUtil.TryParse(v), VersionUtil.TryParse(version)));
}
