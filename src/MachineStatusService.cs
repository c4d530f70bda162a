using System.Text;
using System.Text.Json;

namespace AppUpdater;

/// <summary>
/// This PC's status report on the NAS (<c>status.json</c>): which apps it has installed and at
/// which version, read by Machine Manager. Also the one rule that turns a host name into the
/// folder name every <c>_machines\&lt;host&gt;</c> path uses.
/// </summary>
public static class MachineStatusService
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// A host name as one path segment: upper-case, with anything a folder name cannot hold
    /// (separators, wildcards, control characters, spaces) turned into '_'. Never empty, never
    /// "." or "..".
    /// </summary>
    public static string SafeHostname(string host)
    {
        // Upper-case because the NAS folders are keyed by the NetBIOS name, which Windows
        // reports upper-case, while a Linux share compares names case-sensitively.
        var b = new StringBuilder();
        foreach (char c in (host ?? "").Trim())
            b.Append(char.IsLetterOrDigit(c) || c is '-' or '_' or '.' ? char.ToUpperInvariant(c) : '_');
        // Leading and trailing dots go, so the name can never step out of _machines.
        string safe = b.ToString().Trim('.');
        return safe.Length == 0 ? "UNKNOWN" : safe;
    }

    /// <summary>
    /// Writes this PC's <c>status.json</c> where <see cref="NasLayout.NewestStatusFile"/> looks:
    /// the flat <c>&lt;nasRoot&gt;\_machines\&lt;PC&gt;</c> folder, or the PC's own
    /// <c>_release\_machines\&lt;PC&gt;</c> once it is on the v2 layout. Only installed apps are
    /// listed. True when the file landed; false when the NAS is away or the write failed.
    /// Never throws.
    /// </summary>
    public static async Task<bool> WriteSnapshotAsync(string nasRoot, string releasesRoot, List<AppStatus> statuses)
    {
        // releasesRoot is the feed the statuses were loaded from; each status already says
        // whether its exe is there and which version it has, so the report needs nothing more.
        try
        {
            if (string.IsNullOrEmpty(nasRoot) || !await RemoteReleasesService.IsReachableAsync(nasRoot)) return false;
            string pc = SafeHostname(Environment.MachineName);
            // v2 writes into the PC's own feed, the folder AccessTest calls "its own status
            // folder"; the flat _releases share is read-only for a PC then.
            string dir = NasLayout.IsMigrated(nasRoot, Environment.MachineName)
                ? Path.Combine(NasLayout.NewPcReleaseRoot(nasRoot, NasLayout.MachineShare(nasRoot, Environment.MachineName)),
                               "_machines", pc)
                : Path.Combine(nasRoot, "_machines", pc);
            var snapshot = new MachineStatusSnapshot
            {
                LastUpdatedUtc = DateTime.UtcNow,
                // An id in Apps means "installed" to the reader, so a missing exe is left out.
                Apps = statuses.Where(s => !s.LiveExeMissing)
                               .Select(s => new MachineStatusSnapshot.InstalledApp { Id = s.Entry.Id, InstalledVersion = s.InstalledVersion })
                               .ToList(),
            };
            // Temp file plus rename: Machine Manager may read it while this PC rewrites it.
            AtomicFile.WriteAllText(Path.Combine(dir, "status.json"), JsonSerializer.Serialize(snapshot, Json));
            return true;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("machine status not written: " + ex.Message);
            return false;
        }
    }
}
