/*
 * Sets up WinForms at startup and decides when release notes should appear. ShouldAutoShow
 * compares the running version with the last-seen version stored in a JSON state file in the data
 * directory. It then advances that state and checks the span against the release list read from
 * the embedded whatsnew.json resource. Versions compare as System.Version values.
 */
using System.Reflection;
using System.Text.Json;
using AppUpdater;

static class ApplicationConfiguration
{
    /// <summary>
    /// Must run before the first window is created, since the compatible text rendering default
    /// cannot be changed after that.
    /// </summary>
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
    }
}

namespace Obbetec
{
    /// <summary>What's New viewer. Loads the embedded whatsnew.json release notes.
    /// The state file is written atomically (tmp + move) and a bad one degrades to
    /// "nothing seen" rather than a crash.</summary>
    public static class WhatsNew
    {
        public static Action<string>? Log { get; set; }

        static string StatePath(string dataDir) => Path.Combine(dataDir, "whatsnew-state.json");

        /// <summary>True when this version, or any release skipped since the last one
        /// seen, has notes. Advances the last-seen version.</summary>
        public static bool ShouldAutoShow(string dataDir, string version)
        {
            try
            {
                var p = StatePath(dataDir);
                var s = LoadState(p);
                // First run: record the version and show notes only if this exact version has an
                // entry, not older ones.
                if (s.LastSeen is null) { s.LastSeen = version; SaveState(p, s); return Releases().Any(v => Parse(v.Version) == Parse(version)); }
                // A same or older version returns without writing, so LastSeen keeps the highest
                // version run.
                if (!Newer(version, s.LastSeen)) return false;
                var from = s.LastSeen; s.LastSeen = version; SaveState(p, s);
                // Example: LastSeen 1.2, running 1.4, notes only for 1.3; 1.3 lies in (1.2, 1.4],
                // so notes show. State advances even when AutoShow is off.
                return s.AutoShow && Releases().Any(v => Newer(v.Version, from) && !Newer(v.Version, version));
            }
            catch (Exception e) { Log?.Invoke("whatsnew: " + e.Message); return false; }
        }

        public static bool GetAutoShow(string dataDir) => LoadState(StatePath(dataDir)).AutoShow;
        public static void SetAutoShow(string dataDir, bool on)
        {
            var s = LoadState(StatePath(dataDir));
            if (s.AutoShow == on) return;
            s.AutoShow = on; SaveState(StatePath(dataDir), s);
        }

        public static List<ReleaseEntry> Releases()
        {
            try
            {
                using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("whatsnew.json");
                // A missing resource or a JSON null gives an empty list.
                return s is null ? [] : (JsonSerializer.Deserialize<Doc>(s, Json) ?? new Doc()).Versions;
            }
            catch (Exception e) { Log?.Invoke("whatsnew: " + e.Message); return []; }
        }

        /// <summary>
        /// Null or unparseable text becomes 0.0, which is never newer than any version.
        /// </summary>
        static Version Parse(string? v) => Version.TryParse(v, out var x) ? x : new Version(0, 0);
        static bool Newer(string a, string? b) => Parse(a) > Parse(b);

        static State LoadState(string path)
        {
            // A missing or unreadable file or a JSON null yields defaults, with AutoShow on.
            try { if (File.Exists(path)) return JsonSerializer.Deserialize<State>(File.ReadAllText(path), Json) ?? new(); }
            catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException) { /* fresh state */ }
            return new();
        }

        static void SaveState(string path, State s)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                var tmp = path + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(s, Json));
                // The temp file is written in full before it replaces the state file, so a failed
                // write leaves the old file whole.
                File.Move(tmp, path, true);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Log?.Invoke("whatsnew state not saved: " + e.Message); }
        }

        static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };
        sealed class Doc { public List<ReleaseEntry> Versions { get; set; } = []; }
        sealed class State { public string? LastSeen { get; set; } public bool AutoShow { get; set; } = true; }
    }
}
