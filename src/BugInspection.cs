namespace AppUpdater;

/// <summary>
/// What <see cref="BugDropGuard.Inspect"/> found a file to be, from its bytes: the kind, the
/// extension it is stored under (lower case, no dot), its media type, notes for the report's
/// manifest, and for a refused file the message key that says why.
/// </summary>
public sealed record BugInspection(
    BugFileKind Kind,
    string Ext,
    string Type,
    IReadOnlyList<string> Flags,
    string? RefusedKey = null);
