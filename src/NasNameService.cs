using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AppUpdater;

/// <summary>
/// The NAS's name, checked for real. On the home network Windows must be able to look up the NAS
/// by name; when it cannot, this offers a hosts-file repair or switching Tailscale DNS on, and
/// watches that the switch does not cost this PC its access to the NAS share or its /logs.
/// </summary>
public static class NasNameService
{
    public const string NasName = "NorriTo";
    public static readonly string LanIp = Environment.GetEnvironmentVariable("APPUPDATER_NAS_LAN_IP") ?? "192.168.1.241";
    /// <summary>
    /// This cap is per name looked up, not per check.
    /// </summary>
    private static readonly TimeSpan ResolveCap = TimeSpan.FromSeconds(5);
    /// <summary>
    /// The Win32 error code that Process.Start raises when the elevation prompt is declined.
    /// </summary>
    private const int ErrCancelled = 1223;

    /// <summary>Test seams: name resolution, LAN port, elevated run, access probe, busy check.</summary>
    internal static Func<string, bool> ResolveForTest;
    internal static Func<bool> LanReachableForTest;
    internal static Func<string, int> ElevatedForTest;
    internal static Func<(bool nas, bool logs)> ProbeForTest;
    public static Func<bool> BusyCheck;

    /// <summary>The NAS's fixed Tailscale address.</summary>
    private static readonly string TailscaleNasIp = Environment.GetEnvironmentVariable("APPUPDATER_NAS_TAILNET_IP") ?? "100.81.198.103";

    /// <summary>The script's exit code when the access test failed after the switch-on and it switched itself back off.</summary>
    private const int ExitRolledBack = 3;

    /// <summary>Test seams for the DNS fail-safe: internet reachability, Tailscale DNS state, plain switch-off, resolver probe.</summary>
    internal static Func<bool> InternetForTest;
    internal static Func<bool> DnsOnForTest;
    internal static Func<int> PlainOffForTest;
    internal static Func<string, bool> ResolverProbeForTest;

    /// <summary>Whether the checks apply: not under a releases-root override and not simulating being away.</summary>
    public static bool Applies() => MainForm.ReleasesRootOverride == null && !RemoteReleasesService.SimulateAway;

    private static bool CanResolve(string name)
    {
        if (ResolveForTest != null) return ResolveForTest(name);
        try
        {
            // Dns.GetHostAddresses has no timeout of its own. The wait caps it at ResolveCap, and
            // a lookup still running after that is left to finish unobserved.
            var t = Task.Run(() => Dns.GetHostAddresses(name).Length > 0); // a real name: the OS lookup has one whole-call deadline
            // A timeout, an empty answer or a lookup that throws all count as "cannot resolve".
            return t.Wait(ResolveCap) && t.Result;
        }
        catch { return false; }
    }

    private static bool LanReachable()
    {
        if (LanReachableForTest != null) return LanReachableForTest();
        try
        {
            using var c = new TcpClient();
            // Both must hold: the connect finished within 2 s, and the socket reports connected.
            return c.ConnectAsync(LanIp, 445).Observed().Wait(2000) && c.Connected;
        }
        catch { return false; }
    }

    /// <summary>
    /// BROKEN is claimed only after BOTH: we are on the home network and the NAS answers where Windows
    /// looks, AND the lookup really fails. A person away from home is a different network with the
    /// same LAN address, and answering "repair this PC" there would be the tool lying.
    /// </summary>
    public static NasNameState Check()
    {
        // The order matters: a failed lookup is judged only once the NAS has answered on the LAN
        // address.
        if (!LanReachable()) return NasNameState.NotOnHomeNetwork; // not home: resolution failing proves nothing
        if (!CanResolve(NasName)) return NasNameState.Broken;
        return NasNameState.Fine;
    }

    /// <summary>Check and keep the result in the shared service health.</summary>
    public static NasNameState CheckAndRecord()
    {
        try
        {
            var s = Check();
            switch (s)
            {
                case NasNameState.Fine:
                    ServiceHealth.Ok("nas.name", $"{NasName} resolves");
                    break;
                case NasNameState.NotOnHomeNetwork:
                    // Away from home the record is removed rather than set, so neither "ok" nor
                    // "issue" lingers from the last network.
                    ServiceHealth.Remove("nas.name");
                    break;
                default:
                    ServiceHealth.Issue("nas.name", $"Windows cannot look up {NasName} (the NAS itself answers) - press Fix NAS name lookup");
                    Log($"check: Windows cannot resolve {NasName} but {LanIp}:445 answers");
                    break;
            }
            return s;
        }
        catch (Exception ex)
        {
            Log("check failed: " + ex.Message);
            // A check that throws reports Fine, so no repair is offered and the health record
            // stays as it was.
            return NasNameState.Fine;
        }
    }

