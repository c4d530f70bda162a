namespace AppUpdater;

/// <summary>
/// One of this app's own bug-drop reports: its id, a preview of its text
/// and whether it is still queued.
/// </summary>
public sealed record OwnReport(
    string Id,
    string Preview,
    bool Queued);
