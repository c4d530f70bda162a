using System.Text.Json.Serialization;

namespace AppUpdater;

/// <summary>One published version of an app, as releases.json lists it.</summary>
public sealed class ReleaseEntry
{
    public string Version { get; set; } = "";
    /// <summary>Payload path relative to the app's releases folder, e.g. "1.2.0/Tool.exe".</summary>
    public string File { get; set; } = "";
    /// <summary>Release day, yyyy-MM-dd.</summary>
    public string? Date { get; set; }
    public string? Notes { get; set; }
    public string? NotesFr { get; set; }
    /// <summary>SHA-256 of the payload; blank when not recorded.</summary>
    public string? Sha256 { get; set; }
    /// <summary>Hashes of the companion files; null when the release lists none.</summary>
    public List<ReleaseFileHash>? Files { get; set; }
    /// <summary>Base64 DER ECDSA signature over <see cref="ReleaseSignature.CanonicalBytes"/>.</summary>
    public string? Signature { get; set; }
    public string? KeyId { get; set; }
    public List<ReleaseChange>? Changes { get; set; }

    /// <summary>Another base folder for <see cref="File"/> (a download cache or merged feed);
    /// null means the app's own releases folder. Runtime only.</summary>
    [JsonIgnore]
    public string? SourceRoot { get; set; }

    /// <summary>The notes in the UI language; never null.</summary>
    [JsonIgnore]
    public string LocalizedNotes => (Localization.IsFrench && !string.IsNullOrWhiteSpace(NotesFr) ? NotesFr : Notes) ?? "";

    public override string ToString() => Version;
}
