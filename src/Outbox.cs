namespace AppUpdater;

// Files our app wants to put on the NAS, kept on this PC until the NAS
// is reachable again.
//
// Files are keyed by destination, and a newer save replaces an older one, so
// staying away for a while collects one file per destination, never a pile.
public static class Outbox
{
        // Where the outbox files are stored on this PC's own disk. Null only
        // before the data folder is resolved.
        private static string Dir(string baseDir = null)
        {
            string dir = baseDir ?? (DataDir.Root is string root ? AppProfile.StateDir(root) : null);
            return dir == null ? null : Path.Combine(dir, "outbox");
        }

        // Where problem reports rest while the NAS is away - a folder of its own.
        internal static string BugRoot(string baseDir = null)
        {
            string d = Dir(baseDir);
            return d == null ? null : Path.Combine(d, "bug-reports");
        }

        // Puts a file in the outbox, replacing any older version of the same
        // destination. True when it is safely on this PC's disk; never throws.
        public static bool Enqueue(string appId, string fileName, string content, string baseDir = null)
        {
            try
            {
                string d = Dir(baseDir);
                if (d == null) return false;
                Directory.CreateDirectory(d);
                // The name is appId + "__" + fileName, and Flush splits it at the first "__". For
                // example, "app1__log.txt" goes to app1's folder as "log.txt". An appId must not
                // contain "__". The same destination overwrites the older queued file.
                File.WriteAllText(Path.Combine(d, appId + "__" + fileName), content);
                return true;
            }
            catch { return false; }
        }

        // What is waiting to be copied away, for the menu to say out loud.
        public static int Pending(string baseDir = null)
        {
            try
            {
                string d = Dir(baseDir);
                // Directory.GetFiles is top-level only, so files in the bug-reports subfolder are
                // not part of this count.
                return d != null && Directory.Exists(d) ? Directory.GetFiles(d).Length : 0;
            }
            catch { return 0; }
        }

        // Copies the queued files into their app's folder on the NAS, older copies
        // replaced, queue file removed once sent. Returns how many were sent.
        public static int Flush(string nasRoot, string baseDir = null)
        {
            // Counts only the files actually sent. An exception ends the loop and returns what was
            // sent so far.
            int n = 0;
            try
            {
                string dir = Dir(baseDir);
                if (dir == null || !Directory.Exists(dir)) return 0;
                foreach (var f in Directory.GetFiles(dir))
                {
                    string name = Path.GetFileName(f);
                    int sep = name.IndexOf("__", StringComparison.Ordinal);
                    // Files with no "__" or an empty appId are skipped and stay in the outbox.
                    if (sep <= 0) continue;
                    string appId = name.Substring(0, sep);
                    string dest = Path.Combine(AppLogCollector.AppDir(nasRoot, appId), name.Substring(sep + 2));
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    // The copy comes before the delete, so a failed copy throws with the queue
                    // file still in place for the next flush.
                    File.Copy(f, dest, true);
                    File.Delete(f);
                    n++;
                }
                // problem reports queue into their own folder - send those too
                n += BugDropService.FlushQueued(nasRoot, baseDir);
            }
            catch (Exception ex) { Console.Error.WriteLine("outbox not fully sent: " + ex.Message); }
            return n;
        }
}
