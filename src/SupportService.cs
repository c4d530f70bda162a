using System.Text.Json;
using System.Text.RegularExpressions;

namespace AppUpdater;

// Signed remote support. Requests travel as files on the NAS, but every command
// rides inside a request the admin signed with the admin key. A stranger who
// can write to the NAS share still cannot fire a request, because they do not
// hold the admin key.
public static class SupportService
{
    public const string MachinesDir = "_machines";
    public const string SupportDir = "support";        // inside _machines/<host>/
    public const string AdminKeyFile = "_support/admin.pub";

    // Migrated hosts live under _share/<host>/support/ (NasLayout);
    // un-migrated hosts keep the legacy _machines/<host>/support/ path.
    public static string SupportRoot(string nasRoot, string host)
    {
        // Hostnames are passed through SafeHostname before they become path segments, so every
        // support path below uses the sanitized name.
        var safe = MachineStatusService.SafeHostname(host);
        try
        {
            // If the migration check throws, the legacy path is used, so a broken share layout
            // still yields a usable folder.
            if (NasLayout.IsMigrated(nasRoot, safe))
                return Path.Combine(NasLayout.ShareDir(nasRoot, safe), SupportDir);
        }
        catch (Exception ex) { Console.Error.WriteLine($"support root {safe}: {ex.Message}"); }
        return LegacySupportRoot(nasRoot, safe);
    }
    private static string LegacySupportRoot(string nasRoot, string safeHost)
        => Path.Combine(nasRoot, MachinesDir, safeHost, SupportDir);
    private static string RequestsDir(string nasRoot, string host) => Path.Combine(SupportRoot(nasRoot, host), "requests");
    private static string ResultsDir(string nasRoot, string host) => Path.Combine(SupportRoot(nasRoot, host), "results");

    // Remembered locally what we already ran, so a slow NAS cannot replay the
    // same request next pass.
    private static string DoneDir
    {
        // With no data folder this is "", so AlreadyDone is always false and MarkDone does
        // nothing. Replay is then held back only by expiry and the per-pass id set.
        get { var r = DataDir.Root; return r == null ? "" : Path.Combine(AppProfile.StateDir(r), "support-done"); }
    }

    // The actions admin is allowed to ask for. Anything else in a request file
    // is noise to be ignored, even if it is correctly signed.
    public static readonly string[] AllowedActions = { "collect-logs", "verify", "update-all", "update", "full-reinstall", "screen-session", "sync-entitlements", "diagnose" };

    // JSON the dashboard can read. Only written while support consent is on;
    // without consent an old report is removed instead.
    public static async Task WriteReportAsync(string nasRoot, IEnumerable<AppStatus> statuses, string appUpdaterVersion)
    {
        if (!SupportConsent.IsEnabled())
        {
            try
            {
                var oldReport = Path.Combine(SupportRoot(nasRoot, Environment.MachineName), "report.json");
                // The delete waits until the NAS answers. Without consent the method always
                // returns here and never writes a report.
                if (File.Exists(oldReport) && await RemoteReleasesService.IsReachableAsync(nasRoot))
                    File.Delete(oldReport);  // never leave a stale support snapshot after the NAS returns
            }
            catch (Exception ex) { Console.Error.WriteLine($"old support report not removed: {ex.Message}"); }
            return;
        }

        try
        {
            // An unreachable NAS is skipped quietly, with no health issue recorded.
            if (!await RemoteReleasesService.IsReachableAsync(nasRoot)) return;

            var host = Environment.MachineName;
            var dir = SupportRoot(nasRoot, host);
            Directory.CreateDirectory(dir);
            var payload = new
            {
                host,
                appUpdaterVersion,
                tailscaleIp = TailscaleIp(),
                generatedUtc = DateTime.UtcNow,
                consent = true,
                // Background services share this PC and its Tailscale IP with
                // the main apps -- report them too.
                health = ServiceHealth.Snapshot(),
                apps = statuses.Select(s => new
                {
                    id = s.Entry.Id,
                    name = s.Entry.Name,
                    installed = s.InstalledVersion,
                    latest = s.LatestRelease?.Version,
                    upToDate = !s.UpdateAvailable && !s.LiveExeMissing,
                    problem = s.LiveExeMissing && s.LocalOverridePath != null ? "exe missing" : null
                })
            };
            // Write to a temp file, then rename it over report.json, so the dashboard reads either
            // the previous report or a complete one.
            var tmp = Path.Combine(dir, "report.json.tmp");
            await File.WriteAllTextAsync(tmp, JsonSerializer.Serialize(payload, Json));
            File.Move(tmp, Path.Combine(dir, "report.json"), true);
            ServiceHealth.Ok("support.report", "written");
        }
        catch (Exception ex) { ServiceHealth.Issue("support.report", ex.Message); }
    }

