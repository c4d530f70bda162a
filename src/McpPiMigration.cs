/*
 * Decides on each run whether the saved MCP URL should move. DecideAsync is a pure decision over
 * the current URL, the remembered earlier URL, the retry time and an injected probe, and RunAsync
 * feeds it from files in the data directory and applies what it returns. Host machines skip all of
 * it, and so do runs still inside the in-memory back-off.
 */
using System.Net;

namespace AppUpdater;

// Moves the configured MCP URL between the Pi addresses and back:
//   * a Pi URL that no longer answers switches to the other Pi address, or back to the
//     URL that was in use before the Pi, with a retry delay;
//   * a bridge URL moves to the Pi once a Pi address answers.
// Only machines that are not the server host take part.
public static class McpPiMigration
{
    /// <summary>
    /// The environment list is split on commas without trimming, so each entry must be an exact URL
    /// with no spaces and no trailing slash.
    /// </summary>
    internal static readonly string[] PiUrls = Environment.GetEnvironmentVariable("APPUPDATER_PI_MCP_URLS")?.Split(',') ?? ["http://192.168.1.109:8000", "http://100.90.36.83:8000"];
    /// <summary>
    /// An empty string here makes RunAsync return before doing anything.
    /// </summary>
    private static string PreviousPath => DataDir.File("mcp-url.before-pi.txt") ?? "";
    private static string RetryPath => DataDir.File("mcp-pi-retry-after.txt") ?? "";
    private static readonly TimeSpan RetryDelay = TimeSpan.FromHours(24);
    private static readonly TimeSpan NoLuckDelay = TimeSpan.FromMinutes(30);
    private static DateTime _nextTryUtc = DateTime.MinValue;

    internal static bool IsPiUrl(string? url) =>
        url != null && ((ReadOnlySpan<string>)PiUrls).Contains(url.TrimEnd('/'), StringComparer.OrdinalIgnoreCase);

    // Anything pointing at the bridge host.
    internal static bool IsBridgeUrl(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u) &&
        (Environment.GetEnvironmentVariable("APPUPDATER_MCP_BRIDGE_HOSTS")?.Split(',') ?? ["bridgebox.example", "bridgebox.local.example", "100.120.239.58"]).Contains(u.Host.ToLowerInvariant());

    /// <summary>
    /// SetUrl is written as the new URL, KeepAsPrevious goes to the previous-URL file, and
    /// RetryAfterUtc holds off the bridge-to-Pi move until that time.
    /// </summary>
    internal sealed record Decision(string? SetUrl, string? KeepAsPrevious, bool ClearPrevious, DateTime? RetryAfterUtc, string Note);

    internal static async Task<Decision?> DecideAsync(string? url, string? previous, DateTime? retryAfterUtc,
        DateTime nowUtc, Func<string, Task<HttpStatusCode?>> probe)
    {
        if (url is null) return null;
        if (IsPiUrl(url))
        {
            // Any response at all, even an error status, counts as alive here; the candidates
            // below must answer exactly 200.
            if (await probe(url) is not null) return null; // it answers - leave it
            foreach (var other in PiUrls)
                if (!string.Equals(other, url.TrimEnd('/'), StringComparison.OrdinalIgnoreCase)
                    && await probe(other) == HttpStatusCode.OK)
                    return new Decision(other, previous, false, null, $"Pi at {url} silent - moved to {other}");
            // Going back to the earlier URL sets a 24-hour retry time, so the bridge branch does
            // not jump straight back to a Pi on the next run.
            if (previous is null) return null;
            if (await probe(previous) != HttpStatusCode.OK) return null;
            return new Decision(previous, null, true, nowUtc + RetryDelay, $"Pi at {url} unreachable - back on {previous}");
        }
        if (!IsBridgeUrl(url)) return null;
        // Example: a retry time of 12:00 and a current time of 11:30 returns null without probing.
        if (retryAfterUtc is { } after && nowUtc < after) return null;
        foreach (var other in PiUrls)
            if (await probe(other) == HttpStatusCode.OK)
                return new Decision(other, url, false, null, $"moved from {url} to the Pi at {other}");
        return null;
    }

    public static async Task RunAsync()
    {
        if (McpHostService.IsHost) return;
        if (DateTime.UtcNow < _nextTryUtc) return;
        var url = McpService.ReadUrl();
        var token = McpService.ReadToken();
        if (url is null || token is null || PreviousPath.Length == 0) return;
        try
        {
            var decision = await DecideAsync(url, ReadLine(PreviousPath), ReadRetry(), DateTime.UtcNow,
                u => McpService.ProbeStatusAsync(u, token));
            if (decision is null)
            {
                // Only a bridge URL with no answering Pi backs off for 30 minutes; a silent Pi
                // with nowhere to go is probed again on the next run.
                if (IsBridgeUrl(url)) _nextTryUtc = DateTime.UtcNow + NoLuckDelay;
                return;
            }
            if (decision.KeepAsPrevious is { } keep) File.WriteAllText(PreviousPath, keep);
            if (decision.RetryAfterUtc is { } retry) File.WriteAllText(RetryPath, retry.ToString("O"));
            var err = McpService.WriteUrl(decision.SetUrl);
            if (err != null) { ServiceHealth.Issue("mcp.migrate", err); return; }
            // The previous-URL file is deleted only after the new URL was written, so a failed
            // write keeps the way back.
            if (decision.ClearPrevious) File.Delete(PreviousPath);
            ServiceHealth.Ok("mcp.migrate", decision.Note);
            Console.WriteLine("mcp: " + decision.Note);
        }
        catch (Exception ex) { ServiceHealth.Issue("mcp.migrate", ex.Message); }
    }

    private static string? ReadLine(string path)
    {
        try { if (!File.Exists(path)) return null; var v = File.ReadAllText(path).Trim(); return v.Length > 0 ? v : null; }
        catch { return null; }
    }

    /// <summary>
    /// RoundtripKind reads the "O" string written by RunAsync back as UTC.
    /// </summary>
    private static DateTime? ReadRetry() =>
        DateTime.TryParse(ReadLine(RetryPath), null, System.Globalization.DateTimeStyles.RoundtripKind, out var t)
            ? t.ToUniversalTime() : null;
}
