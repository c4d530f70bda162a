namespace AppUpdater;

/// <summary>SHA-256 of one companion file at the top level of a version folder.</summary>
public sealed class ReleaseFileHash
{
    public string Name { get; set; } = "";
    public string Sha256 { get; set; } = "";
}
