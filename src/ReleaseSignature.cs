/*
 * Verifies per-release ECDSA signatures over a canonical text of each feed entry, using public
 * keys read once from an embedded resource, and rolls the outcomes into a health entry. Observe
 * calls Check for every entry, logs each problem state once per feed, version and state, and
 * stores per-state counts for the feed. Report then sums the counts of all feeds seen so far. All
 * shared state sits in static collections guarded by Gate, so callers on different threads share
 * one log and one tally.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace AppUpdater;

/// <summary>Signing the release feed. The public keys ship embedded in the exe as an assembly resource, so they cannot be swapped at runtime by replacing a file next to it. Without a key nothing is checked. This phase only observes: results are logged and reported, nothing is blocked.</summary>
public static class ReleaseSignature {
    public const string Format = "obbetec-release-v1";
    /// <summary>Unsigned entries dated on or after this date count as unsigned; older ones count as legacy.</summary>
    public const string RequiredFrom = "2026-12-01";

    private static readonly object Gate = new();
    /// <summary>
    /// Log keys already written, so a feed that is fetched repeatedly logs each bad version only
    /// once per process.
    /// </summary>
    private static readonly HashSet<string> Logged = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Latest count array per feed, indexed by SignatureState value. A new Observe for the same
    /// feed replaces its counts instead of adding to them.
    /// </summary>
    private static readonly Dictionary<string, int[]> PerFeed = new(StringComparer.OrdinalIgnoreCase);
    private static IReadOnlyList<(string Id, string Spki)>? _embedded;
    // Override for tests only.
    internal static IReadOnlyList<(string Id, string Spki)>? KeysForTest;

    public static byte[] CanonicalBytes(string feedId, ReleaseEntry e) {
        // Six fixed lines, then one line per file, joined by \n with no trailing newline. The feed
        // id and hashes are lowercased, so case differences in the feed leave the bytes unchanged.
        // Version, file name and date are used as given.
        var lines = new List<string> { Format, (feedId ?? "").ToLowerInvariant(), e.Version ?? "", e.File ?? "", (e.Sha256 ?? "").ToLowerInvariant(), e.Date ?? "" };
        foreach (ReleaseFileHash f in (e.Files ?? new()).OrderBy(f => f.Name, Comparer<string>.Create((a, b) => ByteCompare(Encoding.UTF8.GetBytes(a ?? ""), Encoding.UTF8.GetBytes(b ?? ""))))) // Byte-wise UTF-8 order, independent of culture.
            lines.Add(f.Name + "\t" + (f.Sha256 ?? "").ToLowerInvariant());
        return Encoding.UTF8.GetBytes(string.Join("\n", lines));
    }

    /// <summary>Compares two byte arrays byte by byte; on a common prefix the shorter one comes first.</summary>
    private static int ByteCompare(byte[] a, byte[] b) { for (int i = 0; i < Math.Min(a.Length, b.Length); i++) if (a[i] != b[i]) return a[i] < b[i] ? -1 : 1; return a.Length.CompareTo(b.Length); }

    /// <summary>The keys shipped with this build. Empty: no check at all in any phase.</summary>
    public static IReadOnlyList<(string Id, string Spki)> Keys() {
        if (KeysForTest != null) return KeysForTest;
        lock (Gate) {
            // Cached after the first load, including an empty list, so a missing or unreadable
            // resource is never retried.
            if (_embedded != null) return _embedded;
            var k = new List<(string Id, string Spki)>();
            try {
                using Stream? s = Assembly.GetExecutingAssembly().GetManifestResourceStream("AppUpdater.signing-keys.txt");
                if (s != null) using (var r = new StreamReader(s, Encoding.UTF8)) {
                    foreach (string raw in r.ReadToEnd().Split('\n')) {
                        string line = raw.Trim();
                        if (line.Length == 0 || line.StartsWith('#')) continue; // First whitespace ends the id. Base64 has no spaces.
                        string[] f = line.Split(new[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
                        // Lines without a second field are skipped. A line "a1 KEY" gives id a1,
                        // and the text after the first space or tab becomes the base64 key.
                        if (f.Length == 2) k.Add((f[0], f[1].Trim()));
                    }
                }
            } catch (Exception ex) { Console.Error.WriteLine("signing keys: " + ex.Message); }
            return _embedded = k;
        }
    }

    public static SignatureState Check(string feedId, ReleaseEntry e, IReadOnlyList<(string Id, string Spki)>? keys = null) {
        keys ??= Keys();
        if (keys.Count == 0) return SignatureState.NoKeysConfigured;
        // With no signature, a date at or after RequiredFrom in ordinal text order gives
        // UnsignedNew. Earlier or missing dates give Legacy, because an empty string sorts first.
        if (string.IsNullOrWhiteSpace(e.Signature)) return string.CompareOrdinal(e.Date ?? "", RequiredFrom) >= 0 ? SignatureState.UnsignedNew : SignatureState.Legacy;
        try {
            // A KeyId limits the check to the keys with that id; none matching is UnknownKey. Without a KeyId every configured key is tried.
            IReadOnlyList<(string Id, string Spki)> cand = string.IsNullOrEmpty(e.KeyId) ? keys : keys.Where(k => string.Equals(k.Id, e.KeyId, StringComparison.Ordinal)).ToList();
            if (cand.Count == 0) return SignatureState.UnknownKey;
            // Computed once, before the key loop. A malformed signature string throws here and
            // ends in the catch.
            byte[] canon = CanonicalBytes(feedId, e), sig = Convert.FromBase64String(e.Signature);
            foreach ((string _, string spki) in cand) {
                using var ec = ECDsa.Create();
                ec.ImportSubjectPublicKeyInfo(Convert.FromBase64String(spki), out _);
                // The signature must be in DER form. The first key that verifies returns Valid,
                // and the remaining keys are not tried.
                if (ec.VerifyData(canon, sig, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)) return SignatureState.Valid;
            }
            return SignatureState.Invalid;
        } catch (Exception) { // Bad base64 or a broken key: never trust, count it as invalid.
            return SignatureState.Invalid;
        }
    }

    /// <summary>Logs (deduplicated per feed+version+state) and counts the feed's entries for the health record. Never blocks.</summary>
    public static void Observe(string feedId, IEnumerable<ReleaseEntry>? entries) {
        try {
            if (entries == null || string.IsNullOrWhiteSpace(feedId)) return;
            // Sized from the enum's value count, so each state's numeric value indexes its own
            // counter.
            var n = new int[Enum.GetValues<SignatureState>().Length];
            foreach (ReleaseEntry e in entries) {
                SignatureState s = Check(feedId, e); n[(int)s]++;
                if (s is SignatureState.Invalid or SignatureState.UnknownKey or SignatureState.UnsignedNew) {
                    // Add returns false for a key already seen, so only the first occurrence
                    // prints. The lock keeps two concurrent observers from both printing it.
                    bool first; lock (Gate) first = Logged.Add(feedId + "|" + e.Version + "|" + s);
                    if (first) Console.Error.WriteLine($"feed signature: {feedId} {e.Version}: {s} (log-only, install not blocked)");
                }
            }
            lock (Gate) PerFeed[feedId] = n;
            Report();
        } catch (Exception ex) { Console.Error.WriteLine("feed signature: " + ex.Message); }
    }

    internal static void Report() {
        var total = new int[Enum.GetValues<SignatureState>().Length];
        // Sums under the lock, so a concurrent Observe cannot swap a feed's array mid-read.
        lock (Gate) foreach (int[] v in PerFeed.Values) for (int i = 0; i < total.Length; i++) total[i] += v[i];
        int N(SignatureState s) => total[(int)s];
        if (N(SignatureState.NoKeysConfigured) > 0 && N(SignatureState.Valid) + N(SignatureState.Invalid) + N(SignatureState.UnknownKey) == 0) { // No key configured and nothing verified: nothing was checked.
            ServiceHealth.Ok("feed.signature", "no signing key is embedded in this version yet: feed signatures are not checked (log-only phase)");
            return;
        }
        // Any invalid or unknown-key entry turns the health entry into an issue. For example, 5
        // valid and 1 invalid goes to Issue, while 5 valid and 2 legacy stays Ok.
        string msg = $"{N(SignatureState.Valid)} valid, {N(SignatureState.Legacy)} older unsigned, {N(SignatureState.UnsignedNew)} unsigned since {RequiredFrom}, {N(SignatureState.Invalid)} invalid, {N(SignatureState.UnknownKey)} unknown key (log-only: nothing is blocked)";
        if (N(SignatureState.Invalid) + N(SignatureState.UnknownKey) > 0) ServiceHealth.Issue("feed.signature", msg); else ServiceHealth.Ok("feed.signature", msg);
    }

    /// <summary>
    /// Clears the log keys and per-feed counts but not the cached keys.
    /// </summary>
    internal static void ResetForTest() { lock (Gate) { Logged.Clear(); PerFeed.Clear(); } }
}
