namespace AppUpdater.Tests
{
    /// <summary>Keeps the tests' per-user folders (data folder, desktop) and health file inside one
    /// temp folder, so no test writes into the real profile. Runs when the test assembly loads, before
    /// anything resolves DataDir (Mono reads the XDG folders from the environment).</summary>
    internal static class TestHome
    {
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Init() => Ensure();

        public static readonly string Dir = Path.Combine(Path.GetTempPath(), "appupdater-tests-" + System.Diagnostics.Process.GetCurrentProcess().Id);

        static TestHome()
        {
            foreach (var (name, sub) in new[] { ("XDG_DATA_HOME", "data"), ("XDG_CONFIG_HOME", "config") })
            {
                var dir = Path.Combine(Dir, sub);
                Directory.CreateDirectory(dir);
                Environment.SetEnvironmentVariable(name, dir);
            }
            // A desktop that does not exist: nothing puts shortcuts on it.
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Path.Combine(Dir, "Desktop"));
            ServiceHealth.PathForTest ??= Path.Combine(Dir, "health.json");
            AppLogCollector.StatePathForTest ??= Path.Combine(Dir, "log-collector-state.json");
            AppLogCollector.LastOkPathForTest ??= Path.Combine(Dir, "log-upload-last-ok.txt");
            // The test host may be ended without its exit events, so earlier runs' folders go here.
            foreach (var old in Directory.GetDirectories(Path.GetTempPath(), "appupdater-tests-*"))
            {
                try
                {
                    if (int.TryParse(Path.GetFileName(old).Substring("appupdater-tests-".Length), out var pid) && !Running(pid))
                        Directory.Delete(old, true);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }

        static bool Running(int pid)
        {
            try { using var p = System.Diagnostics.Process.GetProcessById(pid); return !p.HasExited; }
            catch (ArgumentException) { return false; }
        }

        public static void Ensure() { }

        /// <summary>A new empty folder for one test.</summary>
        public static string NewFolder(string name)
        {
            var dir = Path.Combine(Dir, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
