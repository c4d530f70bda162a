/*
 * Copies the tails of a fixed set of local app logs to this PC's folder on the NAS. Each file is
 * masked first, and only files whose size or write time changed since the last sweep are copied.
 * CollectAsync checks that the NAS is reachable, then runs Collect on a worker thread.
 * CollectLocked probes write access, moves files left in the old _bug-reports layout, walks
 * Sources, prunes copies older than 14 days and, after migration, rebuilds the shared index. The
 * per-file stamps live in a JSON state file, and the time of the last good send lives in a data
 * file backed by a static. Together they feed the health report that NotSent and CollectLocked
 * publish.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace AppUpdater;

// ============================================================================
//  Collects the small diagnostic logs that the apps already write on this PC,
//  copies them to the NAS, and keeps them for 2 weeks. Runs inside the
//  AppUpdater sweep at startup.
//
//  THE PRIVACY RULE. Only the allow-list below is read, and only the tail of
//  each file. The files are then masked: C:\Users\<name> becomes
//  C:\Users\<user>, the user's own name becomes <user>, bearer tokens,
//  key=value credentials and long keys become <secret>, IPv4 addresses <ip>.
// ============================================================================
public static class AppLogCollector
{
    // Only the last 256 KB of each log is sent; a longer log is cut at the
    // first full line.
    internal const int TailBytes = 256 * 1024;
    /// <summary>
    /// SilenceWarning compares against this: a last good send 3.0 or more days old produces the
    /// warning, and 2.9 days produces none.
    /// </summary>
    internal const int WarnAfterDays = 3;                  // the "report after"

    // The Logs folder beside the releases folder on the NAS.
    public static string LogsRoot(string nasRoot)
    {
        // Takes the parent of the releases folder. For example, "\\nas\share\Releases\" is trimmed
        // to "\\nas\share\Releases", whose parent gives "\\nas\share\Logs". When there is no
        // parent, the Logs folder goes under nasRoot itself.
        return Path.Combine(Path.GetDirectoryName(nasRoot.TrimEnd('\\', '/')) ?? nasRoot, "Logs");
    }

    /// <summary>
    /// The destination folder for one app's copies from this PC. Before migration it is
    /// &lt;Logs&gt;\&lt;host&gt;\&lt;appId&gt;; after migration NasLayout decides.
    /// </summary>
    public static string AppDir(string nasRoot, string appId)
    {
        string host = MachineStatusService.SafeHostname(Environment.MachineName);
        if (!NasLayout.IsMigrated(nasRoot, host))
            return Path.Combine(LogsRoot(nasRoot), host, appId);
        return NasLayout.AppLogDir(nasRoot, appId, host);
    }

    // Where this PC's logs live: <Logs>\<host> before the migration, otherwise
    // this machine's share inside every app folder.
    internal static IEnumerable<string> OwnLogRoots(string nasRoot, string host)
    {
        // This is a lazy iterator, so the migration check runs only when the caller starts
        // enumerating. Before migration the single host folder is yielded even if it does not
        // exist; Prune returns 0 for it.
        if (!NasLayout.IsMigrated(nasRoot, host))
        {
            yield return Path.Combine(LogsRoot(nasRoot), host);
            yield break;
        }

        string root = NasLayout.NewLogsRoot(nasRoot);
        string share = NasLayout.MachineShare(nasRoot, host);
        // App folders whose names start with '_' are skipped, which keeps folders such as _index
        // out of pruning.
        if (!Directory.Exists(root)) yield break;
        foreach (string appDir in Directory.GetDirectories(root))
            if (!Path.GetFileName(appDir).StartsWith('_'))
                yield return Path.Combine(appDir, share);
    }

    // AppId = the folder name on the NAS.
    private sealed record Source(string AppId, string Dir, string Pattern);

    /// <summary>
    /// Rebuilt on every call, so drives, environment variables and subfolders are read fresh each
    /// sweep. Listed folders need not exist; CollectLocked skips missing ones. Several Source
    /// entries can share one AppId, and their copies then land in the same NAS folder.
    /// </summary>
    private static IEnumerable<Source> Sources()
    {
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        string exeDir = Path.GetDirectoryName(Environment.ProcessPath) ?? "";
        return [
            new Source("freebackupper", Path.Combine(local, "FreeBackupper", "Logs"), "*.log"),
            new Source("nettoyeur-pc-2",  Path.Combine(roaming, "NettoyeurPC2", "journaux"), "journal-*.txt"),
            // Remote Desktop: every place its logs may be (see RemoteDesktopLogDirs).
            .. RemoteDesktopLogDirs(roaming).Select(
                d => new Source("remote-desktop-app", d, "app.log*")),
            new Source("obbetec-cli-launcher", Path.Combine(roaming, "Obbetec", "AdminLauncher"), "boot-cli.log"),
            // AppUpdater's own logs and the self-updater log in %TEMP%.
            new Source("appupdater", exeDir, "AppUpdater-*.log"),
            new Source("appupdater", Path.GetTempPath(), "AppUpdater-selfupdate.log"),
            // Every subfolder of a Obbetec log root is its own app.
            .. FlowLogRoots(local).SelectMany(
                r => SafeDirs(r).Select(d =>
                    new Source(Path.GetFileName(d).ToLowerInvariant(), d, "*.log")))
        ];
    }

    /// <summary>
    /// Exposes only the folder and pattern of each source, without the NAS app name.
    /// </summary>
    internal static IEnumerable<(string Dir, string Pattern)> CoveredSources()
        => Sources().Select(s => (s.Dir, s.Pattern));

    // Apps\Obbetec Logs on every fixed, ready drive, plus
    // %LOCALAPPDATA%\Obbetec\Logs.
    internal static IEnumerable<string> FlowLogRoots(string localAppData)
    {
        // IsReady can throw for some drives, so any exception just excludes that drive.
        foreach (DriveInfo d in DriveInfo.GetDrives())
        {
            bool fixedAndReady;
            try { fixedAndReady = d.DriveType == DriveType.Fixed && d.IsReady; }
            catch { fixedAndReady = false; }
            if (fixedAndReady) yield return Path.Combine(d.RootDirectory.FullName, "Apps", "Obbetec Logs");
        }
        yield return Path.Combine(localAppData, "Obbetec", "Logs");
    }

    /// <summary>
    /// Returns an empty array when the root is missing or cannot be listed, so one bad root does
    /// not stop the other sources from being built.
    /// </summary>
    private static string[] SafeDirs(string root)
    {
        try { return Directory.Exists(root) ? Directory.GetDirectories(root) : []; }
        catch { return []; }
    }

    // <RDA_DATA_DIR>\logs when set, then each fixed drive's
    // Apps\Remote Desktop Data\logs, then the old %APPDATA% folder.
    private static IEnumerable<string> RemoteDesktopLogDirs(string roaming)
    {
        // A blank or whitespace variable is ignored rather than producing a relative "logs" path.
        string? dataDir = Environment.GetEnvironmentVariable("RDA_DATA_DIR");
        if (!string.IsNullOrWhiteSpace(dataDir))
            yield return Path.Combine(dataDir, "logs");
        // Drives are not checked for readiness here; CollectLocked's Directory.Exists check later
        // skips any path that is absent.
        foreach (DriveInfo d in DriveInfo.GetDrives())
            if (d.DriveType == DriveType.Fixed)
                yield return Path.Combine(d.RootDirectory.FullName, "Apps", "Remote Desktop Data", "logs");
        yield return Path.Combine(roaming, "RemoteDesktopApp", "logs");
    }

    /// <summary>
    /// Always returns a text for the caller. Reachability is checked first so an absent NAS is
    /// reported as "away", and the synchronous Collect then runs on the thread pool.
    /// </summary>
    public static async Task<string> CollectAsync()
    {
        try
        {
            string nasRoot = RemoteReleasesService.NasReleasesRoot;
            if (!await RemoteReleasesService.IsReachableAsync(nasRoot))
                return NotSent("NAS not reachable - app logs not sent", away: true);
            return await Task.Run(() => Collect(nasRoot));
        }
        catch (Exception ex)
        {
            // Any exception from the check or from Collect becomes a not-sent message and a health
            // report, never a thrown error.
            return NotSent("app logs not sent: " + ex.Message);
        }
    }

    // ---- last-success bookkeeping (drives the failure banner) --------------
    // Recorded only after a sweep that wrote its logs to the NAS.

    private static string? LastOkPath()
        => LastOkPathForTest ?? DataDir.File("log-upload-last-ok.txt");

    // No send for WarnAfterDays or more => the warning spells the age out.
    // Null = no warning.
    internal static string? SilenceWarning(DateTime? lastOkUtc, DateTime nowUtc)
    {
        // No record at all means no warning. A record 4.7 days old gives days = 4.7, which the
        // (int) cast shows as "4 days".
        if (lastOkUtc is not { } t) return null;
        double days = (nowUtc - t).TotalDays;
        return days < WarnAfterDays
            ? null
            : $"logs not uploaded for {(int)days} days (last good send {t.ToLocalTime():yyyy-MM-dd})";
    }

    /// <summary>
    /// When set, this path replaces the data-folder file in LastOkPath.
    /// </summary>
    internal static string? LastOkPathForTest; // tests: keep the real data file out of it

    /// <summary>
    /// Holds the last good send when there is no data folder or the file cannot be used.
    /// WriteLastOk always updates it first.
    /// </summary>
    private static DateTime? _lastOkMemory;    // fallback when the data drive is unusable

    /// <summary>
    /// Reads the round-trip ISO time from the file and converts it to UTC. When the file is missing
    /// or unparseable and startWatchingIfMissing is set, the current time is written and returned.
    /// That starts the clock, so the warning can only appear WarnAfterDays after the first failure
    /// seen.
    /// </summary>
    private static DateTime? ReadLastOk(bool startWatchingIfMissing)
    {
        try
        {
            string? path = LastOkPath();
            if (path != null && File.Exists(path) &&
                DateTime.TryParse(File.ReadAllText(path).Trim(), null,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var t))
                return t.ToUniversalTime();
            if (path != null)
            {
                if (startWatchingIfMissing)
                {
                    WriteLastOk(DateTime.UtcNow);
                    return DateTime.UtcNow;
                }
                return null;
            }
        }
        catch (Exception ex)
        {
            // When reading throws, the code falls through to the in-memory value below.
            Console.Error.WriteLine("log upload record: " + ex.Message);
        }
        // With no path, or after an exception, the static stands in for the file and is started
        // the same way.
        if (_lastOkMemory == null && startWatchingIfMissing)
            _lastOkMemory = DateTime.UtcNow;
        return _lastOkMemory;
    }

    /// <summary>
    /// The memory copy is set before the file write, so a failed write still leaves this run with
    /// the new time.
    /// </summary>
    private static void WriteLastOk(DateTime utc)
    {
        _lastOkMemory = utc;
        try
        {
            string? path = LastOkPath();
            if (path == null) return;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The "o" format round-trips exactly through ReadLastOk's RoundtripKind parse.
            File.WriteAllText(path, utc.ToString("o"));
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("log upload record not saved: " + ex.Message);
        }
    }

    // Reports a failed send to the health board, led by the silence warning
    // once the logs have not gone out for days.
    private static string NotSent(string message, bool away = false)
    {
        // Passing true means a first failure starts the silence clock instead of raising an alarm.
        string? alarm = SilenceWarning(ReadLastOk(startWatchingIfMissing: true), DateTime.UtcNow);
        // A silence alarm always reports Degraded. Without one, an unreachable NAS reports
        // BlockedByUser and every other failure reports Degraded.
        HealthState state = alarm != null ? HealthState.Degraded
            : away ? HealthState.BlockedByUser : HealthState.Degraded;
        string text = alarm == null ? message : alarm + " - " + message;
        ServiceHealth.Report("app.logs", state, text);
        Console.Error.WriteLine("app logs: " + (alarm ?? message));
        return message;
    }

    // Writability round-trip: a folder that can be listed may still refuse writes.
    internal static string? ProbeWrite(string dir)
    {
        try
        {
            Directory.CreateDirectory(dir);
            string p = Path.Combine(dir, ".write-probe-" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(p, "x");
            try { File.Delete(p); } catch { }
            return null;
        }
        catch (Exception ex)
        {
            return ex.GetType().Name + ": " + ex.Message;
        }
    }

    /// <summary>
    /// The Gate lock runs one sweep at a time in this process, so the state file and NAS copies are
    /// not interleaved.
    /// </summary>
    public static string Collect(string nasRoot)
    {
        lock (Gate)
            return CollectLocked(nasRoot);
    }

    internal static string? StatePathForTest;

    /// <summary>
    /// The order matters. Write access is probed before anything is moved or copied. The state is
    /// saved only after all sources are processed. The last-success record is written only once the
    /// result is known.
    /// </summary>
    private static string CollectLocked(string nasRoot)
    {
        string? statePath = StatePathForTest ?? DataDir.File("log-collector-state.json");
        // Returns without NotSent, so this case sends no health report and does not touch the
        // silence record.
        if (statePath == null) return "no data folder on a second drive - app logs not sent";
        var state = LoadState(statePath);
        string host = MachineStatusService.SafeHostname(Environment.MachineName);
        int copied = 0, unchanged = 0, failed = 0;
        string? firstError = null;

        // Only the appupdater folder is probed. A failure here ends the sweep before any moving,
        // copying or pruning.
        string? writeProblem = ProbeWrite(AppDir(nasRoot, "appupdater"));
        if (writeProblem != null)
            return NotSent($"logs share not writable (check this PC's NAS login rights) - app logs not sent: {writeProblem}");

        int moved = MoveOldLayout(nasRoot, host);

        // Crash reports held while the NAS was away go first.
        int held = Outbox.Flush(nasRoot);

        foreach (Source src in Sources())
        {
            if (!Directory.Exists(src.Dir)) continue;
            string[] files;
            try { files = Directory.GetFiles(src.Dir, src.Pattern); }
            catch (Exception ex) { Console.Error.WriteLine("log scan " + src.Dir + ": " + ex.Message); continue; }

            foreach (string file in files)
            {
                try
                {
                    var fi = new FileInfo(file);
                    // The stamp is length and last-write ticks, for example "5120|<ticks>". A file
                    // whose stamp matches the saved one is counted as unchanged and not reread.
                    string stamp = fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;   // unchanged file => no work, no echo
                    if (state.TryGetValue(file, out var seen) && seen == stamp)
                    {
                        unchanged++;
                        continue;
                    }
                    string dir = AppDir(nasRoot, src.AppId);
                    Directory.CreateDirectory(dir);
                    // The copy's name is prefixed with today's local date. A file that changes
                    // twice in one day overwrites that day's copy, while a change on a later day
                    // adds a new copy.
                    File.WriteAllText(Path.Combine(dir, $"{DateTime.Now:yyyy-MM-dd}_{fi.Name}"),
                        Mask(ReadTail(file)), new UTF8Encoding(false));
                    // The stamp is recorded only after the write succeeds, so a file that failed
                    // is tried again on the next sweep.
                    state[file] = stamp;
                    copied++;
                }
                catch (Exception ex)
                {
                    // Only the first error message is kept for the summary; every failure is
                    // written to stderr.
                    failed++;
                    firstError ??= ex.Message;
                    Console.Error.WriteLine("log " + file + ": " + ex.Message);
                }
            }
        }

        // Pruning runs across every root this PC owns, even when some copies failed.
        int pruned = OwnLogRoots(nasRoot, host).Sum(Prune);
        int bugPruned = BugDropService.PruneOld(nasRoot, NasLayout.IsPublisherPc());
        // The state is saved even after failures, keeping the stamps of the files that did go out.
        SaveState(statePath, state);

        if (NasLayout.IsMigrated(nasRoot, host))
            RebuildIndex(nasRoot, host);

        string summary = $"{copied} app log file(s) sent, {unchanged} unchanged, {pruned} older than 14 days removed" +
                         (bugPruned > 0 ? $", {bugPruned} bug report(s) older than 30 days removed" : "") +
                         (moved > 0 ? $", {moved} moved from the old _bug-reports folder" : "") +
                         (held > 0 ? $", {held} crash report(s) held while away were sent" : "");
        // Only a sweep where nothing was copied and something failed counts as not sent. A sweep
        // where every file was unchanged still counts as a good send below.
        if (failed > 0 && copied == 0)
            return NotSent($"{failed} app log file(s) could not be written to the logs share ({firstError}) - {summary}");

        WriteLastOk(DateTime.UtcNow);
        // A partial failure still updates the last-success time, but the health board shows it as
        // an issue instead of OK.
        if (failed > 0)
            ServiceHealth.Issue("app.logs", $"{failed} app log file(s) could not be written ({firstError}); {summary}");
        else
            ServiceHealth.Ok("app.logs", summary);
        return summary;
    }

    // The last TailBytes of the file, read while the app may still be writing it.
    internal static string ReadTail(string path)
    {
        // Sharing read, write and delete lets the owning app keep appending to, or rotate, the
        // file while it is being read.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        bool cut = fs.Length > TailBytes;
        // For a 300 KB file this seeks 262144 bytes back from the end. The start may fall mid-line
        // or mid-character, so everything up to the first '\n' is dropped below and a marker is
        // prepended. A tail with no newline is kept whole.
        if (cut) fs.Seek(-TailBytes, SeekOrigin.End);
        using var reader = new StreamReader(fs, Encoding.UTF8, true);
        string text = reader.ReadToEnd();
        if (!cut) return text;
        int firstNewline = text.IndexOf('\n');
        return "[... earlier lines not sent ...]\n" + (firstNewline >= 0 ? text[(firstNewline + 1)..] : text);
    }

    public static string Mask(string text, string? userName = null)
    {
        // Paths are masked first, then the bare name. The name is replaced only when it has 3 or
        // more characters, so a one- or two-letter name does not rewrite every matching letter
        // pair. The match ignores case and escapes the name as a literal.
        userName ??= Environment.UserName;
        text = UsersPath.Replace(text, "$1<user>");
        if (userName.Length >= 3)
            text = Regex.Replace(text, Regex.Escape(userName), "<user>", RegexOptions.IgnoreCase);
        // The key and bearer patterns keep their prefixes through $1. For example,
        // "password=\"abc\"" becomes "password=\"<secret>\"", and "Bearer xyz" becomes "Bearer
        // <secret>". They run before the bare-token patterns so those prefixes survive.
        text = Bearer.Replace(text, "$1<secret>");
        text = KeyValueSecret.Replace(text, "$1<secret>");
        text = HexSecret.Replace(text, "<secret>");
        text = TokenSecret.Replace(text, "<secret>");
        text = Ipv4.Replace(text, "<ip>");
        return text;
    }

    // ---- retention & layout ---------------------------------------------

    internal static int Prune(string hostDir)
    {
        // Walks every subfolder and deletes files whose last write is more than 14 days old.
        // Because each NAS copy gets its write time when it is written, age counts from the send.
        // Emptied folders stay; one file that cannot be deleted is logged and skipped.
        int n = 0;
        if (!Directory.Exists(hostDir)) return 0;
        DateTime cutoff = DateTime.UtcNow - Keep;
        foreach (string file in Directory.GetFiles(hostDir, "*", SearchOption.AllDirectories))
        {
            try
            {
                if (File.GetLastWriteTimeUtc(file) >= cutoff) continue;
                File.Delete(file);
                n++;
            }
            catch (Exception ex) { Console.Error.WriteLine("prune " + file + ": " + ex.Message); }
        }
        return n;
    }

    // One line per app and PC, so opening the NAS answers "what is broken
    // and where is it". Rebuilt only from the PC named in admin-host.txt -
    // otherwise a second machine's partial scan would erase the index.
    internal static void RebuildIndex(string nasRoot, string host)
    {
        // Any failure is logged and the index is simply left as it was.
        try
        {
            string root = NasLayout.NewLogsRoot(nasRoot);
            string indexDir = Path.Combine(root, "_index");
            string adminFile = Path.Combine(indexDir, "admin-host.txt");
            // The host name is compared ignoring case, and a missing admin-host.txt means no PC
            // rebuilds the index.
            if (!File.Exists(adminFile) ||
                !string.Equals(File.ReadAllText(adminFile).Trim(), host, StringComparison.OrdinalIgnoreCase))
                return;

            var rows = new List<(string App, string Pc, int Files, FileInfo? Newest, FileInfo? NewestCrash)>();
            foreach (string appDir in Directory.GetDirectories(root))
            {
                string app = Path.GetFileName(appDir);
                // Folders starting with '_' or '#' are not app folders and are left out of the
                // table.
                if (app.StartsWith('_') || app.StartsWith('#')) continue;
                foreach (string pcDir in Directory.GetDirectories(appDir))
                {
                    // Only the files directly in each PC folder are counted.
                    FileInfo[] files = new DirectoryInfo(pcDir).GetFiles();
                    rows.Add((app, Path.GetFileName(pcDir), files.Length,
                        files.OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault(),
                        files.Where(f => f.Name.StartsWith("crash_", StringComparison.OrdinalIgnoreCase))
                             .OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault()));
                }
            }

            var sb = new StringBuilder();
            sb.AppendLine("# App logs - newest first");
            sb.AppendLine();
            sb.AppendLine($"Rebuilt {DateTime.Now:yyyy-MM-dd HH:mm} by {host}. Folder layout: `<app>\\<PC>\\<yyyy-MM-dd>_<file>` and `crash_<utc>.log`.");
            sb.AppendLine();
            sb.AppendLine("| App | PC | Files | Newest file | When | Newest crash |");
            sb.AppendLine("|---|---|---|---|---|---|");
            // Rows are sorted newest first, and a PC folder with no files sorts last through
            // DateTime.MinValue.
            foreach (var row in rows.OrderByDescending(x => x.Newest?.LastWriteTimeUtc ?? DateTime.MinValue))
                sb.AppendLine($"| {row.App} | {row.Pc} | {row.Files} | {row.Newest?.Name ?? "-"} | " +
                              $"{(row.Newest == null ? "-" : row.Newest.LastWriteTime.ToString("yyyy-MM-dd HH:mm"))} | " +
                              $"{(row.NewestCrash == null ? "none" : row.NewestCrash.Name)} |");

            // The text is written to a temp file that then replaces latest.md, so anyone opening
            // the index never sees a half-written table.
            string temp = Path.Combine(indexDir, "latest.md.tmp");
            File.WriteAllText(temp, sb.ToString(), new UTF8Encoding(false));
            File.Move(temp, Path.Combine(indexDir, "latest.md"), overwrite: true);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("log index not rebuilt: " + ex.Message);
        }
    }

    // Moves this PC's files out of the old _bug-reports layout into
    // <Logs>\<host>\<report>, then removes the emptied folders.
    private static int MoveOldLayout(string nasRoot, string host)
    {
        // Runs only before migration. It gathers both the <report>\<host> folder and the older
        // <report>\<host>-*.log files, then moves them into <Logs>\<host>\<report>, replacing any
        // file of the same name.
        string oldRoot = Path.Combine(nasRoot, "_bug-reports");
        if (NasLayout.IsMigrated(nasRoot, host) || !Directory.Exists(oldRoot)) return 0;
        int n = 0;
        foreach (string old in Directory.GetDirectories(oldRoot))
        {
            var files = new List<string>();
            string folder = Path.Combine(old, host);
            if (Directory.Exists(folder)) files.AddRange(Directory.GetFiles(folder));
            files.AddRange(Directory.GetFiles(old, host + "-*.log"));   // pre-folder layout
            if (files.Count == 0) continue;
            string dest = Path.Combine(LogsRoot(nasRoot), host, Path.GetFileName(old));
            Directory.CreateDirectory(dest);
            foreach (string file in files)
            {
                try { File.Move(file, Path.Combine(dest, Path.GetFileName(file)), overwrite: true); n++; }
                catch (Exception ex) { Console.Error.WriteLine("move " + file + ": " + ex.Message); }
            }
            // A folder is removed only when empty, so a report folder that still holds other PCs'
            // files stays.
            foreach (string d in new[] { folder, old })
                try { if (Directory.Exists(d) && !Directory.EnumerateFileSystemEntries(d).Any()) Directory.Delete(d); } catch { }
        }
        return n;
    }

    private static Dictionary<string, string> LoadState(string path)
    {
        // A missing, null or unreadable state starts from an empty map, so every source file is
        // copied again on this sweep.
        try { if (File.Exists(path)) return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new(StringComparer.OrdinalIgnoreCase); }
        catch (Exception ex) { Console.Error.WriteLine("log state unreadable, starting over: " + ex.Message); }
        return new(StringComparer.OrdinalIgnoreCase);
    }

    private static void SaveState(string path, Dictionary<string, string> state)
    {
        try
        {
            // The temp file and move keep a crash mid-write from leaving a truncated state file.
            string temp = path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(state));
            File.Move(temp, path, overwrite: true);
        }
        catch (Exception ex) { Console.Error.WriteLine("log state not saved: " + ex.Message); }
    }

    /// <summary>
    /// Keep is the 14-day retention window that Prune uses.
    /// </summary>
    private static readonly TimeSpan Keep = TimeSpan.FromDays(14);
    private static readonly object Gate = new();

    /// <summary>
    /// Matches a drive's Users folder and the next path segment, for example "C:\Users\alice\x"
    /// becoming "C:\Users\&lt;user&gt;\x". The lookahead leaves "Public\" unmasked.
    /// </summary>
    private static readonly Regex UsersPath = new(
        @"([A-Za-z]:\\Users\\)(?!Public\\)[^\\/:*?""<>|\r\n]+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex Bearer = new(
        @"(Bearer\s+)[A-Za-z0-9._~+/=-]+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex KeyValueSecret = new(
        @"((?:password|passwd|pwd|token|secret|api[_-]?key)\s*[:=]\s*[""']?)[^\s""',;]+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Matches 32 or more hex characters bounded by word boundaries.
    /// </summary>
    private static readonly Regex HexSecret = new(
        @"\b[A-Fa-f0-9]{32,}\b",
        RegexOptions.Compiled);
    /// <summary>
    /// Matches runs of 32 or more letters, digits, '_' or '-' that contain at least one digit and
    /// one letter and are not part of a longer run. A 40-letter word with no digit is left alone.
    /// </summary>
    private static readonly Regex TokenSecret = new(
        @"(?<![A-Za-z0-9_\-])(?=[A-Za-z0-9_\-]*\d)(?=[A-Za-z0-9_\-]*[A-Za-z])[A-Za-z0-9_\-]{32,}(?![A-Za-z0-9_\-])",
        RegexOptions.Compiled);
    private static readonly Regex Ipv4 = new(
        @"(?<![\d.])(?:[1-9]\d|1\d\d|2[0-4]\d|25[0-5])(?:\.(?:25[0-5]|2[0-4]\d|1\d\d|[1-9]?\d)){3}(?![\d.])",
        RegexOptions.Compiled);
}
