using System.Net.Sockets;
using System.Security;

namespace AppUpdater;

/// <summary>
/// Finds which address of the Pi-hole host answers on port 80 right now, the LAN address
/// first, then the Tailscale one.
/// </summary>
public static class PiHoleLink
{
    /// <summary>The host's LAN and Tailscale addresses.</summary>
    private static readonly string[] Hosts = Environment.GetEnvironmentVariable("APPUPDATER_PIHOLE_HOSTS")?.Split(',') ?? ["192.168.1.109", "100.90.36.83"];

    public static async Task<string?> FindReachableHostAsync()
    {
        foreach (var host in Hosts)
        {
            try
            {
                // Each address gets 1.5 seconds, so a full miss costs at most about 3 seconds.
                using var cts = new CancellationTokenSource(1500);
                using var tcp = new TcpClient();
                // A completed connect is the whole test; disposing the client closes it at once.
                await tcp.ConnectAsync(host, 80, cts.Token);
                return host;
            }
            catch
            {
                // unreachable — try the next address
            }
        }
        // Null means neither address answered on port 80.
        return null;
    }

}
