namespace AppUpdater;

// Version handling lives in exactly one place.
//
// A bare three-part version and the same version with a ".0" fourth part
// are the same release:
//   - Display     what the UI and logs show: a trailing ".0" fourth part is
//                 dropped
//   - Normalize   how a version is compared - a bare version becomes its .0
//                 build so "2026.7.6" and "2026.7.6.0" are the same release
//   - Same        "is this the version we have?"
public static class VersionUtil
{
    // "2026.5.17.0" -> "2026.5.17"; any other version is returned trimmed.
    public static string Display(string version)
    {
        var p = version.Trim().Split('.');
        return p.Length == 4 && p[3] == "0"
            ? string.Join('.', p, 0, 3)
            : version.Trim();
    }

    // Pad a missing build or revision with 0, so it compares as the
    // four-part release it is.
    public static Version Normalize(Version v) =>
        new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    // Same release once both are normalized: "2026.7.1" is "2026.7.1.0".
    public static bool Same(Version? a, Version? b) =>
        a is not null && b is not null && Normalize(a) == Normalize(b);

    /// <summary>
    /// Blank or unparseable text gives null, and Same never counts null as a match.
    /// </summary>
    public static Version? TryParse(string? text) =>
        !string.IsNullOrWhiteSpace(text) && Version.TryParse(text.Trim(), out var v) ? v : null;
}
