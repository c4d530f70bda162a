using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace AppUpdater;

// Keeps the MCP server running on the PC that holds its scheduled task.
//   * Status is whether something answers on the configured port on this machine.
//   * When the task exists and nothing is listening, the beat starts it - throttled and
//     single-flight, so two checks cannot start two servers.
//   * The restart button ends the task, kills what holds the port, waits for the port to
//     be released and runs the task again.
//   * From another machine the restart cannot be pushed directly, so a request file is
//     left on the NAS; the host picks it up and acts on it.
//
// PowerShell goes through -EncodedCommand so the script reaches it unchanged.
public static class McpHostService
{
    /// <summary>
    /// Existence of a scheduled task with this exact name is what makes a machine the host, both
    /// here and in the schtasks calls below.
    /// </summary>
    public const string TaskName = "Homelab MCP Server";

    private static bool? _isHost;
    private static readonly TimeSpan AutoStartCooldown = TimeSpan.FromMinutes(2);
    private static DateTime _lastAutoStartUtc = DateTime.MinValue;
    private static DateTime _isHostCheckedUtc = DateTime.MinValue;
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// True when this PC has the task - it can start and restart the server.
    /// A positive answer is kept for good.
    public static bool IsHost
    {
        get
        {
            if (_isHost == true) return true;
            // A false answer is re-checked every 10 minutes: the task may only appear after
            // Setup has run on this box.
            if (_isHost == false && DateTime.UtcNow - _isHostCheckedUtc < TimeSpan.FromMinutes(10)) return false;
            // Only exit code 0 from the query counts as "task exists". A failure to run schtasks
            // at all (-1) also reads as "not a host".
            _isHost = Run("schtasks.exe", $"/query /tn \"{TaskName}\"", 10_000).code == 0;
            _isHostCheckedUtc = DateTime.UtcNow;
            return _isHost.Value;
        }
    }

    // The configured port - from the same URL the portal uses; 8000 when none is given.
    private static int Port
    {
        get
        {
            // An unparsable URL, or one whose scheme has no default port (Port -1), falls back to
            // 8000.
            return Uri.TryCreate(McpService.UrlOrDefault, UriKind.Absolute, out var u) && u.Port > 0 ? u.Port : 8000;
        }
    }

    /// Blocking TCP probe of the MCP port on this machine.
    public static bool IsListening()
    {
        try
        {
            using var c = new TcpClient();
            // A refused connection faults the task, so Wait throws and the catch gives false. No
            // answer within 1.5 s also gives false.
            return TaskObserve.Observed(c.ConnectAsync("127.0.0.1", Port)).Wait(1500) && c.Connected;
        }
        catch { return false; }
    }

    /// Beat path. Only a real host acts. Shares the button's gate: a beat that fires while
    /// a restart is mid-flight must not see "nothing listening" and start a second server.
    /// A skipped beat is caught next lap.
    public static async Task EnsureRunningAsync()
    {
        if (!IsHost) return;
        // Zero timeout: if a start or restart holds the gate, this beat returns at once instead of
        // queueing behind it.
        if (!await Gate.WaitAsync(0)) return;
        try
        {
            if (await Task.Run(IsListening))
            {
                ServiceHealth.Ok("mcp.host", "running");
                return;
            }
            if (DateTime.UtcNow - _lastAutoStartUtc < AutoStartCooldown)
            {
                ServiceHealth.Issue("mcp.host", "not running; waiting before trying again");
                return;
            }
            // Stamped before the attempt, so a failed start is also throttled. The next try comes
            // at least 2 minutes later.
            _lastAutoStartUtc = DateTime.UtcNow;
            var err = await StartCoreAsync();
            if (err == null) ServiceHealth.Ok("mcp.host", "was not running - started it");
            else ServiceHealth.Broken("mcp.host", "could not start: " + err);
        }
        finally { Gate.Release(); }
    }

    /// Start button. Null = success.
    public static async Task<string?> StartAsync()
    {
        // Unlike the beat, the buttons wait their turn for the gate rather than being dropped.
        await Gate.WaitAsync();
        try
        {
            if (await Task.Run(IsListening)) return null;
            var err = await StartCoreAsync();
            if (err == null) ServiceHealth.Ok("mcp.host", "started from the status page");
            return err;
        }
        finally { Gate.Release(); }
    }

