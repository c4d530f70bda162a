using System.Text;

namespace AppUpdater;

// Writes that never leave a half-written file behind: the content goes to a
// temp file next to the target, which then replaces it.
public static class AtomicFile
{
    public static readonly object StateLock = new();

    public static void WriteAllText(string path, string content)
    {
        // GetFullPath lets a bare file name still resolve to a real directory.
        string dir = Path.GetDirectoryName(Path.GetFullPath(path))!;
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // A random suffix lets two writers to the same target each use their own temp file.
        string temp = path + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
        try
        {
            using (var fs = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                fs.Write(new UTF8Encoding(false).GetBytes(content));
                // Flush(true) forces the bytes to disk before the rename. After a crash the target
                // then holds either the old content or the complete new content.
                fs.Flush(true);
            }
            File.Move(temp, path, overwrite: true);
        }
        finally { try { if (File.Exists(temp)) File.Delete(temp); } catch { } }
    }

    // One line per entry, each ending in a newline.
    public static void WriteAllLines(string path, IEnumerable<string> lines)
        => WriteAllText(path, string.Join(Environment.NewLine, lines) + Environment.NewLine);

    // A config that failed to parse: keep a .bad-<time> copy so the evidence
    // survives, instead of silently overwriting a readable file next save.
    public static void KeepBadCopy(string path)
    {
        // The copy never overwrites. A second bad copy in the same second is skipped silently.
        try { File.Copy(path, path + ".bad-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"), false); } catch { }
    }
}
