namespace AppUpdater;

// Per-machine config files on the NAS, with a local copy of each that is used
// whenever the NAS cannot be reached.
public static class NasConfig
{       /// <summary>Clears the "stay away" memory so the next read is tried again.</summary>
        internal static void ResetDownMemory() { _downUntilUtc = DateTime.MinValue; }

        /// <summary>
        /// Upper bound on how long one reachability probe may hold up a read; a probe that has not
        /// answered by then counts as unreachable.
        /// </summary>
        private static readonly TimeSpan Cap = TimeSpan.FromSeconds(2);
        /// <summary>
        /// While UtcNow is before this, Read skips the probe and goes straight to the local copy.
        /// MinValue means the next read probes.
        /// </summary>
        private static DateTime _downUntilUtc = DateTime.MinValue;

        // Where the local copies of NAS files are kept.
        private static string CacheDir(string baseDir = null)
        {
            string dir = baseDir ?? (DataDir.Root is string root ? AppProfile.StateDir(root) : null);
            return dir == null ? null : Path.Combine(dir, "config-cache");
        }

        // Reads a machine's config file from the NAS and keeps a local copy of it.
        // Whether the NAS answers is checked with a short cap; when it does not, the
        // NAS is left alone for a minute and the last local copy is returned.
        public static string Read(string nasRoot, string host, string fileName, string cacheBase = null)
        {
            string nasPath = NasLayout.MachineFile(nasRoot, host, fileName);
            string cacheDir = CacheDir(cacheBase);
            // The host and the file name together form the cache key, so two hosts with the same
            // file name keep separate copies.
            string cachePath = cacheDir == null ? null : Path.Combine(cacheDir, MachineStatusService.SafeHostname(host) + "." + fileName);
            bool reachable = false;
            // SimulateAway leaves reachable false without setting the back-off, so every read
            // takes the local-copy path.
            if (!RemoteReleasesService.SimulateAway && DateTime.UtcNow >= _downUntilUtc)
            {
                // "Reachable" means THIS host's folder is there - the one we read from.
                try
                {
                    string dir = Path.GetDirectoryName(nasPath);
                    // Directory.Exists on a dead network path can stall, so it runs on a task and
                    // Wait(Cap) gives up after two seconds.
                    var probe = Task.Run(() => Directory.Exists(dir));
                    reachable = probe.Wait(Cap) && probe.Result;
                }
                catch { reachable = false; }
                // Any failed or timed-out probe keeps the NAS alone for 60 seconds, so reads in
                // that window cost nothing.
                if (!reachable) _downUntilUtc = DateTime.UtcNow.AddSeconds(60);
            }
            if (reachable)
            {
                try
                {
                    if (File.Exists(nasPath))
                    {
                        string text = File.ReadAllText(nasPath);
                        if (cachePath != null)
                        {
                            // A failure to save the copy is only logged. The NAS text is still
                            // returned.
                            try { Directory.CreateDirectory(cacheDir); AtomicFile.WriteAllText(cachePath, text); }
                            catch (Exception ex) { Console.Error.WriteLine("config cache not saved: " + ex.Message); }
                        }
                        return text;
                    }
                    // The folder is there but the FILE is gone: delete the local copy,
                    // so a later unreachable read is a config miss instead of old values.
                    if (cachePath != null && File.Exists(cachePath)) { try { File.Delete(cachePath); } catch { } }
                    return null;
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(fileName + " unreadable (" + ex.Message + "); using the last copy");
                }
            }
            // Unreachable (or the read failed): the last copy from the NAS.
            if (cachePath != null && File.Exists(cachePath)) return File.ReadAllText(cachePath);
            return null;
        }
}