    /// Restart button. Null = success.
    public static async Task<string?> RestartAsync()
    {
        await Gate.WaitAsync();
        try
        {
            var port = Port;
            // The parent is killed only when it is python.exe under a Homelab MCP folder, so other
            // parents of port holders are left alone.
            var stop = $"schtasks.exe /end /tn '{TaskName}' | Out-Null\n" + "Get-NetTCPConnection -LocalPort " + port + " -State Listen -ErrorAction SilentlyContinue |\n" + """
  ForEach-Object {
    $p = Get-CimInstance Win32_Process -Filter "ProcessId=$($_.OwningProcess)"
    if ($p) {
      $pp = Get-CimInstance Win32_Process -Filter "ProcessId=$($p.ParentProcessId)"
      if ($pp -and $pp.Name -eq 'python.exe' -and $pp.ExecutablePath -like '*\Homelab MCP\*') { Stop-Process -Id $pp.ProcessId -Force -ErrorAction SilentlyContinue }
      Stop-Process -Id $p.ProcessId -Force -ErrorAction SilentlyContinue
    }
  }

""";
            // The script's exit code is ignored; the port check below decides whether the stop
            // worked.
            await Task.Run(() => RunPowerShell(stop, 30_000));
            // Polls up to 20 x 500 ms, about 10 s, for the port to be released.
            for (var i = 0; i < 20 && await Task.Run(IsListening); i++) await Task.Delay(500);
            if (await Task.Run(IsListening)) return $"the old server did not let go of port {port}";
            var err = await StartCoreAsync();
            if (err == null) ServiceHealth.Ok("mcp.host", "restarted from the status page");
            else ServiceHealth.Broken("mcp.host", "restart failed: " + err);
            return err;
        }
        finally { Gate.Release(); }
    }

    /// Where another machine leaves its restart request: the NAS, the one folder every
    /// machine on the LAN can reach.
    private static string RequestPath(string host) =>
        Path.Combine(RemoteReleasesService.NasReleasesRoot, SupportService.MachinesDir, MachineStatusService.SafeHostname(host), RequestFile);
    private const string RequestFile = "mcp-restart-request.json";
    private static readonly TimeSpan RequestCooldown = TimeSpan.FromMinutes(10);
    private static DateTime _lastRequestUtc = DateTime.MinValue;

    /// Status-refresh path away from the server's own PC - and ONLY away from it. On the
    /// host itself the local probe is the truth and the beat is the doer.
    public static async Task CheckFromAfarAsync()
    {
        if (IsHost || !McpService.Configured) return;
        // A Pi URL is handled by the Pi migration instead.
        if (McpPiMigration.IsPiUrl(McpService.ReadUrl())) return;
        var check = await McpService.ProbeMcpAsync();
        if (check.State != HealthState.Broken) return;
        // The stamp is set only after a successful write, so a failed attempt is retried on the
        // next refresh.
        if (DateTime.UtcNow - _lastRequestUtc < RequestCooldown) return;
        var url = McpService.ReadUrl();
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return;
        try
        {
            if (!await RemoteReleasesService.IsReachableAsync(RemoteReleasesService.NasReleasesRoot))
            {
                ServiceHealth.Issue("mcp.remote", "server unreachable, and so is the NAS - cannot ask for a restart");
                return;
            }
            // Keyed by the URL's host. The host reads the file under its own machine name, so a
            // request only reaches a host whose name matches the URL host after SafeHostname.
            var path = RequestPath(uri.Host);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Guid "N" gives 32 hex characters, which passes the host's 16-64 hex check.
            await File.WriteAllTextAsync(path, JsonSerializer.Serialize(new { from = Environment.MachineName, utc = DateTime.UtcNow, nonce = Guid.NewGuid().ToString("N"), reason = check.Detail }));
            _lastRequestUtc = DateTime.UtcNow;
            ServiceHealth.Issue("mcp.remote", $"server unreachable ({check.Detail}) - asked {uri.Host} to restart it");
        }
        catch (Exception ex) { ServiceHealth.Issue("mcp.remote", "could not leave a restart request: " + ex.Message); }
    }

