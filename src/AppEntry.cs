using System.Text.Json.Serialization;

namespace AppUpdater;

/// <summary>One app of the feed, as manifest.json lists it.</summary>
public sealed class AppEntry
{
    /// <summary>Slug that names the app everywhere (folders, pins, entitlements).</summary>
    public string Id { get; set; } = "";
    /// <summary>English name; also the shortcut and install folder name.</summary>
    public string Name { get; set; } = "";
    /// <summary>French name, when the feed has one.</summary>
    public string? NameFr { get; set; }
    /// <summary>One-line description shown when the app is new to the feed.</summary>
    public string? Blurb { get; set; }
    /// <summary>French description.</summary>
    public string? BlurbFr { get; set; }
    /// <summary>Source folder, relative to the releases root or absolute.</summary>
    public string ProjectDir { get; set; } = "";
    /// <summary>Installed exe, relative to the releases root or absolute.</summary>
    public string LiveExePath { get; set; } = "";
    /// <summary>Folder under the releases root that holds releases.json and the versions.</summary>
    public string ReleasesDir { get; set; } = "";

    /// <summary>The name in the UI language, falling back to the English name, then the id.</summary>
    [JsonIgnore]
    public string DisplayName =>
        Localization.IsFrench && !string.IsNullOrWhiteSpace(NameFr) ? NameFr!
        : !string.IsNullOrWhiteSpace(Name) ? Name : Id;

    /// <summary>The description in the UI language, falling back to the English one.</summary>
    [JsonIgnore]
    public string? DisplayBlurb => Localization.IsFrench && !string.IsNullOrWhiteSpace(BlurbFr) ? BlurbFr : Blurb;

    public override string ToString() => DisplayName;
}
