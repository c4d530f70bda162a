using Obbetec.Services;

namespace AppUpdater;

/// <summary>
/// Homelab Link (agreement A4): a PC set up for it has a "homelab-link" folder in its machine
/// folder on the NAS. The Pi panel's "Link another PC…" leaves a pairing code there
/// (<see cref="RequestLink"/>); this PC's keeper, every five minutes, makes its MCP link
/// (<see cref="McpService"/>) match that code - applying a new request, and restoring the link
/// when this PC's copy was lost or holds another token. PCs without the folder are left alone.
/// </summary>
public static class HomelabLinkService
{
    /// <summary>The folder's name inside a PC's machine folder on the NAS.</summary>
    public const string FolderName = "homelab-link";

    /// <summary>The pairing code the Pi panel leaves in the folder.</summary>
    public const string RequestFile = "link-request.txt";

    /// <summary>A PC's Homelab Link folder under the NAS feed's machine folders.</summary>
    public static string LinkDir(string nasRoot, string host) =>
        Path.Combine(nasRoot, SupportService.MachinesDir, MachineStatusService.SafeHostname(host), FolderName);

    /// <summary>The PCs (machine folder names) that have a Homelab Link folder on the NAS: the
    /// choices for "Link another PC…". Empty when none has, or the NAS does not answer.</summary>
    public static List<string> LinkablePcs(string nasRoot)
    {
        try
        {
            var machines = Path.Combine(nasRoot, SupportService.MachinesDir);
            if (!Directory.Exists(machines)) return [];
            return Directory.GetDirectories(machines)
                .Where(d => Directory.Exists(Path.Combine(d, FolderName)))
                .Select(Path.GetFileName)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList()!;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("homelab link list: " + ex.Message);
            return [];
        }
    }

    /// <summary>Leaves <paramref name="pairingCode"/> for <paramref name="host"/>, which links
    /// itself within about five minutes (McpPiWillLinkItselfTo). Null = left, else the reason.</summary>
    public static string? RequestLink(string nasRoot, string host, string pairingCode)
    {
        if (!McpPairingCode.TryRead(pairingCode, out _, out _)) return "not a valid pairing code";
        var dir = LinkDir(nasRoot, host);
        try
        {
            if (!Directory.Exists(dir)) return Localization.T("McpPiNoPCHasA");
            AtomicFile.WriteAllText(Path.Combine(dir, RequestFile), pairingCode.Trim());
            return null;
        }
        catch (Exception ex) { return ex.GetType().Name + ": " + ex.Message; }
    }

    /// <summary>The keeper's five-minute pass on this PC against the NAS feed. Never throws;
    /// the outcome lands in health key "homelab.link".</summary>
    public static async Task RunAsync()
    {
        try
        {
            var nasRoot = RemoteReleasesService.NasReleasesRoot;
            // An absent NAS is normal away from home; the link already on this PC stays as it is.
            if (!await RemoteReleasesService.IsReachableAsync(nasRoot)) return;
            await Task.Run(() => Run(nasRoot, Environment.MachineName));
        }
        catch (Exception ex) { ServiceHealth.Issue("homelab.link", ex.Message); }
    }

    /// <summary>One pass for <paramref name="host"/>: null when the PC is not set up for
    /// Homelab Link or nothing was asked, else what happened (also reported to health).</summary>
    internal static string? Run(string nasRoot, string host)
    {
        var dir = LinkDir(nasRoot, host);
        if (!Directory.Exists(dir)) return null;
        var request = Path.Combine(dir, RequestFile);
        if (!File.Exists(request)) return null;
        var code = File.ReadAllText(request).Trim();
        if (!McpPairingCode.TryRead(code, out var url, out var token))
        {
            ServiceHealth.Issue("homelab.link", "the link request on the NAS is not a valid pairing code - link this PC again from the Pi");
            return "invalid request";
        }
        // The token names the link: the address may have been moved since by the Pi migration,
        // which is not undone here.
        if (McpService.ReadToken() == token && McpService.ReadUrl() != null)
        {
            ServiceHealth.Ok("homelab.link", "linked to the MCP server");
            return "already linked";
        }
        var err = McpService.SaveConfig("", code);
        if (err is { Length: > 0 })
        {
            ServiceHealth.Issue("homelab.link", "could not link to " + url + ": " + err);
            return err;
        }
        ServiceHealth.Ok("homelab.link", "linked to the MCP server at " + url);
        RunLog.Write("homelab link: linked to " + url);
        return "linked to " + url;
    }
}