    /// Host-side half of the same request. The request file is deleted once read; it is
    /// only acted on when it is recent and carries a one-time code not seen before.
    public static async Task ConsumeRestartRequestAsync()
    {
        if (!IsHost) return;
        var path = RequestPath(Environment.MachineName);
        try
        {
            if (!File.Exists(path)) return;
            var from = "another PC";
            var requestUtc = DateTime.MinValue;
            string? nonce = null;
            try
            {
                using var doc = JsonDocument.Parse(await File.ReadAllTextAsync(path));
                // Only a name of 1-64 characters replaces "another PC" in the health messages.
                if (doc.RootElement.TryGetProperty("from", out var f) && f.GetString() is { Length: > 0 and <= 64 } fs) from = fs;
                // Normalised to UTC so the age compares with UtcNow. A missing or unparsable value
                // stays MinValue and is rejected.
                if (doc.RootElement.TryGetProperty("utc", out var u) && u.TryGetDateTime(out var du)) requestUtc = du.ToUniversalTime();
                if (doc.RootElement.TryGetProperty("nonce", out var n)) nonce = n.GetString();
            }
            catch (Exception e) { Console.Error.WriteLine("mcp request unreadable: " + e.Message); }
            // Deleted before validation, so an unreadable or rejected file is not read again on
            // the next pass.
            File.Delete(path);
            var noncePath = DataDir.File("mcp-request-nonces.txt");
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try { if (noncePath != null && File.Exists(noncePath)) foreach (var n in File.ReadAllLines(noncePath)) seen.Add(n.Trim()); }
            catch (Exception e) { Console.Error.WriteLine("mcp nonces unreadable: " + e.Message); }
            if (!AcceptRestartRequest(requestUtc, nonce, DateTime.UtcNow, seen))
            {
                ServiceHealth.Issue("mcp.host", $"ignored a restart request from {from}: expired, repeated or missing its one-time code");
                return;
            }
            // nonce is non-null here because the accept check rejects null. The file keeps at most
            // 50 entries.
            try { if (noncePath != null) AtomicFile.WriteAllLines(noncePath, seen.Append(nonce!).TakeLast(50)); }
            catch (Exception e) { Console.Error.WriteLine("mcp nonces not saved: " + e.Message); }
            if (await Task.Run(IsListening)) ServiceHealth.Ok("mcp.host", $"{from} asked for a restart, but the server was running");
            else
            {
                // Clears the cooldown so the requested start is not refused as too soon. If the
                // gate is held, EnsureRunningAsync returns at once, and the report reflects
                // whatever is listening then.
                _lastAutoStartUtc = DateTime.MinValue;
                await EnsureRunningAsync();
                ServiceHealth.Report("mcp.host", IsListening() ? HealthState.Ok : HealthState.Broken, "restart requested by " + from);
            }
        }
        catch (Exception ex) { ServiceHealth.Issue("mcp.host", "restart request not handled: " + ex.Message); }
    }

    /// Internal: should a leftover restart request be acted on? A genuine one is young,
    /// and carries a nonce not seen before.
    internal static bool AcceptRestartRequest(DateTime requestUtc, string? nonce, DateTime nowUtc, ISet<string> seen)
    {
        if (nonce is null || nonce.Length is < 16 or > 64 || !nonce.All(Uri.IsHexDigit)) return false;
        if (requestUtc == DateTime.MinValue) return false;
        var age = nowUtc - requestUtc;
        // Accepted ages run from -2 to 15 minutes, allowing small clock skew. Stamped 12:00:
        // accepted at 12:14, rejected at 12:16.
        if (age > TimeSpan.FromMinutes(15) || age < TimeSpan.FromMinutes(-2)) return false;
        return !seen.Contains(nonce!);
    }

    private static async Task<string?> StartCoreAsync()
    {
        var (code, output) = await Task.Run(() => Run("schtasks.exe", $"/run /tn \"{TaskName}\"", 15_000));
        // schtasks' own text is preferred; the exit code is used only when it printed nothing.
        if (code != 0) return string.IsNullOrWhiteSpace(output) ? $"schtasks exit {code}" : output.Trim();
        // 40 polls x 500 ms = the 20 s in the message below.
        for (var i = 0; i < 40; i++)
        {
            if (await Task.Run(IsListening)) return null;
            await Task.Delay(500);
        }
        return $"the task ran but nothing opened port {Port} within 20 s";
    }

    internal static (int code, string output) RunPowerShell(string script, int timeoutMs)
    {
        const string shellPrelude = "$ProgressPreference = 'SilentlyContinue'\n";
        // EncodedCommand expects base64 of UTF-16LE, which is what Encoding.Unicode gives. The
        // prelude keeps progress records out of the output.
        var enc = Convert.ToBase64String(Encoding.Unicode.GetBytes(shellPrelude + script));
        return Run(SelfUpdateService.PowerShellPath, $"-NoProfile -NonInteractive -WindowStyle Hidden -EncodedCommand {enc}", timeoutMs);
    }

    private static (int code, string output) Run(string file, string args, int timeoutMs)
    {
        try
        {
            var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            using var p = Process.Start(psi);
            if (p == null) return (-1, "could not start " + file);
            // Both streams are read before waiting, so a full pipe buffer cannot stall the child.
            var outT = p.StandardOutput.ReadToEndAsync();
            var errT = p.StandardError.ReadToEndAsync();
            if (!p.WaitForExit(timeoutMs))
            {
                // Kill(true) ends the whole process tree, not just the direct child.
                try { p.Kill(true); } catch (Exception ex) { Console.Error.WriteLine("mcp host kill: " + ex.Message); }
                return (-1, file + " timed out");
            }
            // After exit, the streams get up to 5 s to drain. A read that did not finish counts as
            // empty.
            try { Task.WaitAll(new Task[] { errT, outT }, 5000); } catch (AggregateException) { }
            // PowerShell may write a CLIXML record to stderr; everything from its marker on is cut off.
            var error = errT.IsCompletedSuccessfully ? errT.Result : "";
            var errCut = error.IndexOf("#< CLIXML", StringComparison.Ordinal);
            if (errCut >= 0) error = error[..errCut];
            var output = outT.IsCompletedSuccessfully ? outT.Result : "";
            return (p.ExitCode, error + output);
        }
        catch (Exception ex) { return (-1, ex.Message); }
    }

}
