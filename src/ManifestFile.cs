namespace AppUpdater;

/// <summary>manifest.json at the releases root: {"apps":[...]}.</summary>
public sealed class ManifestFile
{
    public List<AppEntry> Apps { get; set; } = new();
}
