namespace Obbetec.Services;

using System.Text.Json;
using System.Text.RegularExpressions;

/// <summary>Builds the pairing code that carries an MCP server address and its
/// token in one string, and checks server addresses.</summary>
public static class McpPairingCode
{
    public static string Create(string machine, string serverUrl, string token)
    {
        // Only these two machine names may create a code; case is ignored.
        if (!string.Equals(machine, "HOST-ALPHA", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(machine, "HOST-BRAVO", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("MCP pairing is unavailable on this machine.");
        if (string.IsNullOrEmpty(serverUrl) ||
            !Regex.IsMatch(serverUrl, @"^https?://[^/?#\s]+/?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant) ||
            !Uri.TryCreate(serverUrl, UriKind.Absolute, out var u) ||
            (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps) ||
            string.IsNullOrEmpty(u.Host) || !string.IsNullOrEmpty(u.UserInfo) ||
            !string.IsNullOrEmpty(u.Query) || !string.IsNullOrEmpty(u.Fragment) ||
            u.AbsolutePath != "/")
            throw new ArgumentException("MCP server address must be an HTTP or HTTPS root URL.");
        // Rejects any Unicode whitespace.
        if (string.IsNullOrEmpty(token) || token.Length is < 8 or > 400 ||
            Array.Exists(token.ToCharArray(), char.IsWhiteSpace))
            throw new ArgumentException("MCP token is invalid.");

        // Property names and their order are part of the code's format.
        var json = JsonSerializer.SerializeToUtf8Bytes(
            new { u = u.GetLeftPart(UriPartial.Authority) + "/sse", t = token });
        return "FSHL-" + Convert.ToBase64String(json).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>The inverse of <see cref="Create"/>: the server's root address (without /sse) and
    /// the token a pairing code carries. False, with both "", for anything that is not a whole
    /// valid code.</summary>
    public static bool TryRead(string? code, out string serverUrl, out string token)
    {
        serverUrl = token = "";
        var c = code?.Trim() ?? "";
        if (!c.StartsWith("FSHL-", StringComparison.Ordinal)) return false;
        try
        {
            var b64 = c.Substring(5).Replace('-', '+').Replace('_', '/');
            var json = Convert.FromBase64String(b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '='));
            using var doc = JsonDocument.Parse(json);
            var u = doc.RootElement.GetProperty("u").GetString() ?? "";
            var t = doc.RootElement.GetProperty("t").GetString() ?? "";
            // The same token rules Create applies.
            if (t.Length is < 8 or > 400 || Array.Exists(t.ToCharArray(), char.IsWhiteSpace)) return false;
            if (!TryNormalizeUrl(u, out var root)) return false;
            (serverUrl, token) = (root, t);
            return true;
        }
        catch (Exception ex) when (ex is FormatException or JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>True for addresses on the local network or tailnet: loopback,
    /// private and link-local ranges, 100.64.0.0/10, bare machine names and
    /// .ts.net/.local hosts.</summary>
    public static bool IsTrustedEndpoint(string serverUrl)
    {
        // Accepts an optional trailing /sse, reduced to scheme and authority before the checks.
        if (!TryNormalizeUrl(serverUrl, out var u) || !Uri.TryCreate(u, UriKind.Absolute, out var url)) return false;
        var host = url.Host;
        // Uri.Host keeps brackets around IPv6 literals, so they are trimmed before parsing.
        if (System.Net.IPAddress.TryParse(host.Trim('[', ']'), out var ip))
        {
            if (System.Net.IPAddress.IsLoopback(ip)) return true;
            if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
                return ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || (ip.GetAddressBytes()[0] & 0xFE) == 0xFC;
            var x = ip.GetAddressBytes();
            // && binds tighter than ||, so each pair is one range: 10/8, 172.16/12, 192.168/16,
            // 169.254/16.
            if (x[0] == 10 || x[0] == 172 && x[1] is >= 16 and <= 31 || x[0] == 192 && x[1] == 168 || x[0] == 169 && x[1] == 254)
                return true;
            return x[0] == 100 && x[1] is >= 64 and <= 127;   // 100.64.0.0/10: the tailnet (CGNAT)
        }
        // Any single-label host counts, whatever it resolves to.
        return !host.Contains('.') || host.EndsWith(".ts.net", StringComparison.OrdinalIgnoreCase) || host.EndsWith(".local", StringComparison.OrdinalIgnoreCase);
    }

    public static bool TryNormalizeUrl(string endpoint, out string serverUrl)
    {
        serverUrl = "";
        if (string.IsNullOrWhiteSpace(endpoint) ||
            !Regex.IsMatch(endpoint.Trim(), @"^https?://[^/?#\s]+(?:/sse)?/?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant) ||
            !Uri.TryCreate(endpoint.Trim(), UriKind.Absolute, out var u) ||
            string.IsNullOrEmpty(u.Host) || !string.IsNullOrEmpty(u.UserInfo) ||
            !string.IsNullOrEmpty(u.Query) || !string.IsNullOrEmpty(u.Fragment)) return false;
        serverUrl = u.GetLeftPart(UriPartial.Authority);
        return true;
    }
}

// Result of an MCP command: exit code and captured output.
public sealed record McpPiCommandResult(int ExitCode, string StandardOutput, string StandardError);
