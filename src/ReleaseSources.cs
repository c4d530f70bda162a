using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace AppUpdater;

/// <summary>One diagnostic check of one update source on this computer.</summary>
public sealed record SourceCheck(
    string Source,
    HealthState State,
    string Detail,
    long? Milliseconds,
    DateTime CheckedUtc);

/// <summary>
/// Update sources: the NAS share and GitHub (the app-releases repo, read
/// with the token stored on this computer). The GitHub manifest and release
/// lists are mirrored into a feed folder under the shared state folder.
/// </summary>
public static class ReleaseSources
{
    public const string GitHubOwner = "Obbetec";
    public const string GitHubRepo = "app-releases";

    /// <summary>GitHub's API; the setting APPUPDATER_GITHUB_API points it at a local stand-in.</summary>
    private static string GitHubApi => Environment.GetEnvironmentVariable("APPUPDATER_GITHUB_API") ?? "https://api.github.com";

    /// <summary>
    /// Used by both probes and as the default client timeout. The NAS message "no answer within 8
    /// s" repeats this value and must change with it.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(8);

    /// <summary>
    /// Process-wide handler shared by every client, so they share one connection pool. net48's
    /// HttpClientHandler has no pooled-connection lifetime: connections are not retired on a timer.
    /// </summary>
    private static readonly HttpClientHandler SharedHandler = new();

    /// <summary>
    /// An empty string stands for "no non-system drive"; every caller checks Length == 0 before
    /// using the path.
    /// </summary>
    public static string GitHubTokenPath =>
        DataDir.File("github-token.txt") ?? "";

