using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using Obbetec.Services;

namespace AppUpdater;

/// <summary>
/// This PC's link to the homelab MCP server: its address and bearer token, kept together in one
/// file on this computer readable only by the current account, and a live check of the server.
/// App Updater never speaks MCP itself; it only stores the link and asks whether the server answers.
/// </summary>
public static class McpService
{
    /// <summary>The MCP probe waits this long for the response headers.</summary>
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(5);

    /// <summary>Used when no address is saved: the port the host's own server listens on.</summary>
    private const string DefaultUrl = "http://localhost:8000";

    /// <summary>
    /// Disposing a response closes its connection, so an event stream opened by the probe never
    /// stays open; the client itself is shared.
    /// </summary>
    private static readonly HttpClient Client = new() { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>The file holding the address (first line) and the token (second line); "" when
    /// there is no data drive, in which case nothing can be saved.</summary>
    public static string McpTokenPath => DataDir.File("mcp-token.txt") ?? "";

    /// <summary>The saved server root address (no /sse), or null. Read on every call.</summary>
    public static string? ReadUrl() => ReadLine(0);

    /// <summary>The saved bearer token, or null. Read on every call.</summary>
    public static string? ReadToken() => ReadLine(1);

    /// <summary>True when both an address and a token are saved.</summary>
    public static bool Configured => ReadUrl() != null && ReadToken() != null;

    /// <summary>The saved address, or the local default (port 8000).</summary>
    public static string UrlOrDefault => ReadUrl() ?? DefaultUrl;

    private static string? ReadLine(int index)
    {
        try
        {
            var path = McpTokenPath;
            if (path.Length == 0 || !File.Exists(path)) return null;
            var lines = File.ReadAllLines(path);
            var v = lines.Length > index ? lines[index].Trim() : "";
            return v.Length == 0 ? null : v;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("mcp config unreadable: " + ex.Message);
            return null;
        }
    }

    /// <summary>Saves the server address and token. <paramref name="tokenOrPairingCode"/> may be
    /// a pairing code (FSHL-…), which carries both. Null = saved; "" = nothing to do (an empty
    /// address and no readable code); any other text is the reason it was not saved.</summary>
    public static string? SaveConfig(string address, string tokenOrPairingCode)
    {
        var input = tokenOrPairingCode.Trim();
        var url = address.Trim();
        var token = input;
        if (input.StartsWith("FSHL-", StringComparison.Ordinal))
        {
            if (McpPairingCode.TryRead(input, out var codeUrl, out var codeToken))
            {
                // The address box is filled from the code; an address the user changed after
                // pasting wins.
                if (url.Length == 0) url = codeUrl;
                token = codeToken;
            }
            else if (url.Length == 0) return "";
            else return "that pairing code is not complete - copy it again on the server computer";
        }
        if (!McpPairingCode.TryNormalizeUrl(url, out var root))
            return "the address must be an http:// or https:// server address, such as http://host:8000";
        if (token.Length is < 8 or > 400 || token.Any(char.IsWhiteSpace))
            return "that does not look like an MCP token";
        return Write(root, token);
    }

    /// <summary>Changes only the saved address (the token stays). Null = saved, else the reason.</summary>
    public static string? WriteUrl(string? url)
    {
        var token = ReadToken();
        if (token == null) return "no MCP token is saved on this computer";
        if (url == null || !McpPairingCode.TryNormalizeUrl(url, out var root)) return "not a server address: " + url;
        return Write(root, token);
    }

    /// <summary>Forgets the server address and token. Null = removed (or nothing was saved),
    /// else the reason.</summary>
    public static string? RemoveConfig()
    {
        var path = McpTokenPath;
        if (path.Length == 0) return null;
        try
        {
            if (File.Exists(path)) File.Delete(path);
            return null;
        }
        catch (Exception ex) { return ex.GetType().Name + ": " + ex.Message; }
    }

    private static string? Write(string root, string token)
    {
        var path = McpTokenPath;
        if (path.Length == 0) return "no second drive on this computer";
        var tmp = path + ".tmp";
        try
        {
            // A link would put the token wherever the link points, outside this account's file.
            if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                return Localization.T("McpPiTheTokenFileMust");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            if (File.Exists(tmp)) File.Delete(tmp);
            // Created with the current-account-only ACL already in place, then moved over the old
            // file, so the token is never on disk readable by others.
            using (var fs = SupportSecurity.CreateLockedFile(tmp))
            {
                var bytes = new System.Text.UTF8Encoding(false).GetBytes(root + "\n" + token + "\n");
                fs.Write(bytes, 0, bytes.Length);
                fs.Flush(true);
            }
            File.Move(tmp, path, overwrite: true);
            return null;
        }
        catch (Exception ex)
        {
            try { File.Delete(tmp); } catch { }
            return ex.GetType().Name + ": " + ex.Message;
        }
    }

    /// <summary>The MCP source row: Unknown when not set up, Ok on 200, Issue when the server
    /// answers but refuses (401/403) or answers oddly, Broken when it does not answer at all - the
    /// only state that makes another PC ask the host for a restart.</summary>
    public static async Task<SourceCheck> ProbeMcpAsync()
    {
        var url = ReadUrl();
        var token = ReadToken();
        if (url == null || token == null)
            return new SourceCheck("MCP", HealthState.Unknown,
                McpTokenPath.Length == 0 ? "no non-system drive for the token on this computer" : "not configured",
                null, DateTime.UtcNow);
        var sw = Stopwatch.StartNew();
        var status = await ProbeStatusAsync(url, token);
        sw.Stop();
        return status switch
        {
            null => new SourceCheck("MCP", HealthState.Broken, "no answer from " + url, null, DateTime.UtcNow),
            HttpStatusCode.OK => new SourceCheck("MCP", HealthState.Ok, url, sw.ElapsedMilliseconds, DateTime.UtcNow),
            HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => new SourceCheck("MCP", HealthState.Issue,
                "token rejected - set the MCP server again", sw.ElapsedMilliseconds, DateTime.UtcNow),
            _ => new SourceCheck("MCP", HealthState.Issue, $"HTTP {(int)status} from {url}", sw.ElapsedMilliseconds, DateTime.UtcNow),
        };
    }

    /// <summary>The HTTP status of GET &lt;root&gt;/sse with the bearer token, or null when the
    /// server does not answer within 5 s. Only the headers are read; the event stream is closed.</summary>
    public static async Task<HttpStatusCode?> ProbeStatusAsync(string url, string token)
    {
        if (!McpPairingCode.TryNormalizeUrl(url, out var root)) return null;
        try
        {
            using var cts = new CancellationTokenSource(ProbeTimeout);
            using var req = new HttpRequestMessage(HttpMethod.Get, root + "/sse");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            req.Headers.Accept.ParseAdd("text/event-stream");
            using var resp = await Client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            return resp.StatusCode;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"mcp probe {root}: {ex.Message}");
            return null;
        }
    }

    /// <summary>The pairing code for the saved server, or null when nothing is saved or this PC
    /// may not hand out codes (Create refuses all but the server computers).</summary>
    public static string? PairingCode()
    {
        var url = ReadUrl();
        var token = ReadToken();
        if (url == null || token == null) return null;
        try { return McpPairingCode.Create(Environment.MachineName, url, token); }
        catch (ArgumentException ex)
        {
            Console.Error.WriteLine("mcp pairing code: " + ex.Message);
            return null;
        }
    }
}
