namespace AppUpdater;

/// <summary>Limits of the bug drop that span more than one report.</summary>
public static class BugDropLimits
{
    /// <summary>
    /// Bytes one PC may put in the bug drop in any 24 hours: exactly one report at its largest,
    /// i.e. the 3 GiB of files a report (with all its additions) may hold plus the 32 MiB
    /// allowed for its texts and manifests (BugDropService.ValidateQueued). Anything smaller
    /// would keep a maximal report in the outbox for ever.
    /// </summary>
    public const long DayBytes = 3L * 1024 * 1024 * 1024 + 32L * 1024 * 1024;
}