    private static string? ReadToken()
    {
        try
        {
            // A missing or blank file reads as null, which means GitHub is unconfigured.
            if (GitHubTokenPath.Length == 0 || !File.Exists(GitHubTokenPath)) return null;
            var t = File.ReadAllText(GitHubTokenPath).Trim();
            return t.Length == 0 ? null : t;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("github token unreadable: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Reads the file on every access, so saving or removing a token takes effect at once.
    /// </summary>
    public static bool GitHubConfigured => ReadToken() != null;

    /// <summary>
    /// Writes the token on this computer. Returns null on success.
    /// The write is a .tmp + rename like the other local state here.
    /// </summary>
    public static string? SaveToken(string token)
    {
        if (GitHubTokenPath.Length == 0)
            return "no second drive on this computer";
        return SaveTokenTo(GitHubTokenPath, token);
    }

    /// <summary>Validates and writes one token value to one explicit file.</summary>
    internal static string? SaveTokenTo(string path, string token)
    {
        token = token.Trim();
        // Trimmed first so a pasted trailing newline still passes. Accepted length is 20 to 400
        // characters with no inner whitespace.
        if (token.Length < 20 || token.Length > 400 || token.Any(char.IsWhiteSpace))
            return "that does not look like a GitHub token";
        var tmp = path + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The temp file is created with the current-user-only ACL already in place, so the
            // token is never on disk under inherited permissions, not even before the rename.
            using (var file = new FileStream(tmp,
                FileMode.Create, FileSystemRights.Write, FileShare.None,
                4096, FileOptions.None, OnlyCurrentUser()))
            {
                // No BOM is written, so the file holds exactly the token's bytes.
                var bytes = new UTF8Encoding(false).GetBytes(token);
                file.Write(bytes, 0, bytes.Length);
                // Flushed to disk before the rename so a crash cannot leave a renamed but empty
                // token file.
                file.Flush(flushToDisk: true);
            }
            // Renaming over the old file keeps the file's own security, so
            // replacing an older (less safe) token needs its ACL set first.
            if (File.Exists(path)) LockToCurrentUser(path);
            File.Move(tmp, path, overwrite: true);
            return null;
        }
        catch (Exception ex)
        {
            // A cleanup failure is only logged. The original error is what gets returned.
            try { File.Delete(tmp); }
            catch (Exception cleanup)
            {
                Console.Error.WriteLine("token temp cleanup: " + cleanup.Message);
            }
            return ex.GetType().Name + ": " + ex.Message;
        }
    }

    /// <summary>A token file is the current Windows user only - the other
    /// accounts on a computer must not copy it off the drive.</summary>
    private static void LockToCurrentUser(string file)
    {
        // Off Windows no ACL is set, as SupportSecurity.CreateLockedFile does.
        if (OperatingSystem.IsWindows()) new FileInfo(file).SetAccessControl(OnlyCurrentUser());
    }

    private static FileSecurity OnlyCurrentUser()
    {
        // Off Windows there is no Windows account to name, and the file stream ignores the ACL.
        if (!OperatingSystem.IsWindows()) return new FileSecurity();
        var me = WindowsIdentity.GetCurrent().User!;
        var sec = new FileSecurity();
        // Protected with no inheritance: only the single rule added below applies, and inherited
        // entries from the folder are dropped.
        sec.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        sec.AddAccessRule(new FileSystemAccessRule(me,
            FileSystemRights.Read | FileSystemRights.Write | FileSystemRights.Delete
                | FileSystemRights.Synchronize,
            AccessControlType.Allow));
        return sec;
    }

    /// <summary>Removes the stored token (GitHub becomes an unconfigured source).</summary>
    public static string? RemoveToken()
    {
        if (GitHubTokenPath.Length == 0) return null; // no non-system drive: nothing stored
        return RemoveTokenAt(GitHubTokenPath);
    }

    /// <summary>Removes one explicit token file, setting its ACL to the current user first.</summary>
    internal static string? RemoveTokenAt(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            // Deleting needs the Delete right, so the file is given this user's ACL first.
            LockToCurrentUser(path);
            File.Delete(path);
            return null;
        }
        catch (Exception ex)
        {
            return ex.GetType().Name + ": " + ex.Message;
        }
    }

    private static HttpClient NewClient(string token)
    {
        // Each call disposes its client, but the shared handler and its connection pool must
        // outlive it.
        var client = new HttpClient(SharedHandler, disposeHandler: false) { Timeout = Timeout };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Obbetec-AppUpdater");
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        client.DefaultRequestHeaders.Add("X-GitHub-Api-Version", "2022-11-28");
        return client;
    }

    public static async Task<SourceCheck> ProbeNasAsync()
    {
        var sw = Stopwatch.StartNew();
        if (RemoteReleasesService.SimulateAway)
        {
            // Simulated absence of the NAS.
            return new SourceCheck("NAS", HealthState.Broken, "away (simulated)",
                null, DateTime.UtcNow);
        }
        // File.Exists on an unreachable share can block far longer than Timeout, so the check runs
        // on a pool task. WaitAsync only stops waiting: the task itself may keep running in the
        // background after a timeout.
        Task<(string Root, bool Readable)> probe = Task.Run(() =>
        {
            // Re-resolve the share without asking, then prefer this
            // station's own release root when there is one.
            RemoteReleasesService.TryReResolveNasShareRoot(askUser: false);
            var root = RemoteReleasesService.NasReleasesRoot;
            var own = NasLayout.OwnReleaseRoot(root, Environment.MachineName);
            if (own != null) root = own;
            return (root, File.Exists(Path.Combine(root, "manifest.json")));
        });
        try
        {
            var r = await probe.WaitAsync(Timeout);
            sw.Stop();
            return r.Readable
                ? new SourceCheck("NAS", HealthState.Ok, r.Root, sw.ElapsedMilliseconds, DateTime.UtcNow)
                : new SourceCheck("NAS", HealthState.Broken,
                    "manifest.json not readable at " + r.Root, sw.ElapsedMilliseconds, DateTime.UtcNow);
        }
        catch (TimeoutException)
        {
            return new SourceCheck("NAS", HealthState.Broken,
                "no answer within 8 s", null, DateTime.UtcNow);
        }
        catch (Exception ex)
        {
            return new SourceCheck("NAS", HealthState.Broken, ex.Message, null, DateTime.UtcNow);
        }
    }

    public static async Task<SourceCheck> ProbeGitHubAsync()
    {
        // Unknown rather than Broken: without a token the source is simply not set up.
        var token = ReadToken();
        if (token == null)
            return new SourceCheck("GitHub", HealthState.Unknown,
                GitHubTokenPath.Length == 0
                    ? "no non-system drive for the token on this computer"
                    : "no token at " + GitHubTokenPath,
                null, DateTime.UtcNow);
        var sw = Stopwatch.StartNew();
        try
        {
            using var client = NewClient(token);
            using var req = new HttpRequestMessage(HttpMethod.Get,
                $"{GitHubApi}/repos/{GitHubOwner}/{GitHubRepo}/contents/manifest.json");
            // The raw media type returns the file content itself, not JSON metadata with base64
            // content.
            req.Headers.Accept.ParseAdd("application/vnd.github.raw");
            using var resp = await client.SendAsync(req);
            sw.Stop();
            // 401, 403 and 404 are Issue because they are fixable by token or repo setup. Any
            // other status is Broken.
            return resp.StatusCode switch
            {
                HttpStatusCode.OK => new SourceCheck("GitHub", HealthState.Ok,
                    GitHubOwner + "/" + GitHubRepo, sw.ElapsedMilliseconds, DateTime.UtcNow),
                HttpStatusCode.Unauthorized => new SourceCheck("GitHub", HealthState.Issue,
                    "token rejected or expired - place a new one", sw.ElapsedMilliseconds, DateTime.UtcNow),
                HttpStatusCode.Forbidden => new SourceCheck("GitHub", HealthState.Issue,
                    RateLimitText(resp) ?? "token has no access to the repo",
                    sw.ElapsedMilliseconds, DateTime.UtcNow),
                HttpStatusCode.NotFound => new SourceCheck("GitHub", HealthState.Issue,
                    "repo or manifest not found (token scope?)", sw.ElapsedMilliseconds, DateTime.UtcNow),
                _ => new SourceCheck("GitHub", HealthState.Broken,
                    $"HTTP {(int)resp.StatusCode}", sw.ElapsedMilliseconds, DateTime.UtcNow),
            };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // TaskCanceledException also covers the HttpClient timeout.
            return new SourceCheck("GitHub", HealthState.Broken, "unreachable: " + ex.Message,
                null, DateTime.UtcNow);
        }
        catch (Exception ex)
        {
            return new SourceCheck("GitHub", HealthState.Broken, ex.GetType().Name, null, DateTime.UtcNow);
        }
    }

    private static string? RateLimitText(HttpResponseMessage resp)
    {
        // A 403 counts as a rate limit only when Remaining is exactly "0" and Reset parses.
        // Otherwise it is reported as missing access.
        if (resp.Headers.TryGetValues("X-RateLimit-Remaining", out var left)
            && left.FirstOrDefault() == "0"
            && resp.Headers.TryGetValues("X-RateLimit-Reset", out var reset)
            && long.TryParse(reset.FirstOrDefault(), out var unix))
        {
            return "rate limit reached - resets at " +
                DateTimeOffset.FromUnixTimeSeconds(unix).ToLocalTime().ToString("HH:mm");
        }
        return null;
    }

    // ---- source reading --------------------------------------------------

    public static async Task<ManifestFile?> LoadGitHubManifestAsync() =>
        await GetJsonAsync<ManifestFile>("manifest.json");

    public static async Task<ReleasesFile?> LoadGitHubReleasesAsync(string releasesDir) =>
        await GetJsonAsync<ReleasesFile>(releasesDir + "/releases.json");

    private static async Task<T?> GetJsonAsync<T>(string path) where T : class
    {
        var token = ReadToken();
        if (token == null) return null;
        try
        {
            using var client = NewClient(token);
            using var req = new HttpRequestMessage(HttpMethod.Get,
                $"{GitHubApi}/repos/{GitHubOwner}/{GitHubRepo}/contents/{path}");
            req.Headers.Accept.ParseAdd("application/vnd.github.raw");
            using var resp = await client.SendAsync(req);
            // Callers get null both here and when there is no token, and cannot tell the two
            // apart.
            if (!resp.IsSuccessStatusCode)
            {
                Console.Error.WriteLine($"github {path}: HTTP {(int)resp.StatusCode}");
                return null;
            }
            // Case-insensitive so lower-camel JSON names bind to the properties.
            return JsonSerializer.Deserialize<T>(await resp.Content.ReadAsStringAsync(),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                                                       or JsonException)
        {
            Console.Error.WriteLine("github " + path + ": " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Fetches GitHub's manifest and release lists into the shared state
    /// folder and returns that feed folder - or null when there is no drive
    /// to write to, no token, or no reachable manifest.
    /// </summary>
    public static async Task<string?> BuildGitHubFeedAsync()
    {
        // No non-system drive: nowhere to write the mirror of the manifest.
        if (DataDir.Root == null) return null;
        var manifest = await LoadGitHubManifestAsync();
        // On a null manifest or no apps, the existing feed folder is left untouched.
        if (manifest?.Apps is not { Count: > 0 }) return null;

        var feed = Path.GetFullPath(Path.Combine(AppProfile.StateDir(DataDir.Root), "gh-feed"));
        try
        {
            Directory.CreateDirectory(feed);
            // All release lists are fetched in parallel. WhenAll returns them in the same order as
            // Apps.
            foreach (var (a, releases) in await Task.WhenAll(
                manifest.Apps.Select(async a =>
                    (a, releases: await LoadGitHubReleasesAsync(a.ReleasesDir.Replace('\\', '/'))))))
            {
                // The releases folder is GitHub-supplied data: it is used only
                // if it stays below the feed root, so a value such as
                // "x/../../y" cannot place a tree elsewhere on the computer.
                var appDir = Path.GetFullPath(Path.Combine(feed, a.ReleasesDir));
                // The separator is appended so a sibling such as "gh-feed2" fails the prefix test,
                // and a ReleasesDir that resolves to the feed folder itself is skipped too.
                if (!appDir.StartsWith(feed + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase))
                    continue;
                Directory.CreateDirectory(appDir);
                // A fetched list saves (export replaces the old one); a
                // failed fetch keeps yesterday's list - stale, never gone.
                if (releases != null) ManifestService.SaveReleases(appDir, releases);
                else ServiceHealth.Issue("source.github", "could not fetch releases for " + a.Id + " - kept the previous list");
            }
            // The manifest is written last, after every release list has been saved or kept.
            ManifestService.SaveManifest(feed, manifest);
            return feed;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                          or JsonException or NotSupportedException)
        {
            Console.Error.WriteLine("github feed not written: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// The source folder a downloaded release lives in: the download folder
    /// without the release file's own subfolder, or null when the download
    /// folder does not end in that subfolder.
    /// </summary>
    public static string? SourceRootFor(string downloadDir, string releaseFile)
    {
        // For example, releaseFile "x/a.zip" with downloadDir "C:\r\x\" gives sub "x", trimmed
        // "C:\r\x", result "C:\r".
        var sub = Path.GetDirectoryName(releaseFile.Replace('/', '\\')) ?? "";
        var trimmed = downloadDir.TrimEnd('\\');
        // A release file with no folder lives directly in the download folder.
        if (sub.Length == 0) return trimmed;
        // The platform's separator: under Mono (MONO_IOMAP=all) GetDirectoryName gives "/" between folders.
        return trimmed.EndsWith(Path.DirectorySeparatorChar + sub, StringComparison.OrdinalIgnoreCase)
            ? trimmed[..^(sub.Length + 1)]
            : null; // unrecognized layout: better no shortcut than a wrong one
    }

    /// <summary>
    /// A release asset's name as GitHub stores it: asset names cannot contain
    /// spaces, so they become dots.
    /// </summary>
    public static string AssetName(string fileName) => fileName.Replace(' ', '.');

    /// <summary>
    /// Downloads every file of one GitHub release - the payload file first,
    /// then the recorded files - into the shared local cache
    /// (<c>gh-cache/&lt;appId&gt;/&lt;version&gt;</c> under the state folder),
    /// verifying each by SHA-256 against releases.json. Returns the folder
    /// (null when anything failed; partial downloads are removed).
    /// </summary>
    public static async Task<(string? Dir, string? Error)> DownloadReleaseAsync(
        string appId, ReleaseEntry release)
    {
        var token = ReadToken();
        if (token == null) return (null, "GitHub is not configured on this computer.");
        // Refused up front, so every downloaded payload is always hash-checked.
        if (string.IsNullOrWhiteSpace(release.Sha256))
            return (null, appId + " " + release.Version +
                " has no recorded SHA-256 - not downloaded.");
        // No non-system drive: nowhere safe to cache.
        if (DataDir.Root == null)
            return (null, "No non-system drive to download to on this computer.");
        // Both components become a path under shared state: a feed entry
        // carrying ".." or a separator must not climb out of it.
        if (!RemoteReleasesService.IsPlainFolderName(appId)
            || !RemoteReleasesService.IsPlainFolderName(release.Version))
            return (null, $"Feed entry has an unsafe app id or version " +
                $"('{appId}' / '{release.Version}') - not downloaded.");
        var dir = Path.Combine(AppProfile.StateDir(DataDir.Root), "gh-cache", appId, release.Version);
        try
        {
            using var client = NewClient(token);
            // Raised from 8 seconds for large assets. It covers the release lookup and every
            // download.
            client.Timeout = TimeSpan.FromMinutes(10);
            // For example, app "tool" version "1.2" gives the tag "tool-v1.2".
            var tag = appId + "-v" + release.Version;
            using var relReq = new HttpRequestMessage(HttpMethod.Get,
                $"{GitHubApi}/repos/{GitHubOwner}/{GitHubRepo}/releases/tags/{tag}");
            relReq.Headers.Accept.ParseAdd("application/vnd.github+json");
            using var relResp = await client.SendAsync(relReq);
            if (!relResp.IsSuccessStatusCode)
                return (null, $"GitHub has no release {tag} (HTTP {(int)relResp.StatusCode}).");
            var assetsJson = await relResp.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(assetsJson);
            // A missing "assets", "name" or "id" throws KeyNotFoundException, which the catch
            // below handles.
            var assets = doc.RootElement.GetProperty("assets").EnumerateArray()
                .Select(a => (Name: a.GetProperty("name").GetString() ?? "",
                    Id: a.GetProperty("id").GetInt64())).ToList();
            // Every file name the release records must also be an asset
            // GitHub actually attached; a missing one fails this download
            // here rather than later as a hash miss.
            var payloadName = Path.GetFileName(release.File.Replace('\\', '/'));
            var want = new List<string> { payloadName };
            // With a recorded Files list, only those names are fetched. Without one, every other
            // attached asset is fetched, and then only the payload has a hash to check.
            if (release.Files is { Count: > 0 })
                want.AddRange(release.Files.Select(f => f.Name));
            else
                foreach (var asset in assets)
                    if (!AssetName(payloadName).Equals(asset.Name, StringComparison.OrdinalIgnoreCase))
                        want.Add(asset.Name);
            // Clears any earlier attempt so leftover files cannot pass the hash checks below.
            TryDeleteDir(dir);
            Directory.CreateDirectory(dir);
            var dirFull = Path.GetFullPath(dir) + Path.DirectorySeparatorChar;
            // Case-insensitive Distinct, so a Files entry repeating the payload name is fetched
            // once.
            foreach (var name in want.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // The name is remote data and becomes a path under shared
                // state - refuse anything that would climb out of the dir.
                if (!Path.GetFullPath(Path.Combine(dir, name)).StartsWith(dirFull,
                        StringComparison.OrdinalIgnoreCase))
                {
                    TryDeleteDir(dir);
                    return (null, $"GitHub release {tag} lists an unsafe file name: {name}.");
                }
                var asset = assets.FirstOrDefault(
                    a => a.Name.Equals(AssetName(name), StringComparison.OrdinalIgnoreCase));
                // No match yields the default tuple, whose Name is null. Real entries never have a
                // null Name because of the "" fallback above.
                if (asset.Name == null)
                {
                    TryDeleteDir(dir);
                    return (null, $"GitHub release {tag} is missing {name}.");
                }
                using var dl = new HttpRequestMessage(HttpMethod.Get,
                    $"{GitHubApi}/repos/{GitHubOwner}/{GitHubRepo}/releases/assets/{asset.Id}");
                dl.Headers.Accept.ParseAdd("application/octet-stream");
                // Streams the body straight to the file instead of buffering whole assets in
                // memory.
                using var resp = await client.SendAsync(dl, HttpCompletionOption.ResponseHeadersRead);
                if (!resp.IsSuccessStatusCode)
                {
                    TryDeleteDir(dir);
                    return (null, $"Downloading {name} failed (HTTP {(int)resp.StatusCode}).");
                }
                // Saved under the recorded name (spaces kept), not the asset name, because
                // Mismatch looks the file up by the recorded name.
                using var fs = File.Create(Path.Combine(dir, name));
                await resp.Content.CopyToAsync(fs);
            }
            // Runs after every file is written and closed. The payload is checked first, then the
            // first Files entry that fails is reported.
            var problem = Mismatch(dir, payloadName, release.Sha256)
                ?? (release.Files ?? new List<ReleaseFileHash>()).Select(
                        f => Mismatch(dir, f.Name, f.Sha256)).FirstOrDefault(m => m != null);
            if (problem != null)
            {
                TryDeleteDir(dir);
                return (null, problem);
            }
            return (dir, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                                                       or IOException or JsonException
                                                       or KeyNotFoundException)
        {
            TryDeleteDir(dir);
            return (null, "GitHub download failed: " + ex.Message);
        }
    }

    private static string? Mismatch(string dir, string name, string expected)
    {
        // An empty expected hash passes. The payload's hash cannot be empty here because
        // DownloadReleaseAsync refuses that case earlier.
        if (string.IsNullOrEmpty(expected)) return null;
        var file = Path.Combine(dir, name);
        if (!File.Exists(file)) return name + " was not downloaded.";
        using var stream = File.OpenRead(file);
        // ToHexString gives uppercase, so the comparison ignores case to accept lowercase hashes
        // in releases.json.
        var got = Convert.ToHexString(SHA256.HashData(stream));
        return got.Equals(expected, StringComparison.OrdinalIgnoreCase)
            ? null
            : name + " from GitHub does not match its recorded SHA-256 - not installed.";
    }

    private static void TryDeleteDir(string dir)
    {
        // Failures are only logged, so the caller's own error message is still returned.
        try { if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true); }
        catch (Exception ex)
        {
            Console.Error.WriteLine("gh-cache cleanup: " + ex.Message);
        }
    }
}
