using System.Text.Json.Serialization;

namespace AppUpdater;

/// <summary>
/// Where each app on this PC is meant to live, as the person chose it, keyed by app.
/// </summary>
public sealed class LocalInstallsFile
{
    /// <summary>
    /// The JSON key stays "overrides" even if the property is renamed.
    /// </summary>
    [JsonPropertyName("overrides")]
    public Dictionary<string, string> Overrides { get; set; } = new();
}