    // Requests are *.json and results/ sits beside them, so the two never see
    // each other no matter who writes when.
    // Visible for testing: when two request files share an id, the second must
    // not also run -- otherwise a duplicated grant would double an action.
    internal static bool FirstOfId(ISet<string> seen, string id) => seen.Add(id);

    public static List<SupportRequest> TakePendingRequests(string nasRoot)
    {
        var list = new List<SupportRequest>();
        if (!SupportConsent.IsEnabled()) return list;

        // Without a stored admin key nothing can be verified, so no request runs.
        var adminKey = SupportConsent.Load()?.AdminPublicKey ?? "";
        if (adminKey.Length == 0) return list;

        var host = Environment.MachineName;
        var dir = RequestsDir(nasRoot, host);
        if (!Directory.Exists(dir)) return list;

        // Two request files may carry the same id. Running the same id twice
        // would execute granted actions twice.
        var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in SafeList(dir, "*.json"))
        {
            try
            {
                var signed = JsonSerializer.Deserialize<SignedSupportRequest>(File.ReadAllText(file));
                if (signed == null) continue;
                var req = signed.Request;
                // The id must pass ValidId before AlreadyDone, because the id becomes a file name
                // under DoneDir.
                if (!ValidId(req.Id)) { ServiceHealth.Issue("support.request", "ignored request with an invalid id"); continue; }
                // Requests for another host are skipped without a mark, so the file stays for its
                // real target.
                if (!string.Equals(req.TargetHost, host, StringComparison.OrdinalIgnoreCase)) continue;
                // Done ids are skipped before the signature check, so a finished request costs no
                // verification on later passes.
                if (AlreadyDone(req.Id)) continue;

                if (!SupportSecurity.Verify(adminKey, req, signed.Signature))
                {
                    ServiceHealth.Issue("support.request", $"ignored {req.Action} (bad signature)");
                    continue;   // left in place: an unsigned request is an attack, not noise
                }

                // Unknown and expired requests are marked done only after the signature holds.
                // Unsigned files never add entries to the done folder.
                if (Array.IndexOf(AllowedActions, req.Action) < 0) { Reject(req, "unknown action"); continue; }
                if (DateTime.UtcNow > req.ExpiresUtc) { Reject(req, "expired"); continue; }

                // The id is claimed only after every check passes. An earlier bad copy with the
                // same id cannot block a good one, and a second good copy is dropped.
                if (!FirstOfId(seenIds, req.Id)) continue;
                list.Add(req);   // left in place until WriteResult marks it done
            }
            catch (Exception ex) { Console.Error.WriteLine($"support request {file}: {ex.Message}"); }
        }
        return list;
    }

    public static async Task WriteResultAsync(string nasRoot, SupportResult res)
    {
        // Marked done before the result is written, so a failed result write never makes the
        // action run again.
        MarkDone(res.Id);
        try
        {
            var dir = ResultsDir(nasRoot, res.Host);
            Directory.CreateDirectory(dir);
            // Same temp-then-rename pattern as the report, keyed by the request id.
            var tmp = Path.Combine(dir, res.Id + ".json.tmp");
            await File.WriteAllTextAsync(tmp, JsonSerializer.Serialize(res, Json));
            File.Move(tmp, Path.Combine(dir, res.Id + ".json"), true);
        }
        catch (Exception ex) { Console.Error.WriteLine($"support result: {ex.Message}"); }
    }

    // Health + service logs for collect-logs.
    // Logs live under appupdater\logs on the NAS -- the support folder holds
    // only consent, requests and results.
    public static string CollectLogs(string nasRoot)
    {
        try
        {
            // Health rides with the other logs under appupdater\logs, not with
            // support/results.
            var dir = AppLogCollector.AppDir(nasRoot, "appupdater");
            Directory.CreateDirectory(dir);
            // A failed health write is logged and log collection still runs.
            File.WriteAllText(Path.Combine(dir, "health.json"),
                JsonSerializer.Serialize(ServiceHealth.Snapshot(), Json));
        }
        catch (Exception ex) { Console.Error.WriteLine($"collect health: {ex.Message}"); }

        string what;
        try { what = AppLogCollector.Collect(nasRoot); }
        catch (Exception ex) { what = $"app logs failed: {ex.Message}"; }
        // A collection failure becomes part of the returned text instead of being thrown.
        return "health + logs sent to the NAS Logs folder; " + what;
    }

    // ---- admin key provisioning --------------------------------------------

    // Put the admin public key where clients will look for it. Idempotent:
    // the file only changes when this PC has a different key, which should be
    // never once the admin workspace has been set up.
    public static void EnsureAdminKeyPublished(string nasRoot)
    {
        using var ecdsa = SupportSecurity.LoadOrCreateAdminKey();
        if (ecdsa == null) return;
        try
        {
            var path = Path.Combine(nasRoot, AdminKeyFile);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var pub = SupportSecurity.PublicKeyBase64(ecdsa);
            // Trim keeps a trailing newline from forcing a rewrite when the key is unchanged.
            if (!File.Exists(path) || File.ReadAllText(path).Trim() != pub)
                File.WriteAllText(path, pub);
        }
        catch (Exception ex) { Console.Error.WriteLine($"publish admin key: {ex.Message}"); }
    }

    public static string ReadPublishedAdminKey(string nasRoot)
    {
        try
        {
            var path = Path.Combine(nasRoot, AdminKeyFile);
            // A missing or unreadable file returns "", the same value used for "no key published".
            return File.Exists(path) ? File.ReadAllText(path).Trim() : "";
        }
        catch (Exception ex) { Console.Error.WriteLine($"read admin key: {ex.Message}"); return ""; }
    }

    // Copies the published admin public key into one client's offline release
    // copy so that client can check admin-signed requests (screen-session,
    // update, ...) even after it leaves the LAN.
    // No-op until the admin workspace has published the key, and rewrites the
    // file only when the bytes actually differ.
    public static void CopyAdminKey(string nasRoot, string releaseRoot)
    {
        try
        {
            var src = Path.Combine(nasRoot, AdminKeyFile);
            if (!File.Exists(src)) return;
            var dst = Path.Combine(releaseRoot, AdminKeyFile);
            var pub = File.ReadAllText(src).Trim();
            if (pub.Length == 0) return;
            // Trimmed compare, so whitespace-only differences never trigger a rewrite.
            if (File.Exists(dst) && File.ReadAllText(dst).Trim() == pub) return;
            Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
            // Written atomically so a client never reads it half-written.
            AtomicFile.WriteAllText(dst, pub);
        }
        catch (Exception ex) { Console.Error.WriteLine($"copy admin key to {releaseRoot}: {ex.Message}"); }
    }

    // Admin-side: ask a PC to do something. The caller supplies who, what and
    // for how long; this function supplies freshness and the signature.
    public static SupportRequest SendRequest(string nasRoot, string targetHost, string action, string arg, int ttlMinutes = 10)
    {
        // Throws rather than returning an unsigned request when no admin key can be loaded.
        using var ecdsa = SupportSecurity.LoadOrCreateAdminKey()
                          ?? throw new InvalidOperationException("This PC cannot sign support requests (no data folder off C:).");
        // Checked here too, because clients reject unknown actions anyway and would only mark them
        // done.
        if (Array.IndexOf(AllowedActions, action) < 0) throw new ArgumentException("not an allowed action: " + action);

        var now = DateTime.UtcNow;
        var req = new SupportRequest
        {
            Id = now.ToString("yyyyMMddHHmmss") + "-" + SupportSecurity.NewNonce().Substring(0, 8),
            TargetHost = targetHost,
            Action = action,
            Arg = arg,
            IssuedUtc = now,
            ExpiresUtc = now.AddMinutes(ttlMinutes),
            Nonce = SupportSecurity.NewNonce()
        };
        var signed = new SignedSupportRequest
        {
            Request = req,
            Signature = SupportSecurity.Sign(ecdsa, req),
            IssuedByHost = Environment.MachineName
        };

        var dir = RequestsDir(nasRoot, targetHost);
        Directory.CreateDirectory(dir);
        var tmp = Path.Combine(dir, req.Id + ".json.tmp");
        File.WriteAllText(tmp, JsonSerializer.Serialize(signed, Json));
        // Renamed into place as *.json only when complete, so TakePendingRequests never sees a
        // partial request.
        File.Move(tmp, Path.Combine(dir, req.Id + ".json"), true);
        return req;
    }

    // Separate file so a live screen-pairing payload never rides inside the
    // small json the dashboard from time to time reads.
    public static string ScreenPairingPath(string nasRoot, string host, string nonce)
        => Path.Combine(SupportRoot(nasRoot, host), "screen", nonce + ".json");

    public static SupportResult? ReadResult(string nasRoot, string host, string id)
    {
        try
        {
            var f = Path.Combine(ResultsDir(nasRoot, host), id + ".json");
            return File.Exists(f) ? JsonSerializer.Deserialize<SupportResult>(File.ReadAllText(f)) : null;
        }
        catch (Exception ex) { Console.Error.WriteLine($"read result: {ex.Message}"); return null; }
    }

    // Raw JSON (not typed) so the admin app and the Worker read the same file.
    public static List<JsonElement> ReadAllReports(string nasRoot)
    {
        var list = new List<JsonElement>();
        var root = Path.Combine(nasRoot, MachinesDir);
        if (!Directory.Exists(root)) return list;
        // Only hosts with a folder under _machines are listed, even when their report sits in the
        // migrated location.
        foreach (var host in SafeList(root, "*", dirs: true))
        {
            try
            {
                var hostName = Path.GetFileName(host);
                var report = Path.Combine(SupportRoot(nasRoot, hostName), "report.json");
                // Fall back to the legacy path when the current support root holds no report.
                if (!File.Exists(report)) report = Path.Combine(host, SupportDir, "report.json");
                if (File.Exists(report))
                    list.Add(JsonSerializer.Deserialize<JsonElement>(File.ReadAllText(report)));
            }
            catch (Exception ex) { Console.Error.WriteLine($"read report {host}: {ex.Message}"); }
        }
        return list;
    }

    public static string TailscaleIp()
    {
        try
        {
            // Accept only a genuine Tailnet address (100.64.0.0/10). A Hyper-V /
            // VPN / local 10.x wins by route metric and would show the wrong IP.
            foreach (var a in System.Net.Dns.GetHostAddresses(Environment.MachineName))
            {
                // IPv4 only, so the byte array always has exactly 4 entries.
                if (a.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) continue;
                var b = a.GetAddressBytes();
                // Second byte 64..127 is exactly the /10 range. For example, 100.100.x.x is
                // accepted and 100.128.x.x is not.
                if (b[0] == 100 && b[1] >= 64 && b[1] <= 127) return a.ToString();
            }
            return "";
        }
        catch (Exception ex) { Console.Error.WriteLine($"tailscale ip: {ex.Message}"); return ""; }
    }

    // Enumerate on a snapshot, not a live lazy enumerable: on a slow NAS the
    // share can change between one directory listing and reading an entry
    // inside it.
    private static IEnumerable<string> SafeList(string dir, string pattern, bool dirs = false)
    {
        try
        {
            return dirs ? Directory.GetDirectories(dir, pattern) : Directory.GetFiles(dir, pattern);
        }
        catch (Exception ex) { Console.Error.WriteLine($"list {dir}: {ex.Message}"); return Array.Empty<string>(); }
    }

    /// <summary>
    /// Indented so files on the share stay readable by hand.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    // Visible for testing: validates the request id before it is embedded
    // into any path (unvalidated ids allow path traversal).
    internal static bool ValidId(string id) => id != null && Regex.IsMatch(id, @"^\d{14}-[0-9A-Fa-f]{8}$");

    /// <summary>
    /// The marker's existence is all that counts. MarkDone writes a timestamp only for people
    /// reading it.
    /// </summary>
    private static bool AlreadyDone(string id) => DoneDir.Length > 0 && File.Exists(Path.Combine(DoneDir, id));
    private static void MarkDone(string id)
    {
        if (DoneDir.Length == 0) return;
        try { Directory.CreateDirectory(DoneDir); File.WriteAllText(Path.Combine(DoneDir, id), DateTime.UtcNow.ToString("O")); }
        catch (Exception ex) { Console.Error.WriteLine($"mark done: {ex.Message}"); }
    }
    // Both terminal for an unknown/expired request: remember it or the admin
    // app sees "still pending" forever and the support folder grows.
    private static void Reject(SupportRequest r, string why)
    {
        // Marking done makes the rejection final, so the request is not re-evaluated or
        // re-reported on each pass.
        MarkDone(r.Id);
        ServiceHealth.Issue("support.request", $"ignored {r.Action} ({why})");
    }
}

// Make a fire-and-forget task's exception observed, so a failure does not
// surface as an unobserved task exception.
static class TaskObserve
{
    public static Task Observed(this Task t)
    {
        // Reading x.Exception marks the fault as observed. OnlyOnFaulted means successful tasks
        // queue no work.
        t.ContinueWith(static x => x.Exception, CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
        // The original task is returned, not the continuation, so anyone who awaits it still sees
        // the fault.
        return t;
    }
}
