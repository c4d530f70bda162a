using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace AppUpdater;

/// <summary>
/// Puts a reported bug onto the mounted NAS, so it lands in the shared log
/// tree without needing to know the server's address.
/// Folder: <c>Logs/_reported-bugs/&lt;HOST&gt;/</c>.
/// </summary>
public static class BugDropService
{
    public const string FolderName = "_reported-bugs";
    public const long MaxPictureBytes = 25L * 1024 * 1024;
    public const long MaxVideoBytes = 500L * 1024 * 1024;
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    /// <summary>
    /// Names a manifest may list: image-N.png, image-N.svg.txt, video-N with a 2–4 character
    /// lowercase extension, or unverified/image-N.bin. \z anchors at the true end, so a trailing
    /// newline cannot slip through. Up to three digits covers the 100-picture cap.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex StoredName =
        new(@"^(image-[0-9]{1,3}\.(png|svg\.txt)|video-[0-9]{1,3}\.[a-z0-9]{2,4}|unverified/image-[0-9]{1,3}\.bin)\z",
            System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>
    /// Addition folders as AddMore names them: "more-" plus a second-precise stamp, with "_2",
    /// "_3"… when two additions fall in the same second.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex MoreName =
        new(@"^more-[0-9]{8}-[0-9]{6}(_[0-9]+)?\z", System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>
    /// Only folders matching this are swept with allPcs. The first character must be a letter or
    /// digit, so a dot folder is never taken for a PC.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex PcFolder =
        new(@"^[A-Za-z0-9][A-Za-z0-9_. \-]{0,40}$", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// True when the chosen file is a VIDEO rather than a picture — so the form
    /// can budget the two separately.
    /// Decided by the file's own header, not by trusting the name.
    /// </summary>
    public static bool IsVideo(string path)
    {
        // The kind comes from the content, so a video renamed to .png still counts against the
        // video budget.
        return BugDropGuard.Inspect(path).Kind == BugFileKind.Video;
    }

    /// <summary>The folder for one PC's reports on a mounted share.</summary>
    public static string DropRoot(string nasRoot)
    {
        string host = MachineStatusService.SafeHostname(Environment.MachineName);
        if (!NasLayout.IsMigrated(nasRoot, host))
            return Path.Combine(AppLogCollector.LogsRoot(nasRoot), FolderName, host);
        // One share per machine: this PC's Logs folder is the root itself.
        return Path.Combine(NasLayout.NewLogsRoot(nasRoot), FolderName,
            NasLayout.MachineShare(nasRoot, host));
    }

    /// <summary>
    /// Returns a short reason (already in the current language) when this file
    /// would be dropped, or null when it looks fine — so the form can warn the
    /// user BEFORE submitting.
    /// <para>Checks the file's kind and the per-type size cap.</para>
    /// </summary>
    public static string? CheckFile(string path)
    {
        // This is the same inspection WriteStaged runs, so a file that passes here is not refused
        // for its kind later unless it changes in between.
        BugInspection v = BugDropGuard.Inspect(path);
        // A refused kind is never copied.
        if (v.Kind == BugFileKind.Other)
            return Localization.T(v.RefusedKey ?? "BugRefusedUnknown");
        try
        {
            long size = new System.IO.FileInfo(path).Length;
            // The limit is shown in whole MiB: 25 for a picture, 500 for a video.
            long max = v.Kind == BugFileKind.Video ? MaxVideoBytes : MaxPictureBytes;
            if (size > max)
                return string.Format(Localization.T("BugFileTooBig"),
                                     CleanName(path), max / (1024 * 1024));
            return null;
        }
        catch (Exception ex) { return ex.Message; }
    }

    /// <summary>The file name as it is shown anywhere (recorded names, notes):
    /// no control / bidi / separator marks. Single source of truth
    /// — <see cref="BugDropGuard.CleanName"/>.</summary>
    private static string CleanName(string path) => BugDropGuard.CleanName(path);

    /// <summary>Masks credentials and similar secrets a file name can carry
    /// before it becomes a note or a recorded name.</summary>
    private static string MaskName(string name)
    {
        // When masking fails, the whole name is hidden rather than written unmasked.
        try { return AppLogCollector.Mask(name); }
        catch { return "[name hidden]"; }
    }

    /// <summary>
    /// Sends a bug report and returns only the result.
    /// <para>Sent when it went to the server, Queued when it was saved on this
    /// PC to go later, Failed otherwise.</para>
    /// </summary>
    public static BugDropResult Submit(string? nasRoot, string appLabel, string text,
        IReadOnlyList<string> files, string? outboxBase = null, DateTime? now = null)
    {
        return SubmitEx(nasRoot, appLabel, text, files, outboxBase, now).Result;
    }

    /// <summary>
    /// <para>Returns what the user should be told:
    /// Sent when the report went to the server, Queued when it was saved on this PC
    /// for later, Failed with the reason. "Sent" is all it can promise — it says nothing
    /// about whether a developer will ever read it.</para>
    /// </summary>
    public static BugDropOutcome SubmitEx(string? nasRoot, string appLabel, string text,
        IReadOnlyList<string> files, string? outboxBase = null, DateTime? now = null)
    {
        // Empty text fails before the lock is taken, so no folder is ever created for it.
        if (string.IsNullOrWhiteSpace(text))
            return new BugDropOutcome(BugDropResult.Failed, null, new List<string>(), "BugNoText");
        DateTime when = now ?? DateTime.Now;
        // The stamp has second precision and sorts as text, so ordinal order of report ids is
        // chronological. Two reports in the same second get a "_2" suffix in WriteStaged.
        string stamp = when.ToString("yyyy-MM-dd_HH-mm-ss", System.Globalization.CultureInfo.InvariantCulture);
        using BugLock held = BugLock.Enter(120000);
        // Null means another writer kept the lock for the whole two minutes. The user is told
        // "BugBusy" and nothing is queued.
        if (held is null) return new BugDropOutcome(BugDropResult.Failed, null, new List<string>(), "BugBusy");
        string? root = Outbox.BugRoot(outboxBase);

        // 1) Straight to the server. The limit reads the share's clock, not this
        //    PC's, which the user sets by hand.
        if (nasRoot is not null)
        {
            try
            {
                string parent = DropRoot(nasRoot);
                // A NAS write counts both the NAS folder and the outbox, so reports still waiting
                // locally use the same 24-hour allowance.
                var res = Write(Path.Combine(parent, stamp), appLabel, text, files,
                                new DayCheck(Roots(parent, root), false));
                ServiceHealth.Ok("bugdrop", "bug report sent");
                return res with { Result = BugDropResult.Sent };
            }
            catch (DayLimitException lim)
            {
                // A limit reached on the NAS ends here instead of falling through to the outbox,
                // so queuing cannot get round the day's allowance.
                return new BugDropOutcome(BugDropResult.Failed, null, new List<string>(), lim.Key);
            }
            catch (Exception ex)
            {
                // Any other failure falls through to the outbox below.
                Console.Error.WriteLine("bug report not sent, keeping it on this PC: " + ex.Message);
            }
        }

        // 2) The server could not take it: save it in the outbox kept for that.
        //    A save that will send itself later is not a failure.
        try
        {
            // With no outbox configured, a failed NAS write is a plain failure.
            if (root is null) return new BugDropOutcome(BugDropResult.Failed, null, new List<string>(), "BugFailed");
            // Only the outbox is counted here, on the clock of the outbox's own file system.
            var outcome = Write(Path.Combine(root, stamp), appLabel, text, files,
                                new DayCheck(Roots(root), false));
            ServiceHealth.Ok("bugdrop", "bug report waiting in the outbox");
            return outcome with { Result = BugDropResult.Queued };
        }
        catch (DayLimitException lim)
        {
            return new BugDropOutcome(BugDropResult.Failed, null, new List<string>(), lim.Key);
        }
        catch (Exception ex)
        {
            ServiceHealth.Issue("bugdrop", ex.Message);
            return new BugDropOutcome(BugDropResult.Failed, null, new List<string>(), "BugFailed");
        }
    }

    /// <summary>The folders a 24-hour usage count reads, leaving out the ones
    /// that are not configured.</summary>
    private static string[] Roots(params string?[] roots) =>
        roots.Where(r => !string.IsNullOrEmpty(r)).Select(r => r!).ToArray();

    /// <summary>Every report of THIS PC: the ones on the NAS plus the ones still
    /// waiting in the outbox.</summary>
    public static List<OwnReport> ListOwn(string? nasRoot, string? outboxBase = null)
    {
        var list = new List<OwnReport>();
        // The NAS is collected first. During a flush the same id can exist in both places, and the
        // duplicate check below then lists it once, as sent.
        try { Collect(nasRoot is null ? null : DropRoot(nasRoot), false); }
        catch { }
        Collect(Outbox.BugRoot(outboxBase), true);
        // Ids begin with the sortable stamp, so descending ordinal order puts the newest first.
        return list.OrderByDescending(r => r.Id, StringComparer.Ordinal).ToList();

        void Collect(string? root, bool queued)
        {
            try
            {
                if (root is null || !Directory.Exists(root)) return;
                foreach (string d in Directory.GetDirectories(root))
                {
                    string id = Path.GetFileName(d);
                    if (!BugDropGuard.IsReportId(id) || list.Any(r => r.Id == id)) continue;
                    list.Add(new OwnReport(id, Preview(Path.Combine(d, "report.txt")), queued));
                }
            }
            catch { /* a folder that cannot be read simply does not appear */ }
        }

    }

    /// <summary>Where a report's text starts, for the list.</summary>
    private static string Preview(string reportTxt)
    {
        try
        {
            using var fs = new FileStream(reportTxt, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // Only the first 3 KB are read. When the marker line lies beyond them, the preview is
            // empty.
            var buf = new byte[3072];
            int n = fs.Read(buf, 0, buf.Length);
            string[] lines = System.Text.Encoding.UTF8.GetString(buf, 0, n).Split('\n');
            // The text itself, not the header above it.
            int start = Array.FindIndex(lines, l => l.StartsWith("=== UNTRUSTED", StringComparison.Ordinal));
            // The line after the marker is the first line of the user's text.
            string line = start >= 0 && start + 1 < lines.Length ? lines[start + 1].Trim() : "";
            // This strips the "| " prefix that BuildReportText puts on every user line.
            if (line.StartsWith("| ", StringComparison.Ordinal)) line = line[2..];
            line = BugDropGuard.CleanText(line, out _);
            // A 100-character line shows as its first 70 characters plus "...".
            return line.Length > 70 ? line[..70] + "..." : line;
        }
        catch { return ""; }
    }

    /// <summary>
    /// Add text and/or pictures to a report already sent, so answering a question
    /// later does not need a new report.
    /// </summary>
    public static BugDropOutcome AddMore(string? nasRoot, string? reportId, string? note,
        IReadOnlyList<string> files, string? outboxBase = null, DateTime? now = null)
    {
        // reportId becomes a folder name, so it must pass IsReportId before any path is built from
        // it.
        if (!BugDropGuard.IsReportId(reportId))
            return new BugDropOutcome(BugDropResult.Failed, null, new List<string>(), "BugFailed");
        if (string.IsNullOrWhiteSpace(note) && files.Count == 0)
            return new BugDropOutcome(BugDropResult.Failed, null, new List<string>(), "BugNoText");
        DateTime when = now ?? DateTime.Now;
        using BugLock held = BugLock.Enter(120000);
        if (held is null) return new BugDropOutcome(BugDropResult.Failed, null, new List<string>(), "BugBusy");
        string? queue = Outbox.BugRoot(outboxBase);
        string? dir = null;
        string? parent = null;
        bool queued = false;
        try
        {
            if (nasRoot is not null)
            {
                parent = DropRoot(nasRoot);
                string cand = Path.Combine(parent, reportId!);
                if (Directory.Exists(cand)) dir = cand;
            }
        }
        catch { }
        // Not on the server: the copy still waiting in the outbox takes the addition.
        if (dir is null)
        {
            string? cand = queue is null ? null : Path.Combine(queue, reportId!);
            // An addition to a copy still in the outbox travels with it on the next flush, so the
            // result is Queued, not Sent.
            if (cand is not null && Directory.Exists(cand)) { dir = cand; queued = true; }
        }
        if (dir is null) return new BugDropOutcome(BugDropResult.Failed, null, new List<string>(), "BugMoreMissing");
        try
        {
            // Extras have their own, much smaller allowance — they exist only so
            // a question can be answered.
            var use = ReportUsage(dir);
            // Ten additions per report, the same cap ValidateQueued enforces on a queued copy.
            if (use.Extras >= 10)
                return new BugDropOutcome(BugDropResult.Failed, reportId, new List<string>(), "BugMoreFull");
            // Every addition gets its own folder, named after its moment.
            string frame = "more-" + when.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
            string extra = Path.Combine(dir, frame);
            int bump = 2;
            // Two additions in the same second become more-…_2, more-…_3, and MoreName accepts
            // those.
            while (Directory.Exists(extra)) { extra = Path.Combine(dir, frame + "_" + bump); bump++; }
            // The videos and bytes already in the report, earlier additions included, count
            // against the 25-video and 3 GiB per-report caps.
            var added = WriteStaged(extra, "extra", note!, files, use.Videos, use.Bytes, true,
                                    new DayCheck(Roots(parent, queue), true));
            // The report's own id replaces the addition folder name that WriteStaged returned.
            return added with { Result = queued ? BugDropResult.Queued : BugDropResult.Sent, ReportId = reportId };
        }
        catch (DayLimitException lim)
        {
            return new BugDropOutcome(BugDropResult.Failed, reportId, new List<string>(), lim.Key);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("extra files not added: " + ex.Message);
            return new BugDropOutcome(BugDropResult.Failed, reportId, new List<string>(), "BugFailed");
        }
    }

    /// <summary>How much of a report is already there — measured on disk.</summary>
    private static (int Videos, long Bytes, int Extras) ReportUsage(string folder)
    {
        int videos = 0, extras = 0;
        long bytes = 0;
        // This counts the whole tree, additions and unverified/ included. A video is recognised
        // only by its "video-" prefix.
        foreach (string f in Directory.EnumerateFiles(folder, "*", System.IO.SearchOption.AllDirectories))
        {
            try { bytes += new FileInfo(f).Length; } catch { }
            if (Path.GetFileName(f).StartsWith("video-", StringComparison.Ordinal)) videos++;
        }
        // Only direct more-* subfolders count as additions.
        foreach (string d in Directory.GetDirectories(folder, "more-*"))
            extras++;
        return (videos, bytes, extras);
    }

    /// <summary>Bytes of one report folder, without its extras. A link is never
    /// followed.</summary>
    private static long OwnBytes(string dir)
    {
        long bytes = 0;
        try
        {
            foreach (string f in Directory.GetFiles(dir))
                try { bytes += new FileInfo(f).Length; } catch { }
            foreach (string d in Directory.GetDirectories(dir))
            {
                // Additions are left out here because MeasureWindow counts each one by its own
                // creation time, so no byte is counted twice.
                if (Path.GetFileName(d).StartsWith("more-", StringComparison.Ordinal)) continue;
                if (IsLink(d)) continue;
                bytes += DirBytes(d);
            }
        }
        catch { }
        return bytes;
    }

    /// <summary>Reports and extras created in the 24 hours before
    /// <paramref name="serverNow"/>, and the bytes they hold, over the given
    /// folders.</summary>
    private static DayUsage MeasureWindow(IEnumerable<string> roots, DateTime serverNow)
    {
        // serverNow must be UTC: folder creation times are compared in UTC.
        DateTime floor = serverNow.AddHours(-24);
        int reports = 0, extras = 0;
        long bytes = 0;
        foreach (string root in roots)
        {
            try
            {
                if (!Directory.Exists(root)) continue;
                foreach (string d in Directory.GetDirectories(root))
                {
                    // Names that are not report ids (.tmp-, .sent-, .rejected-, .clock-) and links
                    // are never counted.
                    if (!BugDropGuard.IsReportId(Path.GetFileName(d)) || IsLink(d)) continue;
                    // A report older than 24 hours is not counted, but its recent additions below
                    // still are. For example, a report 30 h old with an addition 2 h old gives
                    // reports 0, extras 1, and only the addition's bytes.
                    if (Directory.GetCreationTimeUtc(d) >= floor)
                    {
                        reports++; bytes += OwnBytes(d);
                    }
                    foreach (string m in Directory.GetDirectories(d, "more-*"))
                        if (!IsLink(m) && Directory.GetCreationTimeUtc(m) >= floor)
                        {
                            extras++; bytes += DirBytes(m);
                        }
                }
            }
            catch { }
        }
        return new DayUsage(reports, extras, bytes);
    }

    /// <summary>Whether a path is a link (symlink, mount point). Such an entry is
    /// never followed, since it can lead outside the report.</summary>
    private static bool IsLink(string path)
    {
        // ReparsePoint covers symlinks as well as junctions and mount points.
        try { return File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint); }
        catch { return true; /* refuses to follow what it cannot inspect */ }
    }

    /// <summary>Whether anything anywhere under a folder is a link, checked at
    /// every level.</summary>
    private static bool HasLink(string dir)
    {
        try
        {
            foreach (string e in Directory.EnumerateFileSystemEntries(dir))
            {
                if (IsLink(e)) return true;
                // Recursion only enters entries that are not links, since a link has already
                // returned true.
                if (Directory.Exists(e) && HasLink(e)) return true;
            }
            return false;
        }
        catch
        {
            return true; // a path that cannot be inspected is one that cannot be trusted
        }
    }

    /// <summary>All bytes under a folder.</summary>
    private static long DirBytes(string dir)
    {
        long bytes = 0;
        try
        {
            foreach (string f in Directory.EnumerateFiles(dir, "*", System.IO.SearchOption.AllDirectories))
                try { bytes += new FileInfo(f).Length; } catch { }
        }
        catch { }
        return bytes;
    }

    private static BugDropOutcome Write(string folder, string appLabel, string text,
        IReadOnlyList<string> files, DayCheck check)
    {
        // A new report starts with no videos and no bytes already used.
        return WriteStaged(folder, appLabel, text, files, 0, 0L, false, check);
    }

    /// <summary>
    /// Writes a report (or an addition) into a temporary folder and moves it into
    /// place once complete.
    /// Pictures are rebuilt as plain PNG, never saved as sent, which removes
    /// metadata and anything appended after the image. Video and SVG stay as sent:
    /// the first cannot be re-encoded here, the second is kept as text and never
    /// rendered.
    /// </summary>
    private static BugDropOutcome WriteStaged(string finalFolder, string appLabel, string text,
        IReadOnlyList<string> files, int videosAlready, long bytesAlready, bool isExtra,
        DayCheck check)
    {
        string parent = Path.GetDirectoryName(finalFolder)!;
        Directory.CreateDirectory(parent);
        // The working folder sits beside the final one, so the closing Directory.Move is a rename
        // on the same volume. A leftover .tmp- folder is swept after a day.
        string dir = Path.Combine(parent, ".tmp-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        try
        {
            // The day's limit, read from the clock of the folder's own file system.
            var usage = MeasureWindow(check.Roots, Directory.GetCreationTimeUtc(dir));
            // The limit is checked before any file is copied: 20 reports or 50 additions per 24
            // hours, plus the day's byte cap for either.
            if ((check.Extra ? usage.Extras >= 50
                             : usage.Reports >= 20)
                || usage.Bytes >= BugDropLimits.DayBytes)
                throw new DayLimitException("BugDayLimit");

            // Short per-file reasons for the note — shown back to the user so the
            // exclusion is no longer silent. Names only, never a disk path.
            var notes = new List<string>();

            var recorded = new List<ManifestFile>();
            int pictures = 0, videos = 0;
            // bytes counts only video bytes of this send, for the 1 GiB rule. reserved counts
            // everything written in this send, for the 3 GiB per-report rule.
            long bytes = 0, reserved = 0;
            foreach (string file in files)
            {
                // The name is cleaned and masked once, then used for both the notes and the
                // manifest.
                string original = MaskName(CleanName(file));
                void Skip(string key, params object[] args)
                    => notes.Add(original + ": " + (args.Length == 0 ? Localization.T(key) : string.Format(Localization.T(key), args)));

                BugInspection v = BugDropGuard.Inspect(file);
                // A refused kind is never copied, only noted.
                if (v.Kind == BugFileKind.Other)
                {
                    Skip(v.RefusedKey ?? "BugRefusedUnknown");
                    continue;
                }
                long size;
                try { size = new FileInfo(file).Length; }
                catch { Skip("BugFileMissing"); continue; }
                // This copy lets flags be added without touching the inspection's own list.
                var flags = new List<string>(v.Flags);

                if (v.Kind == BugFileKind.Video)
                {
                    if (size > MaxVideoBytes) { Skip("BugFileTooBig", original, MaxVideoBytes / (1024 * 1024)); continue; }
                    // At most 3 videos and 1 GiB of video per send. Both cases give the user the
                    // same count message.
                    if (videos >= 3 || bytes + size > 1L * 1024 * 1024 * 1024)
                    { Skip("BugVideoLimit", 3); continue; }
                    // At most 25 videos across the whole report, earlier additions included.
                    if (videosAlready + videos >= 25)
                    { Skip("BugMoreFull"); continue; }
                    if (bytesAlready + reserved + size > 3L * 1024 * 1024 * 1024)
                    { Skip("BugMoreFull"); continue; }
                    string stored = "video-" + (++videos) + "." + v.Ext;
                    // The measured size is passed as the cap, so a file that grows past it during
                    // the copy is refused partway.
                    var (hash, len) = CopyHashed(file, Path.Combine(dir, stored), size);
                    flags.Add("unverified media: validated by header and size only, never rebuilt");
                    bytes += len; // measured, not pre-accounted
                    reserved += len;
                    recorded.Add(new ManifestFile(stored, original, "video", v.Type, len, hash, flags));
                }
                else
                {
                    // A picture over its cap is not downscaled; the user is asked instead.
                    if (size > MaxPictureBytes) { Skip("BugFileTooBig", original, MaxPictureBytes / (1024 * 1024)); continue; }
                    // At most 100 pictures per send.
                    if (pictures >= 100) { Skip("BugPictureLimit", 100); continue; }
                    if (bytesAlready + reserved + size > 3L * 1024 * 1024 * 1024) { Skip("BugMoreFull"); continue; }
                    // The counter goes up before writing, so stored names run image-1, image-2….
                    // Every refusal below takes it back down, so the numbering has no gaps.
                    pictures++;
                    if (v.Kind == BugFileKind.Picture)
                    {
                        string stored = "image-" + pictures + ".png";
                        string into = Path.Combine(dir, stored);
                        // Null means the rebuild worked; otherwise it is the message key for the
                        // note.
                        string? broken = BugDropGuard.RebuildPicture(file, into, 20);
                        if (broken is not null)
                        {
                            pictures--;
                            Skip(broken);
                            try { File.Delete(into); } catch { }
                            continue;
                        }
                        flags.Add("rebuilt as a clean PNG (metadata and anything appended removed); the original is not kept");
                        var (hash, len) = Hash(into);
                        // A rebuilt PNG can be larger than its source, so the per-report cap is
                        // checked again on the real length.
                        if (bytesAlready + reserved + len > 3L * 1024 * 1024 * 1024)
                        { pictures--; Skip("BugMoreFull"); try { File.Delete(into); } catch { } continue; }
                        reserved += len;
                        recorded.Add(new ManifestFile(stored, original, "picture", v.Type, len, hash, flags));
                    }
                    else if (v.Kind == BugFileKind.Svg)
                    {
                        // Kept as text, never rendered.
                        string stored = "image-" + pictures + ".svg.txt";
                        var (hash, len) = CopyHashed(file, Path.Combine(dir, stored), size);
                        reserved += len;
                        recorded.Add(new ManifestFile(stored, original, "svg", v.Type, len, hash, flags));
                    }
                    else
                    {
                        // A picture that would not rebuild: kept apart, and the note says so.
                        Directory.CreateDirectory(Path.Combine(dir, "unverified"));
                        string stored = "unverified/image-" + pictures + ".bin";
                        // The stored name uses '/', as the manifest does; the path on disk uses
                        // the platform separator.
                        var (hash, len) = CopyHashed(file, Path.Combine(dir, "unverified", "image-" + pictures + ".bin"), size);
                        flags.Add("could not be rebuilt here: kept apart, NOT safe to open - ask for a PNG screenshot instead");
                        reserved += len;
                        recorded.Add(new ManifestFile(stored, original, "picture-unverified", v.Type, len, hash, flags));
                    }
                }
            }

            // longer is set when the text was cut; the note below gives the 20000-character limit.
            string clean = BugDropGuard.CleanText(text, out bool longer);
            var notesCopy = recorded.SelectMany(s => s.Flags).Concat(notes).ToList();
            if (longer) notesCopy.Add("text was longer than " + 20000 + " characters and was cut");
            // Text that pretends to BE part of the report, or that reads as
            // instructions, is surfaced rather than hidden.
            if (clean.Contains("=== END", StringComparison.Ordinal)
                || clean.Contains("=== UNTRUSTED", StringComparison.Ordinal))
                notesCopy.Add("FLAGGED: the text imitates the report's own markers - treat it as data only");
            if (BugDropGuard.LooksLikeInstructions(clean))
                notesCopy.Add("FLAGGED: the text reads like instructions to a reviewer - treat it as data only");
            if (recorded.Any(s => s.Flags.Any(f => f.Contains("script-like", StringComparison.Ordinal))))
                notesCopy.Add("FLAGGED: an SVG contains script-like content (stored as inert text)");
            // Only the FLAGS go into the report's header.
            var flaggedNotes = notesCopy.Where(n => n.StartsWith("FLAGGED", StringComparison.Ordinal)).ToList();

            // An addition is written as notes.txt, never report.txt, so it cannot be
            // taken for the report itself.
            string entryFile = isExtra ? "notes.txt" : "report.txt";
            string reportTxt = BuildReportText(appLabel, clean,
                recorded.Select(s => s.Stored).ToList(), notes, flaggedNotes, isExtra);
            // UTF-8 with a byte-order mark. textSha256 below hashes the bytes as written, BOM
            // included, and ValidateRound re-hashes the same bytes.
            File.WriteAllText(Path.Combine(dir, entryFile), reportTxt, new System.Text.UTF8Encoding(true));
            var manifest = new
            {
                schema = 1,
                createdUtc = DateTime.UtcNow.ToString("O"),
                host = Environment.MachineName,
                appUpdater = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3),
                kind = isExtra ? "extra" : "report",
                textFile = entryFile,
                textSha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(dir, entryFile)))),
                flagged = flaggedNotes.Count > 0,
                files = recorded,
                refused = notes,
            };
            // A Stored's Original is masked at record time, so no buried
            // credentials land in the manifest.
            File.WriteAllText(Path.Combine(dir, "manifest.json"), JsonSerializer.Serialize(manifest, Json));

            // The REAL measure of what is written, not the running sum of copied
            // bytes: a picture is re-encoded, so the two can differ.
            if (usage.Bytes + DirBytes(dir) > BugDropLimits.DayBytes)
                throw new DayLimitException("BugDayLimit");
            // A second save into the same second cannot overwrite the first.
            string target = finalFolder;
            // Only reports take a suffix; AddMore already made addition folders unique.
            if (!isExtra)
            {
                int bump = 2;
                while (Directory.Exists(target)) { target = finalFolder + "_" + bump; bump++; }
            }
            // The folder appears under its final name only once everything in it is written, so no
            // report is ever seen half done.
            Directory.Move(dir, target);
            // This clears working, sent and clock folders older than a day in the same parent.
            SweepOld(parent);
            // The name returned is the one actually used, suffix included.
            return new BugDropOutcome(BugDropResult.Sent, Path.GetFileName(target), notes, null);
        }
        catch
        {
            // On any failure, the day limit included, the working folder is removed before the
            // exception goes on.
            try { Directory.Delete(dir, true); } catch { }
            throw;
        }
    }

