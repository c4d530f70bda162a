using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;

namespace AppUpdater;

/// <summary>
/// Remote Desktop App's own firewall rule for its listening port.
/// From 0.3.1 the installed exe checks the port rules and can
/// re-add them elevated.
/// </summary>
public static class RemoteDesktopFirewall
{
    private static readonly Version FirstWithFlags = new(0, 3, 1);
    private const int CheckTimeoutMs = 60000;
    private const int SetupTimeoutMs = 120000;
    private const int ErrorCancelled = 1223;

    /// <summary>Applies to the remote desktop app itself (the rose
    /// variant included), from the first build with the flags.</summary>
    public static bool Applies(AppEntry entry, string version)
    {
        var isApp = entry.Id is "remote-desktop-app" or "remote-desktop-app-rose";
        var v = VersionUtil.TryParse(version);
        return isApp && v != null && v >= FirstWithFlags;
    }

    /// <summary>
    /// Opens the live exe for an elevated repair run ONLY if it's the
    /// build we published (SHA-256 of the open handle): a replaced exe
    /// must not be the thing started as administrator.
    /// </summary>
    internal static FileStream? OpenVerifiedForElevation(string path, string? expectedSha256,
        out string reason)
    {
        reason = "";
        if (string.IsNullOrWhiteSpace(expectedSha256))
        {
            reason = "no published SHA-256 to check the program against";
            return null;
        }

        FileStream? s = null;
        try
        {
            s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            var hex = Convert.ToHexString(SHA256.HashData(s));
            if (string.Equals(hex, expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase))
                return s;
            reason = "the program on disk does not match its published SHA-256";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            reason = "the program could not be read to check it: " + ex.Message;
        }

        s?.Dispose();
        return null;
    }

    /// <summary>
    /// Called right after an install (admin mode): if the port is not
    /// reachable, try to set it up elevated. A cancelled prompt or a
    /// failed run never fails the install.
    /// </summary>
    public static void EnsureAfterInstall(AppEntry entry, string installedVersion, string livePath,
        bool allowElevation, string? expectedSha256 = null)
    {
        if (!Applies(entry, installedVersion) || !File.Exists(livePath))
            return;

        var name = entry.Name ?? entry.Id;
        try
        {
            var needed = Run(livePath, "--check-firewall", elevated: false, CheckTimeoutMs);
            if (needed != 1)
            {
                if (needed != 0) UpdateService.LogInstallNote(name, $"firewall check returned {Describe(needed)}");
                return;
            }

            // Needed: only ever elevate the exact build we published.
            if (!allowElevation)
            {
                UpdateService.LogInstallNote(name,
                    "firewall: port not open yet (no one to approve admin here; Host tab button covers it)");
                return;
            }
            using var verified = OpenVerifiedForElevation(livePath, expectedSha256, out var why);
            if (verified == null)
            {
                UpdateService.LogInstallNote(name, $"firewall: not elevated - {why}");
                return;
            }

            var setup = Run(livePath, "--setup-firewall", elevated: true, SetupTimeoutMs);
            var check = Run(livePath, "--check-firewall", elevated: false, CheckTimeoutMs);
            UpdateService.LogInstallNote(name, $"firewall setup returned {Describe(setup)}, check now {Describe(check)}");
        }
        catch (Win32Exception w) when (w.NativeErrorCode == ErrorCancelled)
        {
            UpdateService.LogInstallNote(name, "firewall: administrator prompt cancelled, port not opened");
        }
        catch (Exception ex)
        {
            UpdateService.LogInstallNote(name, "firewall: " + ex.Message);
        }
    }

    /// <summary>The child's exit code; null when it doesn't finish in
    /// time.</summary>
    private static int? Run(string exe, string flag, bool elevated, int timeoutMs)
    {
        var psi = new ProcessStartInfo(exe)
        {
            Arguments = flag,
            WorkingDirectory = Path.GetDirectoryName(exe),
            UseShellExecute = elevated,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
        };
        if (elevated) psi.Verb = "runas";
        using var p = Process.Start(psi) ?? throw new InvalidOperationException("could not start " + flag);
        if (p.WaitForExit(timeoutMs)) return p.ExitCode;
        try { p.Kill(entireProcessTree: true); }
        catch (Exception ex) { Console.Error.WriteLine("firewall " + flag + " not killed: " + ex.Message); }
        return null;
    }

    private static string Describe(int? code) => code switch
    {
        0 => "0 (ok)",
        1 => "1 (setup needed)",
        2 => "2 (unsupported/error)",
        null => "timeout",
        _ => code.ToString()!,
    };
}
