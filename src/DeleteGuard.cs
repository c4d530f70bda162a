namespace AppUpdater;

/// <summary>
/// The guard for deletes in this app: a miscomputed path must never reach a drive root or a folder
/// outside the one meant. Pure path math over a string - no disk access here.
/// </summary>
internal static class DeleteGuard
{
    private static readonly char[] Seps = { '\\', '/' };

    /// <summary>True only when path is strictly inside root: not root itself, not a drive root,
    /// not a sibling that merely shares root's text prefix.</summary>
    internal static bool IsInside(string path, string root)
    {
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(root)) return false;
        string p, r;
        try
        {
            // GetFullPath resolves "..", so "C:\A\..\B" is not treated as inside "C:\A". Trimming
            // separators makes "C:\A\" and "C:\A" compare equal.
            p = Path.GetFullPath(path).TrimEnd(Seps);
            r = Path.GetFullPath(root).TrimEnd(Seps);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { return false; }
        // An empty root after trimming ("\") would make every non-empty path read as inside.
        if (r.Length == 0 || p.Equals(r, StringComparison.OrdinalIgnoreCase)) return false;
        // Never the drive root itself.
        if (p.Equals(Path.GetPathRoot(p)?.TrimEnd(Seps), StringComparison.OrdinalIgnoreCase)) return false;
        // The appended separator keeps a sibling out: "C:\Apps2" does not start with "C:\Apps\".
        return p.StartsWith(r + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Throws instead of returning false, so a delete path that skips the result cannot proceed.
    /// </summary>
    internal static void AssertInside(string path, string root)
    {
        if (!IsInside(path, root))
            throw new InvalidOperationException("refusing to delete " + path + ": not inside " + root);
    }
}

/// <summary>
/// Sends a stale version file (VERSION.txt / VERSIONS.txt holding nothing but a version number) on a
/// Desktop to the Recycle Bin, and touches nothing else.
/// </summary>
internal static class DesktopVersionCleanup
{
    internal static void Clean(IEnumerable<string> desktops)
    {
        // Blank entries are dropped, and a desktop listed twice in different case is cleaned only
        // once.
        foreach (string desktop in desktops.Where(d => !string.IsNullOrWhiteSpace(d)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                if (!Directory.Exists(desktop)) continue;
                // A Desktop holding any other program's .exe is skipped: the version file may belong to it.
                if (Directory.EnumerateFiles(desktop, "*.exe").Any(p => !string.Equals(Path.GetFileName(p), "AppUpdater.exe", StringComparison.OrdinalIgnoreCase))) continue;
                foreach (string name in new[] { "VERSION.txt", "VERSIONS.txt" })
                {
                    string versionFile = Path.Combine(desktop, name);
                    // Skips reparse points, files over 128 bytes, and text that Version.TryParse
                    // rejects. It needs two to four numeric parts, so "1.2.3" passes but "1" and
                    // "v1.2" do not.
                    if (!File.Exists(versionFile) || (File.GetAttributes(versionFile) & FileAttributes.ReparsePoint) != 0 || new FileInfo(versionFile).Length > 128 || !Version.TryParse(File.ReadAllText(versionFile).Trim(), out _)) continue;
                    // Goes to the Recycle Bin rather than a permanent delete. OnlyErrorDialogs can
                    // still show a dialog if the delete fails.
                    Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(versionFile, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // A locked file is left where it is.
                Console.Error.WriteLine("Desktop version cleanup deferred: " + e.Message);
            }
        }
    }
}