    /// <summary>A value for a single-quoted PowerShell string: an embedded quote is doubled.</summary>
    private static string PsQuoted(string value) => value?.Replace("'", "''");

    /// <summary>
    /// The one hosts line, corrected: an existing line for the NAS name is removed whatever it pointed at,
    /// the hosts file is backed up first, the LAN address is written and the DNS cache is cleared.
    /// Carried to the elevated copy by -EncodedCommand.
    /// </summary>
    internal static string HostsScript(string hostsPath) => $@"
$ErrorActionPreference = 'Stop'
$h = '{PsQuoted(hostsPath)}'
if (Test-Path $h) {{ Copy-Item $h ($h + '.bak-obbetec-' + (Get-Date -Format yyyyMMdd-HHmmss)) }}
$keep = @(); if (Test-Path $h) {{ $keep = @(Get-Content $h | Where-Object {{ $_ -notmatch '^\s*[^#\s]+\s+(\S+\s+)*(?i:{NasName})(\s|$)' }}) }}
Set-Content -Path $h -Value ($keep + '{LanIp} {NasName}') -Encoding ASCII
ipconfig /flushdns | Out-Null
";

    private static string HostsPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "drivers", "etc", "hosts");

    /// <summary>One elevation prompt for the whole repair.</summary>
    private static int RunElevated(string script)
    {
        if (ElevatedForTest != null) return ElevatedForTest(script);
        // -EncodedCommand expects Base64 of UTF-16LE text, which is what Encoding.Unicode
        // produces.
        var enc = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
        // Verb "runas" needs UseShellExecute = true, so the elevated script's output cannot be
        // redirected. Only its exit code comes back.
        var psi = new ProcessStartInfo(SelfUpdateService.PowerShellPath,
            "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + enc)
        { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
        try
        {
            // Process.Start can return null, and that is turned into an exception here.
            using var p = Process.Start(psi) ?? throw new InvalidOperationException("could not start PowerShell");
            // Exit codes -1 (prompt declined) and -2 (no exit within 60 s) are chosen here.
            // Callers tell them apart from the script's own codes.
            if (!p.WaitForExit(60_000))
            {
                try { p.Kill(true); } catch { }
                return -2;
            }
            return p.ExitCode;
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == ErrCancelled) { return -1; } // they said no to the prompt
    }

    /// <summary>The repair itself. Writes the health record the moment the name actually resolves.</summary>
    public static (bool ok, string message) RepairHosts()
    {
        var code = RunElevated(HostsScript(HostsPath));
        Log($"repair hosts: administrator script returned {code}");
        if (code == -1) return (false, Localization.T("NasNameTheAdministratorPromptWas"));
        if (code != 0) return (false, string.Format(Localization.T("NasNameTheHostsFileCould"), code));
        // The result is checked again with Check, which needs the LAN to answer. A PC that has
        // since left the home network reports "still fails" here.
        var fixedNow = Check() == NasNameState.Fine;
        Log("repair hosts: name now " + (fixedNow ? "resolves" : "still fails"));
        if (fixedNow)
            ServiceHealth.Ok("nas.name", $"{NasName} resolves (hosts line added)");
        if (!fixedNow)
            return (false, Localization.T("NasNameTheHostsLineWas"));
        return (true, string.Format(Localization.T("NasNameDoneNowResolvesTo"), NasName, LanIp));
    }

    /// <summary>
    /// The elevated script for Tailscale DNS switch-ON: the hosts repair first when we are on the
    /// home network, then Tailscale's own switch. At home it then checks that the NAS name still
    /// resolves; away, when the NAS was reachable over Tailscale, that it still is. If that test
    /// fails the script switches Tailscale DNS back off and exits with 3; otherwise Tailscale's
    /// own exit code is passed on.
    /// </summary>
    internal static string TailscaleDnsScript(string hostsPath, string exe, bool onHomeNetwork, bool awayNasReachable = false)
    {
        // HostsScript begins with its own ErrorActionPreference line. The away branch has to set
        // it itself.
        var pre = onHomeNetwork ? HostsScript(hostsPath) : "$ErrorActionPreference = 'Stop'\n";
        // A failing tailscale call ends the script with its own exit code, before any access test.
        // At home the hosts repair has already run by then.
        var script = pre + $"& '{PsQuoted(exe)}' set --accept-dns=true\nif ($LASTEXITCODE -ne 0) {{ exit $LASTEXITCODE }}\n";
        // After a three-second pause the script looks the NAS name up. If the lookup fails,
        // Tailscale DNS is switched back off and the exit code is 3. Any hosts line written
        // earlier in the script stays in place.
        if (onHomeNetwork)
            script += $"Start-Sleep -Seconds 3\ntry {{ [void][System.Net.Dns]::GetHostAddresses('{NasName}') }} catch {{ & '{PsQuoted(exe)}' set --accept-dns=false; exit {ExitRolledBack} }}\n";
        else if (awayNasReachable)
            script += $"Start-Sleep -Seconds 3\n$ok = $false\ntry {{ $c = New-Object System.Net.Sockets.TcpClient; $ok = $c.ConnectAsync('{TailscaleNasIp}', 445).Wait(4000) -and $c.Connected }} catch {{ }}\nif (-not $ok) {{ & '{PsQuoted(exe)}' set --accept-dns=false; exit {ExitRolledBack} }}\n";
        return script;
    }

    /// <summary>Switch Tailscale DNS off and clear the DNS cache; Tailscale's own exit code is passed on.</summary>
    internal static string TailscaleDnsOffScript(string exe) =>
        $"$ErrorActionPreference = 'Stop'\n& '{PsQuoted(exe)}' set --accept-dns=false\nif ($LASTEXITCODE -ne 0) {{ exit $LASTEXITCODE }}\nipconfig /flushdns | Out-Null\n";

    /// <summary>True only when the work finished within the cap and returned true.</summary>
    private static bool WithinCap(Func<bool> work, TimeSpan cap)
    {
        try
        {
            var t = Task.Run(work);
            return t.Wait(cap) && t.Result;
        }
        catch { return false; }
    }

    internal static bool TcpOpen(string host, int port)
    {
        try
        {
            using var client = new TcpClient();
            return client.ConnectAsync(host, port).Observed().Wait(2000) && client.Connected;
        }
        catch { return false; }
    }

    /// <summary>Layer 1 of an answer: the NAS answers on its SMB port at the given address.</summary>
    private static bool NasPortOpen(string host) => TcpOpen(host, 445);

    private static readonly string[] TailnetResolvers = Environment.GetEnvironmentVariable("APPUPDATER_TAILNET_RESOLVERS")?.Split(',') ?? ["100.90.36.83", "100.81.198.103"];

    /// <summary>How many of the tailnet's DNS resolvers answer on port 53, out of how many.</summary>
    internal static (int up, int total) ResolversUp()
    {
        int up = 0;
        // Each resolver is probed over TCP on port 53 with a two-second connect cap. With two
        // resolvers that is up to about 4 s.
        foreach (var r in TailnetResolvers)
            if (ResolverProbeForTest?.Invoke(r) ?? TcpOpen(r, 53)) up++;
        return (up, TailnetResolvers.Length);
    }

    /// <summary>Some, not all: one tailnet resolver down while DNS still works is stated as such.</summary>
    internal static void RecordResolverHealth((int up, int total) r)
    {
        // Example: 2 of 2 is ok, 1 of 2 is an issue with DNS still working, and 0 of 2 is "no DNS
        // resolver answers".
        if (r.up == r.total)
            ServiceHealth.Ok("dns.resolvers", $"{r.up} of {r.total} DNS resolvers answering");
        else if (r.up > 0)
            ServiceHealth.Issue("dns.resolvers", $"{r.up} of {r.total} DNS resolvers answering - one is down, DNS still works");
        else
            ServiceHealth.Issue("dns.resolvers", "no DNS resolver answers");
    }

    /// <summary>Test seam: where the fail-safe marker is kept.</summary>
    internal static string FailSafeFileForTest;

    /// <summary>How long after the fail-safe switched Tailscale DNS off it is not offered again.</summary>
    private static readonly TimeSpan FailSafePause = TimeSpan.FromDays(3);

    private static string FailSafeFile() => FailSafeFileForTest ?? DataDir.File("tailscale-dns-failsafe.json");

    private static bool FailSafeRecently()
    {
        try
        {
            var f = FailSafeFile();
            if (f == null || !File.Exists(f)) return false;
            using var doc = JsonDocument.Parse(File.ReadAllText(f));
            // A marker older than three days, or one that cannot be read, lets the offer return.
            return doc.RootElement.TryGetProperty("utc", out var u) && u.TryGetDateTime(out var t)
                && DateTime.UtcNow - t < FailSafePause;
        }
        catch { return false; }
    }

    private static void SaveFailSafe()
    {
        try
        {
            var f = FailSafeFile();
            if (f == null) return; // no place at all: losing the marker must never cost the switch-off
            Directory.CreateDirectory(Path.GetDirectoryName(f));
            // The property name "utc" has to match what FailSafeRecently reads.
            File.WriteAllText(f, JsonSerializer.Serialize(new { utc = DateTime.UtcNow }));
        }
        catch (Exception ex) { Log("fail-safe marker not saved: " + ex.Message); }
    }

    /// <summary>A plain child process with its output drained; returns its exit code, or -1 when it failed or hung.</summary>
    private static int RunPlain(string exe, string args)
    {
        try
        {
            var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            using var p = Process.Start(psi);
            p.StandardOutput.ReadToEndAsync(); // drained, so a child that writes stays bounded; its text is never parsed here
            p.StandardError.ReadToEndAsync();
            // A child that has not exited after 10 s is killed with its process tree, and -1 sends
            // the fail-safe on to the elevated switch-off.
            if (!p.WaitForExit(10000))
            {
                try { p.Kill(true); } catch { }
                return -1;
            }
            return p.ExitCode;
        }
        catch { return -1; }
    }

    /// <summary>
    /// Counts consecutive failing fail-safe ticks and lives only as long as the process does.
    /// </summary>
    private static int _dnsFails;

    /// <summary>
    /// The fail-safe, run every supervisor minute while Tailscale DNS may be on. When internet names
    /// do not resolve while a public address is reachable, twice in a row, Tailscale DNS is switched
    /// off by itself. Returns a line for the log, or null when nothing was done.
    /// </summary>
    public static string DnsFailSafeTick()
    {
        try
        {
            if (!Applies()) return null;
            var exe = TailscaleService.ExePath() ?? (DnsOnForTest != null ? "tailscale" : null); // test seam: a fake exe the probes never actually run
            if (exe == null) return null;
            if (!(DnsOnForTest?.Invoke() ?? TailscaleDnsIsOn(exe))) { _dnsFails = 0; ServiceHealth.Remove("dns.health"); ServiceHealth.Remove("dns.resolvers"); return null; } // nothing to feed back: the banner clears with the problem, never lingers
            RecordResolverHealth(ResolversUp()); // DNS itself may still work while a resolver is down: its own banner, stated even if the fail-safe stops a step later
            // Each name is capped at ResolveCap, so this step takes at most about 10 s.
            if ((Environment.GetEnvironmentVariable("APPUPDATER_DNS_PROBE_NAMES")?.Split(',') ?? ["example.com", "microsoft.com"]).Any(CanResolve)) // any one answering answers it
            {
                _dnsFails = 0;
                ServiceHealth.Ok("dns.health", "internet names resolve with Tailscale DNS on");
                return null;
            }
            // A public address reachable over TCP 443 separates "the resolver is broken" from
            // "there is no internet at all". Without internet, failing names prove nothing about
            // Tailscale DNS.
            var outside = InternetForTest?.Invoke()
                ?? (Environment.GetEnvironmentVariable("APPUPDATER_INTERNET_PROBES")?.Split(',') ?? ["1.1.1.1", "9.9.9.9"]).Any(h => TcpOpen(h, 443));
            if (!outside) { _dnsFails = 0; return null; }
            // one failure can be a slow resolver: only two consecutive failures switch the setting off
            if (++_dnsFails < 2) return null;
            // Reset before the switch-off, so a switch-off that fails needs two more failing ticks
            // before it is tried again.
            _dnsFails = 0;
            var off = PlainOffForTest?.Invoke() ?? RunPlain(exe, "set --accept-dns=false");
            // The plain call comes first so that no prompt appears when none is needed. An
            // elevated attempt that is declined returns -1, which still counts as not switched
            // off.
            if (off != 0) off = RunElevated(TailscaleDnsOffScript(exe)); // the plain switch-off failed: elevated
            Log($"dns fail-safe: internet names did not resolve with Tailscale DNS on; switched off, code {off}");
            if (off != 0)
            {
                // the switch-off failed, so the setting is still on and a banner REPORTING it is a fact, not a prediction
                ServiceHealth.Issue("dns.health", $"internet names do not resolve and Tailscale DNS could not be switched off (code {off})");
                return string.Format(Localization.T("NasNameTailscaleDNSWasNot"), off);
            }
            // The setting is already off, so the watchdog marker goes. The fail-safe marker keeps
            // the offer away for three days.
            ClearChange();
            SaveFailSafe();
            ServiceHealth.Issue("dns.health", "Tailscale DNS was switched off: its resolver stopped answering");
            return Localization.T("NasNameTailscaleDNSFailSafe");
        }
        catch (Exception ex) { Log("dns fail-safe failed: " + ex.Message); return null; }
    }

    /// <summary>
    /// Whether THIS PC can reach the NAS share and its /logs, each under its own cap, so a NAS that
    /// is asleep cannot hold the caller.
    /// </summary>
    internal static (bool nasOk, bool logsOk) AccessProbe()
    {
        if (ProbeForTest != null) return ProbeForTest();
        var nas = false; var logs = false;
        try
        {
            RemoteReleasesService.TryReResolveNasShareRoot(true);
            // the same path the feed resolution uses, so the probe asks about the feed the updater will really read
            var root = RemoteReleasesService.NasReleasesRoot;
            // With no per-machine release root, the shared root is probed instead.
            var feed = NasLayout.OwnReleaseRoot(root, Environment.MachineName) ?? root;
            // Each probe has its own six-second cap. A probe that runs out counts as no access,
            // even though its work keeps running.
            nas = WithinCap(() => File.Exists(Path.Combine(feed, "manifest.json")), TimeSpan.FromSeconds(6));
            logs = WithinCap(() =>
            {
                var dir = AppLogCollector.AppDir(root, "appupdater"); // the exact folder an upload writes into
                Directory.CreateDirectory(dir);
                // The random eight-character suffix keeps two probes from ever using the same
                // file.
                var probe = Path.Combine(dir, ".dnscheck-" + Guid.NewGuid().ToString("N")[..8]);
                // Writing and then deleting proves write access to the upload folder, not just
                // that it can be listed.
                File.WriteAllText(probe, "x");
                File.Delete(probe);
                return true;
            },
            TimeSpan.FromSeconds(6));
        }
        catch (Exception ex) { Log("access probe failed: " + ex.Message); }
        // An exception before or between the probes leaves the remaining results false.
        return (nas, logs);
    }

    /// <summary>True when something that WAS reachable before the change is not now. A share or /logs that was already down proves nothing.</summary>
    internal static bool LostAccess((bool nasOk, bool logsOk) before, (bool nasOk, bool logsOk) after) =>
        (before.nasOk && !after.nasOk) || (before.logsOk && !after.logsOk);

    internal static string ChangeFileForTest;
    private static string ChangeFile() => ChangeFileForTest ?? DataDir.File("tailscale-dns-change.json");

    private static void SaveChange((bool nas, bool logs) before)
    {
        try
        {
            var f = ChangeFile();
            if (f == null) return;
            Directory.CreateDirectory(Path.GetDirectoryName(f));
            File.WriteAllText(f, JsonSerializer.Serialize(new { utc = DateTime.UtcNow, nasOk = before.nas, logsOk = before.logs }));
        }
        catch (Exception ex) { Log("change marker not saved: " + ex.Message); }
    }

    private static void ClearChange()
    {
        try
        {
            var f = ChangeFile();
            if (f != null && File.Exists(f)) File.Delete(f);
        }
        catch (Exception ex) { Log("change marker not removed: " + ex.Message); }
    }

    private static (DateTime utc, bool nas, bool logs)? ReadChange()
    {
        try
        {
            var f = ChangeFile();
            if (f == null || !File.Exists(f)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(f));
            var r = doc.RootElement;
            // A marker with a missing or mistyped property counts as no marker.
            return (r.GetProperty("utc").GetDateTime(), r.GetProperty("nasOk").GetBoolean(), r.GetProperty("logsOk").GetBoolean());
        }
        catch { return null; }
    }

    /// <summary>
    /// Switch Tailscale DNS back OFF when access that worked before the switch-on has since gone -
    /// the NAS share or /logs unreachable while the NAS itself still answers. Gives up 24 hours
    /// after the switch-on: past that the setting is the person's choice to keep.
    /// </summary>
    public static string RevertIfBroken()
    {
        try
        {
            if (!(Applies() && ReadChange() is var marker && marker.HasValue)) return null;
            // The watchdog acts only within 24 hours of the switch-on. After that the marker is
            // removed and the setting left alone.
            if (DateTime.UtcNow - marker.Value.utc > TimeSpan.FromHours(24)) { ClearChange(); return null; }
            // Layer 1: when the NAS answers on port 445 at neither its LAN nor its Tailscale
            // address, it is asleep or off, and a failed access probe would prove nothing about
            // DNS. The marker is kept, so the next run checks again.
            if (ProbeForTest == null && !NasPortOpen(LanIp) && !NasPortOpen(TailscaleNasIp)) return null; // layer 1
            var before = (marker.Value.nas, marker.Value.logs);
            if (!LostAccess(before, AccessProbe())) return null;
            var exe = TailscaleService.ExePath();
            if (exe == null) return null;
            var r = RunElevated(TailscaleDnsOffScript(exe));
            Log($"watchdog: NAS or logs lost after Tailscale DNS on; switched off, administrator script returned {r}");
            // The marker is kept when the switch-off fails, so the next run tries again.
            if (r != 0) return string.Format(Localization.T("NasNameTailscaleDNSWasNot"), r);
            ClearChange();
            return Localization.T("NasNameTailscaleDNSAutoReverted");
        }
        catch (Exception ex) { Log("watchdog failed: " + ex.Message); return null; }
    }

    /// <summary>The undo: Tailscale DNS back OFF, whatever the person had before. Clears the watchdog's marker too.</summary>
    public static (bool ok, string message) DisableTailscaleDns()
    {
        var exe = TailscaleService.ExePath();
        if (exe == null) return (false, Localization.T("NasNameTailscaleIsNotInstalled"));
        var code = RunElevated(TailscaleDnsOffScript(exe));
        Log($"tailscale dns off (undo): administrator script returned {code}");
        if (code == -1) return (false, Localization.T("NasNameTheAdministratorPromptWas"));
        if (code != 0) return (false, string.Format(Localization.T("NasNameTailscaleDNSWasNot"), code));
        ClearChange();
        return (true, Localization.T("NasNameTailscaleDNSUndone"));
    }

    /// <summary>
    /// Whether Tailscale DNS (CorpDNS) is ON, read from 'tailscale debug prefs'. Only a POSITIVE off
    /// counts: prefs unreadable or the check taking too long all count as "on", so a flaky read can
    /// never lead to a switch-off the person did not ask for.
    /// </summary>
    private static bool TailscaleDnsIsOn(string exe)
    {
        try
        {
            var psi = new ProcessStartInfo(exe, "debug prefs") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            using var p = Process.Start(psi);
            var outTask = p.StandardOutput.ReadToEndAsync();
            p.StandardError.ReadToEndAsync().Observed(); // drained, never parsed; observed so a fault in it can never become an unobserved task
            if (!p.WaitForExit(5000)) // a hung read counts as "on"
            {
                try { p.Kill(true); } catch { }
                return true;
            }
            // The process has exited, but its output may still be in flight. Reading it gets two
            // more seconds, and if that runs out the answer is "on".
            if (!outTask.Wait(2000)) return true;
            // Only an explicit "CorpDNS": false in the prefs output counts as off. A missing key
            // or a changed format reads as on.
            return !Regex.IsMatch(outTask.Result, "\\\"CorpDNS\\\"\\s*:\\s*false");
        }
        catch { return true; }
    }

    /// <summary>
    /// The switch itself: measure access first, switch on (with the hosts repair at home), and switch
    /// straight back off when the script rolled back or access that worked before is now lost.
    /// </summary>
    public static (bool ok, string message) EnableTailscaleDns()
    {
        var exe = TailscaleService.ExePath();
        if (exe == null) return (false, Localization.T("NasNameTailscaleIsNotInstalled"));
        var atHome = LanReachable();
        // The baseline is measured before the script runs. LostAccess compares against it, and
        // SaveChange stores it for the watchdog.
        var before = AccessProbe();
        // The Tailscale address is probed only when away. At home the script tests the NAS by name
        // instead.
        var awayNas = !atHome && NasPortOpen(TailscaleNasIp);
        var code = RunElevated(TailscaleDnsScript(HostsPath, exe, atHome, awayNas));
        Log($"tailscale dns on: administrator script returned {code} (home network: {atHome}, before: nas {before.nasOk} logs {before.logsOk})");
        if (code == -1) return (false, Localization.T("NasNameTheAdministratorPromptWas"));
        // Code 3 means the script already switched itself back off, so no second switch-off is run
        // here.
        if (code == ExitRolledBack)
            return (false, string.Format(Localization.T("NasNameTailscaleDNSRolledBack"), NasName));
        if (code != 0)
            return (false, string.Format(Localization.T("NasNameTailscaleDNSWasNot"), code));
        var after = AccessProbe();
        Log($"tailscale dns on: after: nas {after.nasOk} logs {after.logsOk}");
        if (LostAccess(before, after)) // the guaranteed fallback: never leave a PC cut off from our own data/logs
        {
            var backOff = RunElevated(TailscaleDnsOffScript(exe));
            Log($"tailscale dns on: access lost, switched back off (administrator script returned {backOff})");
            // A failed switch-off leaves DNS on: the marker lets the watchdog try again.
            if (backOff != 0) { SaveChange(before); return (false, string.Format(Localization.T("NasNameTailscaleDNSStillOn"), NasName, backOff)); }
            return (false, string.Format(Localization.T("NasNameTailscaleDNSAccessLost"), NasName));
        }
        // The marker is written only after the access check has passed. From then on the watchdog
        // compares against this baseline for 24 hours.
        SaveChange(before);
        if (atHome) ServiceHealth.Ok("nas.name", $"{NasName} resolves (Tailscale DNS on)"); // atHome means no away-route was used: the NAS was reached by name
        return (true, string.Format(Localization.T("NasNameDoneTailscaleDnsOn"), NasName));
    }

    /// <summary>Ask, then switch Tailscale DNS on off the GUI thread.</summary>
    public static async Task<string> RunTailscaleDnsOfferAsync(IWin32Window owner)
    {
        if (MessageBox.Show(owner, TailscaleDnsQuestion(), Localization.T("NasNameTailscaleDNSTitle"),
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            Log("tailscale dns offer: person declined");
            return Localization.T("NasNameNothingWasChanged");
        }
        // Busy is checked only after the person said yes, and then nothing is changed.
        if (BusyCheck?.Invoke() ?? false) return Localization.T("NasNameBusyTryLater");
        // The switch can block for minutes, between the elevated script, its 60 s cap and the
        // probes, so it runs off the GUI thread.
        return (await Task.Run(EnableTailscaleDns)).message;
    }

    /// <summary>Check, offer, repair - the whole guided fix for one PC.</summary>
    public static async Task<string> RunGuidedAsync(IWin32Window owner)
    {
        var title = Localization.T("NasNameFixNASNameLookup");
        // The check can block for several seconds between the port connect and the lookup, so it
        // runs off the GUI thread too.
        var state = await Task.Run(CheckAndRecord);
        if (state == NasNameState.Fine)
        {
            // Already fine: the undo is offered only when a change record says Tailscale DNS was switched on here.
            if (ReadChange() != null && MessageBox.Show(owner, Localization.T("NasNameUndoTailscaleQuestion"),
                    title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                return (await Task.Run(DisableTailscaleDns)).message;
            return string.Format(Localization.T("NasNameResolvesNormallyOnThis"), NasName);
        }
        if (state == NasNameState.NotOnHomeNetwork)
            return string.Format(Localization.T("NasNameThisPCDoesNot"), LanIp); // never "repair": the NAS does not answer on this network
        if (MessageBox.Show(owner, ExplainQuestion(), title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            Log("repair: person declined");
            return Localization.T("NasNameNothingWasChanged");
        }
        return (await Task.Run(RepairHosts)).message;
    }

    /// <summary>Exactly what the repair changes, stated once up front.</summary>
    public static string ExplainQuestion() =>
        string.Format(Localization.T("NasNameWindowsCannotLookUp"), NasName, LanIp);

    /// <summary>The question asked before switching Tailscale DNS on.</summary>
    public static string TailscaleDnsQuestion() =>
        Localization.T("NasNameUseTheTailnetAd");

    /// <summary>Ask at most once per day, so a standing bad lookup is a notice not a harassment.</summary>
    private static readonly TimeSpan AskEvery = TimeSpan.FromHours(24);

    private static string AskedFile() =>
        DataDir.File("nas-name-asked.json");

    private static bool AskedRecently()
    {
        try
        {
            var f = AskedFile();
            if (f == null || !File.Exists(f)) return false;
            using var doc = JsonDocument.Parse(File.ReadAllText(f));
            return doc.RootElement.TryGetProperty("utc", out var u) && u.TryGetDateTime(out var t)
                && DateTime.UtcNow - t < AskEvery;
        }
        catch { return false; }
    }

    private static void MarkAsked()
    {
        try
        {
            var f = AskedFile();
            if (f == null) return;
            Directory.CreateDirectory(Path.GetDirectoryName(f));
            File.WriteAllText(f, JsonSerializer.Serialize(new { utc = DateTime.UtcNow }));
        }
        catch (Exception ex) { Log("asked-marker not saved: " + ex.Message); }
    }

    /// <summary>
    /// True when the NAS name is broken on the home network and the person has not been asked
    /// within the last day; the ask is recorded.
    /// </summary>
    public static bool ShouldOfferAtStartup()
    {
        if (!Applies()) return false;
        // The check runs and is recorded even when the person was asked recently, so the health
        // record stays current.
        if (CheckAndRecord() != NasNameState.Broken || AskedRecently()) return false;
        // The ask is marked before the question is shown, so a declined or closed dialog also
        // counts as asked.
        MarkAsked();
        return true;
    }

    /// <summary>The marker for the once-a-day Tailscale DNS offer.</summary>
    private static string DnsAskedFile() =>
        DataDir.File("tailscale-dns-asked.json");

    private static bool DnsAskedRecently()
    {
        try
        {
            var f = DnsAskedFile();
            if (f == null || !File.Exists(f)) return false;
            using var doc = JsonDocument.Parse(File.ReadAllText(f));
            return doc.RootElement.TryGetProperty("utc", out var u) && u.TryGetDateTime(out var t)
                && DateTime.UtcNow - t < AskEvery;
        }
        catch { return false; }
    }

    private static void MarkDnsAsked()
    {
        try
        {
            var f = DnsAskedFile();
            if (f == null) return;
            Directory.CreateDirectory(Path.GetDirectoryName(f));
            File.WriteAllText(f, JsonSerializer.Serialize(new { utc = DateTime.UtcNow }));
        }
        catch (Exception ex) { Log("dns asked-marker not saved: " + ex.Message); }
    }

    public static bool ShouldOfferTailscaleDns()
    {
        if (!Applies()) return false;
        var exe = TailscaleService.ExePath();
        // The cheap local checks come first. The resolver and access probes that follow can take
        // several seconds each.
        if (exe == null || TailscaleDnsIsOn(exe) || DnsAskedRecently()) return false;
        // A null BusyCheck counts as not busy.
        if (BusyCheck?.Invoke() ?? false) return false; // busy: the offer happens at the next login instead
        var resolvers = ResolversUp(); // nothing to offer if none of the tailnet's resolvers answer
        if (FailSafeRecently() || resolvers.up == 0)
        {
            Log("tailscale dns offer skipped: fail-safe ran lately or no tailnet resolver answers");
            return false; // a just-switched-off setting is not a recommendation
        }
        var access = AccessProbe();
        // Both the share and /logs must work, or LostAccess would have nothing to detect after the
        // switch.
        if (!access.nasOk || !access.logsOk) // never switch without a working baseline to compare against
        {
            Log($"tailscale dns offer skipped: nas {access.nasOk} logs {access.logsOk}");
            return false;
        }
        MarkDnsAsked();
        return true;
    }

    /// <summary>
    /// Timestamped diagnostics next to the exe: every decision the next reader has to judge from
    /// (what the probe saw, what the script said) lands here.
    /// </summary>
    internal static void Log(string line)
    {
        try
        {
            // Environment.ProcessPath can be null, and then the app's base directory is used.
            var dir = Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;
            File.AppendAllText(Path.Combine(dir, "AppUpdater-nasname.log"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {Environment.MachineName}  {line}{Environment.NewLine}");
        }
        catch (Exception ex) { Console.Error.WriteLine("nasname log not written: " + ex.Message); }
    }
}
