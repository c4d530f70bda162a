/*
 * Builds the app list from manifest.json in a releases root. For each manifest entry, the
 * executable is taken from a local override when that file exists, otherwise from the live path
 * ManifestService resolves. Version, install state, latest write time and variant are then derived
 * from it. A fixed table gives each known id a process name, which IsRunning checks. The result is
 * sorted by name, and it is empty when the manifest file is absent.
 */
using System.Diagnostics;
using System.IO;

namespace AppUpdater;

public static class AppExplorerService
{
    public sealed record AppInfo(
        string Name,
        string Id,
        string? Directory,
        string? ExePath,
        string? ProcessName,
        string? Version,
        bool Installed,
        DateTime LastModified,
        string Variant);

    /// <summary>
    /// Lookups ignore case. Ids missing from the table get a null process name, so IsRunning
    /// reports false for them. Several ids share one process name, so each of them shows as running
    /// when that process runs.
    /// </summary>
    private static readonly Dictionary<string, string> ProcessNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["appupdater"] = "AppUpdater",
        ["freebackupper-violet"] = "FreeBackupper",
        ["freebackupper-pink"] = "FreeBackupper",
        ["nettoyeur-pc"] = "NettoyeurPC",
        ["nettoyeur-pc-2"] = "NettoyeurPC2",
        ["goxlr-manager"] = "GoXLRManager",
        ["duplicate-file-finder"] = "DuplicateFileFinder",
        ["duplicate-file-finder-pink"] = "DuplicateFileFinder",
        ["remote-desktop-app"] = "RemoteDesktopApp",
        ["obbetec-planner"] = "node",
        ["audio-router-violet"] = "ObbetecAudioRouter",
        ["audio-router-rose"] = "RouteurAudio",
        ["obbetec-game-launcher"] = "Obbetec-Game-Launcher",
        ["obbetec-admin-launcher"] = "ObbetecAdminLauncher",
        ["obbetec-cli-launcher"] = "ObbetecCliLauncher",
        ["obbetec-keyboard-lock"] = "ObbetecKeyboardLock",
        ["obbetec-keyboard-lock-rose"] = "VerrouClavierObbetec",
    };

    public static List<AppInfo> ScanAllApps(string releasesRoot)
    {
        var result = new List<AppInfo>();
        var manifestPath = Path.Combine(releasesRoot, "manifest.json");
        // A missing manifest gives an empty list instead of an error; failures inside LoadManifest
        // still propagate.
        if (!File.Exists(manifestPath)) return result;

        var m = ManifestService.LoadManifest(releasesRoot);
        var overrides = LocalInstallService.LoadOverrides();

        foreach (var entry in m.Apps)
        {
            string? exePath = null;
            string? directory = null;

            // The override wins only if its file exists; otherwise the resolved live path is
            // tried.
            if (overrides.TryGetValue(entry.Id, out var ovExe) && File.Exists(ovExe))
            {
                exePath = ovExe;
                directory = Path.GetDirectoryName(ovExe);
            }
            else
            {
                // A temporary status holding only the entry and its combined releases folder is
                // passed to ResolveLiveExePath.
                var status = new AppStatus { Entry = entry, ReleasesRootDir = Path.Combine(releasesRoot, entry.ReleasesDir) };
                var live = ManifestService.ResolveLiveExePath(releasesRoot, status);
                if (File.Exists(live))
                {
                    exePath = live;
                    directory = Path.GetDirectoryName(live);
                }
            }

            var processName = ProcessNames.TryGetValue(entry.Id, out var pn) ? pn : null;
            var version = exePath is not null ? ReadVersion(exePath) : null;
            // When neither path exists, exePath stays null, and the app is listed with null
            // version, null directory and Installed false.
            var installed = exePath is not null && File.Exists(exePath);
            // Falls back to DateTime.MinValue when no directory was found.
            var lastModified = directory is not null && Directory.Exists(directory)
                ? GetLastModified(new DirectoryInfo(directory))
                : DateTime.MinValue;
            var variant = DetectVariant(entry.Name);

            result.Add(new AppInfo(
                Name: entry.Name,
                Id: entry.Id,
                Directory: directory,
                ExePath: exePath,
                ProcessName: processName,
                Version: version,
                Installed: installed,
                LastModified: lastModified,
                Variant: variant));
        }

        // Sorted with the default culture-aware string comparison on the display name.
        return result.OrderBy(a => a.Name).ToList();
    }

    public static bool IsRunning(string? processName)
    {
        if (string.IsNullOrEmpty(processName)) return false;
        // The name must be given without .exe; every returned Process is disposed in finally once
        // the count is read.
        var procs = Process.GetProcessesByName(processName);
        try { return procs.Length > 0; }
        finally
        {
            foreach (var p in procs)
                p.Dispose();
        }
    }

    internal static string? ReadVersion(string exePath)
    {
        // Any exception gives null; FileVersion itself can also be null when the file has no
        // version resource.
        try { return FileVersionInfo.GetVersionInfo(exePath).FileVersion; }
        catch { return null; }
    }

    /// <summary>
    /// Walks the tree depth-first with an explicit stack, starting from the folder's own write
    /// time. Example: folder written at 10:00, a nested file at 12:30, result 12:30.
    /// </summary>
    private static DateTime GetLastModified(DirectoryInfo dir)
    {
        var latest = dir.LastWriteTime;
        try
        {
            var stack = new Stack<string>();
            stack.Push(dir.FullName);
            while (stack.Count > 0)
            {
                var cur = stack.Pop();
                try
                {
                    foreach (var f in Directory.GetFiles(cur))
                    {
                        var t = File.GetLastWriteTime(f);
                        if (t > latest) latest = t;
                    }
                    foreach (var d in Directory.GetDirectories(cur))
                    {
                        var childDi = new DirectoryInfo(d);
                        // Reparse points such as junctions and symbolic links are skipped, so the
                        // walk cannot loop or leave the folder.
                        if ((childDi.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                        stack.Push(d);
                    }
                }
                catch { /* ignore access errors */ }
            }
        }
        catch { /* ignore */ }
        return latest;
    }

    /// <summary>
    /// Tests are case-sensitive and run in order, so the first match wins: a name with both Pink
    /// and 2.0 is "pink", not "v2".
    /// </summary>
    private static string DetectVariant(string name) =>
        name.Contains("Pink") || name.Contains("Rose") ? "pink"
            : name.Contains("Violet") || name.Contains("(admin)") ? "violet"
            : name.Contains("2.0") ? "v2"
            : "base";
}
