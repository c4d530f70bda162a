using System.Text.Json.Serialization;

namespace AppUpdater;

/// <summary>One detailed change of a release: {category, text, why}, each text with its French twin.</summary>
public sealed class ReleaseChange
{
    public string? Category { get; set; }
    public string Text { get; set; } = "";
    public string? TextFr { get; set; }
    public string? Why { get; set; }
    public string? WhyFr { get; set; }

    /// <summary>The change in the UI language.</summary>
    [JsonIgnore]
    public string LocalizedText => Localization.IsFrench && !string.IsNullOrWhiteSpace(TextFr) ? TextFr! : Text ?? "";

    /// <summary>Why it changed, in the UI language; "" when not given.</summary>
    [JsonIgnore]
    public string LocalizedWhy => (Localization.IsFrench && !string.IsNullOrWhiteSpace(WhyFr) ? WhyFr : Why) ?? "";
}
