using System.Collections.Concurrent;

namespace AppUpdater;

// Universal crash/diagnostic report for the whole suite: NAS-first (when the
// share is reachable), local-outbox fallback, with credentials masked before
// anything leaves the machine.
public static class BugReportService
{
    private static int _reports;

    // Report a problem for app <appId>. NEVER throws: crash handlers and the
    // guards call this on paths that are already failing, where a secondary
    // exception would hide the original fault.
    public static void Report(string nasRoot, string appId, string title, string details)
    {
        // Taken once, before the try, so the share file and the outbox copy carry the same name.
        // Dashes replace colons, which Windows file names cannot hold. Milliseconds and this run's
        // count keep reports raised in the same second from overwriting one another.
        string stamp = DateTime.UtcNow.ToString("yyyy-MM-dd_HH-mm-ss-fff") + "_" + Interlocked.Increment(ref _reports);
        // Masked once here, so either destination receives exactly the same text.
        string body = $"{Mask(title)}\nHost: {Environment.MachineName}\nUTC: {DateTime.UtcNow:O}\n\n{Mask(details)}\n";
        try
        {
            string dir = AppLogCollector.AppDir(nasRoot, appId);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, $"crash_{stamp}.log"), body);
        }
        catch
        {
            // NAS unreachable (or partially written) — the report still has to
            // survive, so it goes to the local outbox.
            try { Outbox.Enqueue(appId, $"crash_{stamp}.log", body, null); } catch { }
        }
    }

    // Mask must never take the reporter down with it: a masking fault cannot be
    // allowed to abort the report, and raw content is never a fallback.
    internal static string Mask(string s)
    {
        try { return AppLogCollector.Mask(s, null); }
        catch { return "[could not be masked - not sent]"; }
    }
}
