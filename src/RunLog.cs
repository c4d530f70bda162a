/*
 * Appends timestamped lines to a log file next to the executable, falling back to the temp folder,
 * and sends standard error into the same file. Init installs a writer that buffers characters
 * until a newline and then passes each finished line to Write. Write ignores blank text, trims
 * trailing whitespace and appends under one lock. Before each append, a file that has reached the
 * size limit is renamed to a "-old" copy. Errors inside logging are caught and ignored.
 */
using System.Text;

namespace AppUpdater;

public static class RunLog
{
    /// <summary>
    /// 262,144 bytes is 256 KiB; the size is checked before each append, so the file can go past
    /// this by one line.
    /// </summary>
    private const long RollBytes = 262_144;
    private static readonly object Gate = new();

    /// <summary>
    /// When set, this path replaces the one built from the process location.
    /// </summary>
    internal static string? PathForTest;

    private sealed class LogWriter : TextWriter
    {
        public override Encoding Encoding => Encoding.UTF8;
        private readonly StringBuilder _pending = new();

        public override void Write(char value)
        {
            // A newline sends the buffered text on and '\r' is dropped, so CRLF and LF each end a
            // line once.
            if (value == '\n')
                Flush();
            else if (value != '\r')
                _pending.Append(value);
        }

        public override void Write(string? value)
        {
            if (value is null)
                return;
            foreach (var ch in value)
                Write(ch);
        }

        public override void WriteLine(string? value)
        {
            Write(value);
            Flush();
        }

        public override void WriteLine()
        {
            Flush();
        }

        public override void Flush()
        {
            // An empty buffer sends nothing, so a WriteLine that follows a newline-ended Write
            // adds no second entry.
            if (_pending.Length == 0)
                return;
            var text = _pending.ToString();
            _pending.Clear();
            RunLog.Write(text);
        }
    }

    internal static string FilePath()
    {
        if (PathForTest is not null)
            return PathForTest;
        var dir = Path.GetDirectoryName(Environment.ProcessPath);
        // If the process path has no directory, the log goes to the temp folder.
        var baseDir = string.IsNullOrEmpty(dir) ? Path.GetTempPath() : dir!;
        return Path.Combine(baseDir, "AppUpdater-run.log");
    }

    private static bool _installed;

    public static void Init()
    {
        // Repeated calls do nothing; the flag is not locked, so concurrent first calls could both
        // get through.
        if (_installed)
            return;
        _installed = true;
        try
        {
            Console.SetError(new LogWriter());
        }
        catch
        {
        }
        Write("START AppUpdater " + typeof(RunLog).Assembly.GetName().Version + " pid " +
              Environment.ProcessId + " exe " + Environment.ProcessPath);
    }

    public static void Write(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return;
        try
        {
            lock (Gate)
            {
                var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + text.TrimEnd() + Environment.NewLine;
                // If the main path cannot be written, the line is tried once in the temp folder;
                // if that also fails, the line is lost.
                if (!TryAppend(FilePath(), line))
                    TryAppend(Path.Combine(Path.GetTempPath(), "AppUpdater-run.log"), line);
            }
        }
        catch
        {
        }
    }

    private static bool TryAppend(string path, string line)
    {
        try
        {
            RollIfBig(path);
            File.AppendAllText(path, line, new UTF8Encoding(false));
            return true;
        }
        catch
        {
            return false;
        }
    }

    internal static void RollIfBig(string path)
    {
        try
        {
            var fi = new FileInfo(path);
            if (!fi.Exists || fi.Length < RollBytes)
                return;
            // For example, AppUpdater-run.log becomes AppUpdater-run-old.log in the same folder,
            // and overwriting keeps only one older file.
            var old = Path.Combine(fi.DirectoryName ?? "", Path.GetFileNameWithoutExtension(path) + "-old" + fi.Extension);
            File.Move(path, old, overwrite: true);
        }
        catch
        {
        }
    }
}