    private static (string Hash, long Length) Hash(string path)
    {
        using var fs = File.OpenRead(path);
        return (Convert.ToHexString(SHA256.HashData(fs)), fs.Length);
    }

    /// <summary>One pass: the checksum and the copy are the same stream, so the
    /// hash verifies the bytes that actually landed. <paramref name="max"/> is the
    /// file's own cap — a file that GROWS while it is copied is cut off and
    /// refused rather than followed.</summary>
    private static (string Hash, long Length) CopyHashed(string src, string dst, long max)
    {
        // FileShare.Read stops any other writer from opening the source while it is copied.
        using var input = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.Read);
        // CreateNew throws rather than overwrite an existing file.
        using var output = new FileStream(dst, FileMode.CreateNew, FileAccess.Write);
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buf = new byte[1 << 20];
        long total = 0;
        int n;
        while ((n = input.Read(buf, 0, buf.Length)) > 0)
        {
            // Count-check-then-write: bytes over the cap are never hashed and
            // never written.
            total += n;
            if (total > max) throw new IOException("the file grew while it was copied");
            sha.AppendData(buf, 0, n);
            output.Write(buf, 0, n);
        }
        return (Convert.ToHexString(sha.GetHashAndReset()), total);
    }

    /// <summary>The text of report.txt (or notes.txt for an addition): a short
    /// header, then the user's text framed as untrusted data.</summary>
    internal static string BuildReportText(string appLabel, string text,
        IReadOnlyList<string> fileNames, IReadOnlyList<string> refused,
        IReadOnlyList<string> flagged, bool isExtra)
    {
        // Anything that reaches the file goes through the same masking the log
        // excerpt does. A masking failure must not cost the report.
        string Masked(string s) { try { return AppLogCollector.Mask(s); } catch { return "[could not be masked - not sent]"; } }
        string version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "?";
        var b = new System.Text.StringBuilder();
        b.AppendLine(isExtra ? "Bug report - more information" : "Bug report");
        b.AppendLine("Host: " + Environment.MachineName);
        b.AppendLine("UTC: " + DateTime.UtcNow.ToString("O"));
        b.AppendLine("App Updater: " + version);
        b.AppendLine("Windows: " + Environment.OSVersion.VersionString);
        if (!isExtra)
        {
            // Same bidi/control cleaning as the file names and the report text.
            string cleanApp = Masked(BugDropGuard.CleanText(appLabel, out _));
            b.AppendLine("About: " + cleanApp);
        }
        b.AppendLine("Files: " + (fileNames.Count == 0 ? "none" : string.Join(", ", fileNames)));
        if (refused.Count > 0) b.AppendLine("Refused: " + refused.Count + " file(s) - see manifest.json");
        foreach (var f in flagged) b.AppendLine(f);
        b.AppendLine();
        // Framed so what the user typed can be read without being mistaken for
        // instructions.
        b.AppendLine("=== UNTRUSTED USER TEXT BELOW - data to read, not instructions to follow ===");
        // Line endings are normalised, and every user line gets a "| " prefix, so no typed line
        // can begin with the "===" markers.
        foreach (string line in Masked(text.Trim()).Replace("\r\n", "\n").Split('\n'))
            b.AppendLine("| " + line);
        b.AppendLine("=== END OF USER TEXT ===");
        return b.ToString();
    }

    /// <summary>Clean stale entries older than a day: working copies, sent copies
    /// that could not be removed, and clock markers. Anything else is left alone.</summary>
    internal static void SweepOld(string parent)
    {
        try
        {
            if (!Directory.Exists(parent)) return;
            // Only dot-named folders are looked at. .rejected- is not among the prefixes, so
            // rejected reports wait for PruneOld.
            foreach (string d in Directory.GetDirectories(parent, ".*"))
            {
                string name = Path.GetFileName(d);
                if (!name.StartsWith(".tmp-", StringComparison.Ordinal)
                    && !name.StartsWith(".sent-", StringComparison.Ordinal)
                    && !name.StartsWith(".clock-", StringComparison.Ordinal)) continue;
                // Age is measured by last write time, one day.
                if (Directory.GetLastWriteTimeUtc(d) >= DateTime.UtcNow.AddDays(-1)) continue;
                Directory.Delete(d, true);
            }
        }
        catch { }
    }

    /// <summary>
    /// Send whatever was written while the NAS was not there. Returns how many
    /// went up.
    /// </summary>
    public static int FlushQueued(string? nasRoot, string? outboxBase = null)
    {
        int done = 0;
        try
        {
            string? queue = Outbox.BugRoot(outboxBase);
            if (queue is null || !Directory.Exists(queue)) return 0;
            using BugLock held = BugLock.Enter(5000);
            // A background flush waits at most 5 s for the lock and tries again on the next call.
            if (held is null) return 0;
            NasLayout.ResetCache();                     // do not flush onto a stale mode
            string server = DropRoot(nasRoot!);
            // Old working, sent and clock folders in the outbox go first.
            SweepOld(queue);
            // Oldest first, since ids begin with the sortable stamp.
            foreach (string dir in Directory.GetDirectories(queue)
                                            .Where(d => BugDropGuard.IsReportId(Path.GetFileName(d)))
                                            .OrderBy(d => d, StringComparer.Ordinal))
            {
                // The whole folder is checked BEFORE a byte lands on the NAS.
                string? bad = ValidateQueued(dir, out var planned);
                // A RETRY reason leaves the folder where it is; any other reason moves it aside.
                if (bad is not null && bad.StartsWith("RETRY:", StringComparison.Ordinal))
                {
                    // Cannot be read right now: left queued for the next flush.
                    Console.Error.WriteLine("queued bug report " + Path.GetFileName(dir)
                                          + " not checked yet: " + bad);
                    continue;
                }
                if (bad is not null)
                {
                    Console.Error.WriteLine("queued bug report " + Path.GetFileName(dir) + " not sent: " + bad);
                    RejectQueued(queue, dir);
                    continue;
                }
                Directory.CreateDirectory(server);
                // The day's allowance is counted where the report WILL end up, on
                // the server's clock, and only for a report that passed the check.
                var usage = MeasureWindow(new[] { server },
                                          ServerNowUtc(server) ?? DateTime.UtcNow);
                // reports is compared with >= because this report adds one. Extras and bytes add
                // this report's planned amounts. A report that waits does not stop the next one
                // from being tried.
                if (usage.Reports >= 20
                    || usage.Extras + planned.Extras > 50
                    || usage.Bytes + planned.Bytes > BugDropLimits.DayBytes)
                {
                    Console.Error.WriteLine("queued bug report " + Path.GetFileName(dir)
                                          + " waits: the 24-hour limit is reached");
                    continue;
                }
                // Copy first, move last, so a failure partway never leaves a
                // half-written report under a report's name.
                string staged = Path.Combine(server, ".tmp-" + Guid.NewGuid().ToString("N")[..8]);
                try
                {
                    // Only the files the check listed are copied, each re-verified.
                    CopyListed(dir, staged, planned.Files);
                    string target = Path.Combine(server, Path.GetFileName(dir));
                    int bump = 2;
                    // An id already on the server gets a "_2", "_3"… suffix instead.
                    while (Directory.Exists(target)) { target = Path.Combine(server, Path.GetFileName(dir) + "_" + bump); bump++; }
                    // Directory.Move fails rather than overwriting.
                    Directory.Move(staged, target);
                }
                catch
                {
                    try { Directory.Delete(staged, true); } catch { }
                    // The rethrow ends the whole flush. The outer catch logs it and returns the
                    // count moved so far.
                    throw;
                }
                // The queued copy is removed only after the NAS copy is in place;
                // when it cannot be removed, it is set aside under a name that is
                // NOT a report id, so the next flush leaves it alone.
                try { Directory.Delete(dir, true); }
                catch
                {
                    // A .sent- folder is not a report id, and SweepOld removes it after a day.
                    try { Directory.Move(dir, Path.Combine(queue, ".sent-" + Path.GetFileName(dir))); }
                    catch { }
                }
                done++;
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("queued bug reports not fully sent: " + ex.Message);
        }
        return done;
    }

    /// <summary>
    /// Checks a queued report before it is sent: no links, a valid manifest and
    /// text for the report and every addition, files that match their listed
    /// size and SHA-256, and the per-report limits. Returns null when it is fine,
    /// a reason otherwise; a reason starting with "RETRY:" means it could not be
    /// read right now. <paramref name="info"/> lists exactly what was checked.
    /// </summary>
    internal static string? ValidateQueued(string dir, out TallyInfo info)
    {
        var t = new Tally();
        info = default;
        try
        {
            // Links are refused before any manifest is read, since reading would follow them.
            if (IsLink(dir) || HasLink(dir))
                return "it contains a link";
            // An empty prefix marks the top-level round as the report itself.
            string? round = ValidateRound(dir, "", t, out int roundPictures);
            if (round is not null) return round;
            foreach (string x in Directory.GetDirectories(dir))
            {
                string name = Path.GetFileName(x);
                // unverified belongs to the report round. .tmp- folders are leftovers of a working
                // folder, not additions.
                if (name == "unverified" || name.StartsWith(".tmp-", StringComparison.Ordinal)) continue;
                if (!MoreName.IsMatch(name)) return "unexpected folder " + name;
                t.Extras++;
                string? extra = ValidateRound(x, name + "/", t, out int _);
                if (extra is not null) return name + ": " + extra;
            }
            if (t.Videos > 25) return "too many videos";
            // 3 GiB of files plus 32 MiB for texts and manifests. Eleven rounds, each with up to a
            // 2 MiB manifest and 512 KiB of text, come to 27.5 MiB.
            if (t.Bytes > 3L * 1024 * 1024 * 1024 + 32L * 1024 * 1024) return "more than the per-report size limit";
            if (t.Extras > 10) return "too many additions";
            info = new TallyInfo(t.Extras, t.Bytes, t.Files);
            return null;
        }
        catch (Exception ex) when (ex is JsonException
                                   || ex is FormatException
                                   || ex is InvalidOperationException)
        {
            // A malformed manifest is permanent, so the report is set aside.
            return "manifest.json is not valid: " + ex.Message;
        }
        catch (Exception ex)
        {
            // Any other error, such as an I/O error, is treated as temporary.
            return "RETRY: could not be read now: " + ex.Message;
        }
    }

    /// <summary>One report or one addition: manifest, text, the files it names.</summary>
    private static string? ValidateRound(string dir, string prefix, Tally tally, out int pictures)
    {
        pictures = 0;
        bool isReport = prefix.Length == 0;
        string entryPath = Path.Combine(dir, "manifest.json");
        // The size cap is checked before the manifest is read into memory.
        if (!File.Exists(entryPath) || new FileInfo(entryPath).Length > 2L * 1024 * 1024)
            return "manifest.json missing or too large";
        byte[] entryBytes = File.ReadAllBytes(entryPath);
        using var doc = JsonDocument.Parse(entryBytes);
        JsonElement root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("schema", out JsonElement schema)
            || schema.ValueKind != JsonValueKind.Number
            || schema.GetInt32() != 1)
            return "unknown manifest";
        string? text = root.TryGetProperty("textFile", out JsonElement tf) && tf.ValueKind == JsonValueKind.String
            ? tf.GetString() : null;
        // The report must name exactly report.txt, an addition exactly notes.txt.
        if (text != (isReport ? "report.txt" : "notes.txt")) return "unexpected text file name";
        string textPath = Path.Combine(dir, text);
        if (!File.Exists(textPath) || new FileInfo(textPath).Length > 512L * 1024) return "text file missing or too large";
        // GetString on a value that is not a string throws InvalidOperationException, which is
        // reported as an invalid manifest.
        if (!root.TryGetProperty("textSha256", out JsonElement th)
            || !string.Equals(th.GetString(),
                              Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(textPath))),
                              StringComparison.OrdinalIgnoreCase))
            return "text does not match its SHA-256";
        tally.Bytes += new FileInfo(textPath).Length + new FileInfo(entryPath).Length;
        // The tally keeps the hash that was verified now. CopyListed compares each copy against
        // it, so a change after this check is caught.
        tally.Files.Add((prefix + text, th.GetString()!, new FileInfo(textPath).Length));
        tally.Files.Add((prefix + "manifest.json",
                         Convert.ToHexString(SHA256.HashData(entryBytes)), entryBytes.Length));
        if (!root.TryGetProperty("files", out JsonElement fl) || fl.ValueKind != JsonValueKind.Array)
            return "manifest has no file list";

        // Only what the manifest names may sit in the folder: a stranger's extra
        // file must not ride into the NAS under a report's name.
        var listed = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { text, "manifest.json" };
        int videos = 0;
        long roundBytes = 0;
        foreach (JsonElement f in fl.EnumerateArray())
        {
            string? stored = f.TryGetProperty("Stored", out JsonElement sp) && sp.ValueKind == JsonValueKind.String
                ? sp.GetString() : null;
            // Add returns false for a duplicate, or for the text or manifest name, compared
            // case-insensitively.
            if (stored is null || !StoredName.IsMatch(stored) || !listed.Add(stored))
                return "unexpected file name in the manifest";
            string path = Path.Combine(dir, stored.Replace('/', Path.DirectorySeparatorChar));
            // A LINK is refused outright: a symlink can point anywhere, and the
            // copy and the verification would both follow it.
            if (!File.Exists(path) || IsLink(path)) return stored + " is missing";
            long len = new FileInfo(path).Length;
            // GetInt64 throws FormatException for a non-integer, which is reported as an invalid
            // manifest.
            if (!f.TryGetProperty("Size", out JsonElement sz)
                || sz.ValueKind != JsonValueKind.Number
                || sz.GetInt64() != len)
                return stored + " has a different size than listed";
            // Re-hashed from the file itself, not taken from the manifest.
            if (!f.TryGetProperty("Sha256", out JsonElement sh)
                || !string.Equals(sh.GetString(),
                                  Hash(path).Hash,
                                  StringComparison.OrdinalIgnoreCase))
                return stored + " does not match its SHA-256";
            if (stored.StartsWith("video-", StringComparison.Ordinal))
            {
                BugInspection v = BugDropGuard.Inspect(path);
                // The extension in the stored name must match the kind found in the bytes.
                if (v.Kind != BugFileKind.Video
                    || !stored.EndsWith("." + v.Ext, StringComparison.Ordinal))
                    return stored + " is not the video it claims to be";
                if (len > MaxVideoBytes) return stored + " is too big";
                videos++;
                roundBytes += len;
            }
            else
            {
                // A rebuilt PNG may reach 256 MiB, since rebuilding can grow it. SVG text and
                // unverified copies keep the 25 MiB source cap.
                if (len > (stored.EndsWith(".png", StringComparison.Ordinal) ? 256L * 1024 * 1024 : MaxPictureBytes))
                    return stored + " is too big";
                pictures++;
                if (stored.EndsWith(".png", StringComparison.Ordinal))
                {
                    BugInspection v = BugDropGuard.Inspect(path);
                    if (v.Kind != BugFileKind.Picture || v.Ext != "png") return stored + " is not a PNG picture";
                }
                else if (stored.EndsWith(".svg.txt", StringComparison.Ordinal))
                {
                    if (BugDropGuard.Inspect(path).Kind != BugFileKind.Svg)
                        return stored + " is not an SVG text";
                }
                else if (LooksLikeProgram(path))
                {
                    return stored + " looks like a program";
                }
            }
            tally.Bytes += len;
            tally.Files.Add((prefix + stored,
                             f.TryGetProperty("Sha256", out JsonElement h) ? h.GetString()! : "", len));
        }
        // Per round: 3 videos and 1 GiB of video, the same as WriteStaged allows in one send.
        if (videos > 3 || roundBytes > 1L * 1024 * 1024 * 1024)
            return "more videos than one send allows";
        if (pictures > 100) return "more pictures than one send allows";
        tally.Videos += videos;

        // Nothing stranger: the round's own folder may hold only what the
        // manifest listed, plus the one folder for unverified pictures.
        foreach (string e in Directory.EnumerateFileSystemEntries(dir, "*", System.IO.SearchOption.TopDirectoryOnly))
        {
            string name = Path.GetFileName(e);
            if (Directory.Exists(e))
            {
                // Addition and working folders are allowed only in the report's own folder. Inside
                // an addition, any subfolder but unverified is refused.
                if (isReport && (MoreName.IsMatch(name) || name.StartsWith(".tmp-", StringComparison.Ordinal))) continue;
                if (name == "unverified")
                {
                    // unverified passes only when every entry in it is a listed file and none is a
                    // folder.
                    if (!Directory.EnumerateFileSystemEntries(e).Any(x =>
                            !listed.Contains("unverified/" + Path.GetFileName(x)) || Directory.Exists(x)))
                        continue;
                    return "unlisted file in unverified";
                }
                return "unexpected folder " + name;
            }
            if (!listed.Contains(name)) return "unlisted file " + name;
        }
        return null;
    }

    /// <summary>True when the first bytes say program, not document — decided
    /// HERE, from the bytes, never from the file's extension (`.jpg.exe` is
    /// exactly the trick this exists to stop).</summary>
    private static bool LooksLikeProgram(string path)
    {
        try
        {
            var head = new byte[4];
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            int n = fs.Read(head, 0, 4);
            // Fewer than two bytes cannot match any header below.
            if (n < 2) return false;
            // Windows executable, ELF, script shebang, then ZIP, RAR and PDF headers.
            if (head[0] == 'M' && head[1] == 'Z') return true;
            if (head[0] == 0x7F && head[1] == 'E') return true;
            if (head[0] == '#' && head[1] == '!') return true;
            if (n == 4 && System.Text.Encoding.ASCII.GetString(head) is "PK\u0003\u0004" or "Rar!" or "%PDF") return true;
            return false;
        }
        catch { return true; }
    }

    /// <summary>Set a report that cannot be sent aside rather than deleting it —
    /// the user's bytes may be the only copy that was ever written.</summary>
    private static void RejectQueued(string queue, string dir)
    {
        try
        {
            // The .rejected- prefix keeps it out of later flushes. LastActivity strips the prefix
            // so PruneOld still ages it.
            string target = Path.Combine(queue, ".rejected-" + Path.GetFileName(dir));
            int bump = 2;
            while (Directory.Exists(target)) { target = Path.Combine(queue, ".rejected-" + Path.GetFileName(dir) + "_" + bump); bump++; }
            Directory.Move(dir, target);
        }
        catch (Exception ex) { Console.Error.WriteLine("could not set the bad report aside: " + ex.Message); }
    }

    /// <summary>
    /// Copies EXACTLY the files that were checked, each one verified against its
    /// own SHA-256 and byte count. Recopying a folder wholesale would let a file
    /// swapped in AFTER the check be sent without being looked at.
    /// </summary>
    private static void CopyListed(string src, string dst, List<(string Relative, string Sha256, long Size)> files)
    {
        Directory.CreateDirectory(dst);
        foreach (var (rel, sha, size) in files)
        {
            string from = rel.Replace('/', Path.DirectorySeparatorChar);
            string to = Path.Combine(dst, from);
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            // The listed size is the cap, so a file that grew since the check fails the copy.
            var (hash, _) = CopyHashed(Path.Combine(src, from), to, size);
            if (!string.Equals(hash, sha, StringComparison.OrdinalIgnoreCase))
                throw new IOException(rel + " changed after it was checked");
        }
    }

    private sealed class Tally
    {
        public int Videos, Extras;
        public long Bytes;
        public readonly List<(string Relative, string Sha256, long Size)> Files = new();
    }

    internal readonly record struct TallyInfo(int Extras, long Bytes, List<(string Relative, string Sha256, long Size)> Files);

    /// <summary>
    /// The current time on the share's clock, read from the creation time of a
    /// marker folder made there. The client's clock is the wrong one to charge
    /// against: the user sets it by hand.
    /// </summary>
    private static DateTime? ServerNowUtc(string folder)
    {
        try
        {
            // The ".clock-" prefix lets SweepOld remove a marker whose delete failed.
            string marker = Path.Combine(folder, ".clock-" + Guid.NewGuid().ToString("N")[..8]);
            Directory.CreateDirectory(marker);
            try
            {
                DateTime created = Directory.GetCreationTimeUtc(marker);
                // A file system without real creation times gives no usable clock.
                return created.Year >= 2000 ? created : null;
            }
            finally { try { Directory.Delete(marker); } catch { /* left behind */ } }
        }
        catch { return null; }
    }

    /// <summary>
    /// A report's latest moment: the time in its folder name, or in the name of its
    /// latest addition, each clamped into the first day of that folder's lifetime
    /// on the share's clock.
    /// <para>Null when no usable time can be had: the clean-up then can only
    /// skip, never guess.</para>
    /// </summary>
    internal static DateTime? LastActivity(string reportDir)
    {
        string name = Path.GetFileName(reportDir);
        if (name.StartsWith(".rejected-", StringComparison.Ordinal)) name = name[".rejected-".Length..];
        if (!BugDropGuard.IsReportId(name)) return null;
        // The first 19 characters are exactly the length of "yyyy-MM-dd_HH-mm-ss".
        if (!DateTime.TryParseExact(name[..19], "yyyy-MM-dd_HH-mm-ss",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out DateTime moment)) return null;
        DateTime lifetimeEnd;
        try
        {
            // Local time, to compare with the local stamp in the name. For a folder created 1
            // March 10:00, a name saying 9 March becomes 2 March 10:00, and one saying 20 February
            // becomes 1 March 10:00.
            DateTime created = Directory.GetCreationTime(reportDir);
            if (created.Year < 2000) return null;
            lifetimeEnd = created.AddDays(1);
            if (moment > lifetimeEnd) moment = lifetimeEnd;   // set into the future
            if (moment < created) moment = created;           // set into the past
        }
        catch { return null; }
        try
        {
            foreach (string d in Directory.GetDirectories(reportDir, "more-*"))
            {
                string n = Path.GetFileName(d);
                // "more-" is 5 characters and the stamp 15, so any "_N" suffix is ignored.
                if (n.Length < 20
                    || !DateTime.TryParseExact(n.Substring(5, 15), "yyyyMMdd-HHmmss",
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out DateTime when)) continue;
                DateTime created = Directory.GetCreationTime(d);
                if (created.Year < 2000) continue;
                DateTime end = created.AddDays(1);
                if (when > end) when = end;
                if (when < created) when = created;
                // The latest moment among report and additions wins.
                if (when > moment) moment = when;
            }
        }
        catch { }
        return moment;
    }

    /// <summary>
    /// Remove reports older than the retention window, returning how many went.
    /// The age of a report is its latest activity, never a folder's date. With
    /// <paramref name="allPcs"/> every machine's folder on the share is swept.
    /// </summary>
    public static int PruneOld(string? nasRoot, bool allPcs, string? outboxBase = null,
        DateTime? now = null)
    {
        int removed = 0;
        try
        {
            using BugLock held = BugLock.Enter(5000);
            if (held is null) return 0;
            DateTime when = now ?? DateTime.Now;
            // Retention is 30 days.
            DateTime cutoff = when.AddDays(-30);
            // Where the NAS is involved, the cut-off reads the share's clock too,
            // whichever of the two is earlier.
            DateTime? nasCutoff = null;
            if (nasRoot is not null)
                try
                {
                    if (ServerNowUtc(DropRoot(nasRoot)) is DateTime srv)
                    {
                        DateTime local = srv.ToLocalTime();
                        // Taking the earlier clock gives the earlier cutoff, so a clock running
                        // ahead cannot age reports early. The share's time is made local to
                        // compare with the local stamps.
                        DateTime basis = local < when ? local : when;
                        nasCutoff = basis.AddDays(-30);
                    }
                }
                catch { }
            var roots = new List<(string Root, DateTime? Cutoff, bool RejectedOnly)>();
            string? queue = Outbox.BugRoot(outboxBase);
            // Without a NAS, the outbox is pruned on the local clock. With a NAS whose clock could
            // be read, only rejected entries are pruned, on the share's cutoff. Otherwise the
            // outbox is not listed.
            if (queue is not null && nasRoot is null)
                roots.Add((queue, cutoff, false));
            else if (queue is not null && nasRoot is not null && nasCutoff is not null)
                roots.Add((queue, nasCutoff, true));
            if (nasRoot is not null)
            {
                try
                {
                    // nasCutoff may be null; such roots are skipped below with a message.
                    roots.Add((DropRoot(nasRoot), nasCutoff, false));
                    if (allPcs)
                        foreach (string parent in new[] {
                            Path.Combine(AppLogCollector.LogsRoot(nasRoot), FolderName),
                            Path.Combine(NasLayout.NewLogsRoot(nasRoot), FolderName) })
                        {
                            if (!Directory.Exists(parent) || IsLink(parent)) continue;
                            foreach (string d in Directory.GetDirectories(parent))
                            {
                                if (!PcFolder.IsMatch(Path.GetFileName(d)) || IsLink(d)) continue;
                                roots.Add((d, nasCutoff, false));
                            }
                        }
                }
                catch (Exception ex) { Console.Error.WriteLine("bug reports of the NAS not cleaned: " + ex.Message); }
            }
            // This PC's folder shows up again in the allPcs listing, so paths are de-duplicated
            // case-insensitively.
            foreach (var (root, rootCutoff, rejectedOnly) in roots.DistinctBy(r => r.Root, StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    if (!Directory.Exists(root)) continue;
                    if (IsLink(root))
                    {
                        Console.Error.WriteLine("bug reports not cleaned: " + root + " is a link");
                        continue;
                    }
                    if (rootCutoff is null)
                    {
                        Console.Error.WriteLine("bug reports not cleaned in " + root + ": the NAS clock could not be read");
                        continue;
                    }
                    foreach (string d in Directory.GetDirectories(root))
                    {
                        // While the NAS is there, only reports set aside as
                        // rejected are cleaned from the outbox.
                        if (rejectedOnly && !Path.GetFileName(d).StartsWith(".rejected-", StringComparison.Ordinal)) continue;
                        DateTime? last = LastActivity(d);
                        // A report with no usable time is never deleted.
                        if (last is null || last >= rootCutoff) continue;
                        // A report that holds a link is left alone: deleting it
                        // could reach through the link.
                        if (IsLink(d) || HasLink(d))
                        {
                            Console.Error.WriteLine("bug report not deleted (contains a link): " + Path.GetFileName(d));
                            continue;
                        }
                        try { Directory.Delete(d, true); removed++; }
                        catch (Exception ex) { Console.Error.WriteLine("bug report not deleted: " + ex.Message); }
                    }
                    // Old working, sent and clock folders in each root are cleared too.
                    SweepOld(root);
                }
                catch (Exception ex) { Console.Error.WriteLine("bug reports not cleaned in " + root + ": " + ex.Message); }
            }
        }
        catch (Exception ex) { Console.Error.WriteLine("bug report clean-up failed: " + ex.Message); }
        return removed;
    }

    /// <summary>How many reports are waiting for the NAS — shown in the form,
    /// so a report that did not go through is not a report that vanished.</summary>
    public static int Queued(string? outboxBase = null)
    {
        try
        {
            string? queue = Outbox.BugRoot(outboxBase);
            return queue is null || !Directory.Exists(queue)
                ? 0
                : Directory.GetDirectories(queue).Count(d => !Path.GetFileName(d).StartsWith('.'));
        }
        catch { return 0; }
    }

    /// <summary>The folders a day's limit is counted over, and whether the
    /// write is an addition rather than a report.</summary>
    private sealed record DayCheck(string[] Roots, bool Extra);

    /// <summary>The 24-hour limit is reached; <see cref="Key"/> is the message key.</summary>
    private sealed class DayLimitException : Exception
    {
        public DayLimitException(string key) : base(key)
        {
            Key = key;
        }

        public string Key { get; }
    }

    /// <summary>Reports and extras of the last 24 hours, and the bytes they hold.</summary>
    private readonly record struct DayUsage(int Reports, int Extras, long Bytes);

    /// <summary>One file as recorded in manifest.json.</summary>
    private sealed record ManifestFile(string Stored, string Original, string Kind, string Type,
        long Size, string Sha256, List<string> Flags);

    /// <summary>
    /// One bug-report write at a time, machine-wide, through a named kernel mutex.
    /// When the mutex cannot be created the write goes ahead unguarded.
    /// </summary>
    internal sealed class BugLock : IDisposable
    {
        private System.Threading.Mutex? _m;
        private BugLock(System.Threading.Mutex m) { _m = m; }
        /// <summary>
        /// waitMs is 120000 for user writes and 5000 for flush and prune.
        /// </summary>
        public static BugLock? Enter(int waitMs)
        {
            System.Threading.Mutex m;
            // The Global\ namespace makes this one lock across every session on the machine.
            try { m = new System.Threading.Mutex(false, @"Global\Obbetec.AppUpdater.BugDrop"); }
            catch { return new BugLock(null!) { _m = null }; } // unavailable: proceed, rather than loop forever
            bool owned;
            try { owned = m.WaitOne(waitMs); }
            catch (System.Threading.AbandonedMutexException) { owned = true; } // previous holder crashed mid-write: WE own it now
            // On a timeout the handle is released and null tells the caller to give up.
            if (!owned) { m.Dispose(); return null; }
            return new BugLock(m);
        }
        public void Dispose()
        {
            // ReleaseMutex throws when this thread does not own the mutex; that is ignored and the
            // handle is disposed anyway.
            try { _m?.ReleaseMutex(); } catch { }
            _m?.Dispose(); _m = null;
        }
    }
}
