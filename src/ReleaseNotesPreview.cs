/*
 * Builds one text block from the releases strictly newer than the installed version, up to and
 * including the selected one. Each section is headed by the release's date and version, followed
 * by its trimmed notes or the fallback text. For example, with 1.0 installed and 1.3 selected,
 * entries 1.3, 1.2 and 1.1 appear in that order, while 1.0 and 1.4 are left out. Entries whose
 * version does not parse are skipped, and so are unparseable installed or selected values.
 */
namespace AppUpdater;

/// <summary>Change notes of the versions between the installed one and the chosen target. Newest first, trimmed; null when there's nothing to show (no valid newer selection, or fewer than two versions in between).</summary>
public static class ReleaseNotesPreview {
    public static string? Build(IEnumerable<ReleaseEntry> releases, string? installedVersion, string? selectedVersion, Func<ReleaseEntry, string?> notesOf, string noNotesText) {
        Version? installed = VersionUtil.TryParse(installedVersion), selected = VersionUtil.TryParse(selectedVersion);
        if (installed == null || selected == null || selected <= installed) return null;
        var shown = releases.Select(r => (r, v: VersionUtil.TryParse(r.Version)))
            .Where(x => x.v != null && x.v > installed && x.v <= selected)
            .OrderByDescending(x => x.v).Select(x => x.r).ToList();
        if (shown.Count < 2) return null; // A single section would repeat the notes shown above.
        var sb = new System.Text.StringBuilder();
        foreach (ReleaseEntry r in shown) {
            // Puts a blank line between sections, none before the first.
            if (sb.Length > 0) sb.Append(Environment.NewLine).Append(Environment.NewLine);
            sb.Append('[').Append(r.Date).Append("] ").Append(r.Version).Append(Environment.NewLine);
            // A null or whitespace-only result from notesOf counts as no notes.
            string notes = notesOf(r)?.Trim() ?? "";
            sb.Append(notes.Length == 0 ? noNotesText : notes);
        }
        return sb.ToString();
    }
}
