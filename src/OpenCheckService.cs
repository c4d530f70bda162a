using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace AppUpdater;

/// <summary>
/// Handles <c>--open</c> from a taskbar/Start-menu entry, and <c>--check-update</c>
/// from a post-login run. Either one may prompt for an offered update; <c>--open</c> always
/// ends in a launch of the app.
/// </summary>
public static class OpenCheckService
{
    public const string OpenFlag = "--open";
    public const string CheckFlag = "--check-update";

    /// <summary>
    /// Local file that holds the running App Updater's own exe path. See WritePointer.
    /// </summary>
    public const string PointerFileName = "appupdater-path.txt";

    /// <summary>Name of the env var set before an app is launched, so the launched app inherits
    /// it and knows the update check has already been done.</summary>
    public const string CheckedEnvVar = "OBBETEC_UPDATE_CHECKED";

    /// <summary>
    /// The id that makes the lookup find the App by the exe the caller names
    /// (<c>--caller-exe</c>) instead of by id: no id, no roots. See <see cref="FindByExeAsync"/>.
    /// </summary>
    public const string AnyApp = "*";

    /// <summary>Never leave a user looking at a stuck Explorer for a release check.</summary>
    private const int OpenCapSeconds = 4;

    /// <summary>
    /// Shortcut arguments for an app: the id and live exe, plus the current
    /// <c>--releases-root</c> and, with it, the <c>--identity</c> override when set.
    /// </summary>
    public static string ShortcutArguments(string appId, string liveExePath)
    {
        // Each value is wrapped in quotes so a path with spaces stays one argument; SplitArgs
        // strips them again when the shortcut is read back.
        var args = $"{OpenFlag} \"{appId}\" --exe \"{liveExePath}\"";
        // The identity override is written only together with a releases root, never on its own.
        if (MainForm.ReleasesRootOverride is { } root)
        {
            args += $" --releases-root \"{root}\"";
            if (MainForm.IdentityOverride is { } identity)
                args += $" --identity \"{identity}\"";
        }
        return args;
    }

    /// <summary>The exe in the arguments if it names one - the launch that matters after a
    /// self-update repair. A target with no <c>--open</c> in its arguments is liable to
    /// something else, left alone.</summary>
    public static string EffectiveTarget(string target, string arguments)
    {
        // Arguments without --open did not come from ShortcutArguments, so the shortcut's own
        // target stands.
        if (string.IsNullOrWhiteSpace(arguments) || !arguments.Contains(OpenFlag, StringComparison.Ordinal))
            return target;
        // Quotes are already stripped here, so the value is the bare exe path.
        var exe = ArgValue(SplitArgs(arguments), "--exe");
        return !string.IsNullOrWhiteSpace(exe) ? exe : target;
    }

    /// <remarks>One release-check at a time per id; for <see cref="AnyApp"/> the key is a hash of
    /// the caller's exe. A second run for the same key only launches (for <c>--open</c>).
    /// Distinct keys proceed in parallel.</remarks>
    public static int Run(string[] args)
    {
        var open = args.Contains(OpenFlag);
        // One App per shortcut, but <see cref="AnyApp"/> may be the id; see the const.
        var id = ArgValue(args, open ? OpenFlag : CheckFlag);
        // Exit code 2 means no id was given, as opposed to 1 for a failed launch.
        if (string.IsNullOrWhiteSpace(id)) return 2;
        // The pointer is refreshed before the gate, so a run that only launches still writes it.
        WritePointer();
        var callerExe = ArgValue(args, "--caller-exe");
        // The caller's exe is upper-cased before hashing, so the same exe in any letter case
        // shares one gate. 16 hex characters are the first 8 bytes of the SHA-256. Runs with no
        // caller exe all share one key.
        var runKey = id != AnyApp
            ? id
            : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes((callerExe ?? "").ToUpperInvariant()))).Substring(0, 16);
        // The "Local\" prefix scopes the gate to the current session. runCreated is false when
        // another run already holds it, and then this run does not own it.
        using var runGate = new Mutex(true, "Local\\Obbetec.OpenCheck." + runKey, out var runCreated);

        if (!runCreated)
        {
            // A duplicate --open still launches, so a second click is never lost.
            if (open) Launcher(ArgValue(args, "--exe"));
            return 0;
        }

        try
        {
            return open
                ? RunOpen(id, ArgValue(args, "--exe"))
                : RunCheck(id, ArgValue(args, "--caller-pid"), callerExe);
        }
        finally
        {
            // Only reached when this run owns the gate.
            runGate.ReleaseMutex();
        }
    }

    /// <summary>
    /// A version the user chose to skip is not offered. The skip list is reloaded on each call.
    /// </summary>
    private static bool OffersUpdate(AppStatus s) =>
        s.UpdateAvailable && !SkippedVersionsService.IsSkipped(
            SkippedVersionsService.Load(), s.Entry.Id, s.LatestRelease?.Version);

    /// <summary>--open: the user clicked something, so the click always results in a launch.
    /// The release check gets OpenCapSeconds and never gates the launch; an offered update
    /// is prompted for before the launch, unless the app is already running.</summary>
    internal static int RunOpen(string id, string? exeHint)
    {
        var check = Task.Run(() => Lookup(id));
        var exe = exeHint;
        try
        {
            // The wait is capped at OpenCapSeconds. A lookup still running after that is ignored, and
            // the launch falls back to the --exe hint; a failed lookup rethrows here and is caught below.
            var found = check.Wait(TimeSpan.FromSeconds(OpenCapSeconds)) &&
                        check.Status == TaskStatus.RanToCompletion ? check.Result : null;
            if (found is { } f)
            {
                var live = ManifestService.ResolveLiveExePath(f.Root, f.Status);
                // The resolved live exe replaces the hint only when it exists on disk.
                if (File.Exists(live)) exe = live;
                // Never prompt over an app that is already open.
                using var running = UpdateService.FindRunningInstance(live);
                if (running == null && OffersUpdate(f.Status))
                    PromptAndInstall(f.Root, f.Status);
            }
        }
        catch (Exception ex)
        {
            // A failed check or install is only logged; the launch below still runs.
            Console.Error.WriteLine($"open check {id}: {ex.Message}");
        }
        return Launcher(exe) ? 0 : 1;
    }

    /// <summary>--check-update: looks the app up by id, or by <paramref name="callerExe"/> for
    /// <see cref="AnyApp"/>, prompts when an update is offered and the caller is the app's live
    /// exe, and relaunches it only after an install or when the prompt closed the app.</summary>
    internal static int RunCheck(string id, string? callerPid, string? callerExe)
    {
        // The <see cref="AnyApp"/> form is found by <paramref name="callerExe"/> alone;
        // without that path there is nothing to look for.
        if (id == AnyApp && string.IsNullOrWhiteSpace(callerExe))
            return 0;

        // No click is waiting here, so the lookup gets 90 seconds. On a timeout the run exits
        // quietly with 0.
        var task = Task.Run(() => id == AnyApp ? FindByExeAsync(callerExe!) : Lookup(id));
        // A failed lookup counts as no answer.
        try { if (!task.Wait(TimeSpan.FromSeconds(90)) || task.Status != TaskStatus.RanToCompletion) return 0; }
        catch (AggregateException) { return 0; }
        var found = task.Result;
        if (found == null || !OffersUpdate(found.Status)) return 0;
        var live = ManifestService.ResolveLiveExePath(found.Root, found.Status);
        // Only the app's live exe itself may trigger the prompt.
        if (string.IsNullOrWhiteSpace(callerExe) || !SamePath(live, callerExe))
            return 0;

        Process? waitedProcess = null;
        try
        {
            // An unparsable pid leaves waitedProcess null. GetProcessById throws ArgumentException
            // when no process has that id.
            if (int.TryParse(callerPid, out var pid))
                waitedProcess = Process.GetProcessById(pid);
        }
        catch (ArgumentException)
        {
            // Caller already gone.
        }

        using (waitedProcess)
        using (var dialog = new UpdatePromptForm(found.Root, found.Status, waitedProcess))
        {
            dialog.ShowDialog();
            // Unless it installed or closed the app, the caller is still running, so there is
            // nothing to relaunch.
            if (!dialog.Installed && !dialog.ClosedApp) return 0;
        }
        return Launcher(live) ? 0 : 1;
    }

    internal static async Task<string> InstallAsync(string root, AppStatus status,
        IProgress<int> progress)
    {
        var release = status.LatestRelease!;
        var name = status.Entry.DisplayName;
        try
        {
            // A non-null result is a message. Throwing it routes the failure through the same
            // health report below.
            var fetchError = await MainForm.EnsureReleaseFileAvailableAsync(status, release);
            if (fetchError != null) throw new FileNotFoundException(fetchError);
            // InstallVersion is synchronous, so it runs off the calling thread while progress is
            // still reported.
            var note = await Task.Run(() =>
                UpdateService.InstallVersion(root, status, release, progress));
            ServiceHealth.Ok("install", $"{name} {release.Version} (opened from its icon)");
            return note;
        }
        catch (Exception ex)
        {
            ServiceHealth.Broken("install", $"{name}: {ex.Message}");
            // Rethrown after recording, so the caller still sees the failure.
            throw;
        }
    }

    internal sealed record Found(string Root, AppStatus Status);

    /// <summary>
    /// Test seam: the real lookup is <see cref="FindAsync"/>; tests swap in a stub.
    /// </summary>
    internal static Func<string, Task<Found?>> Lookup = FindAsync;

    /// <summary>
    /// Test seam: the real launch is <see cref="Launch"/>; tests swap in a stub.
    /// </summary>
    internal static Func<string?, bool> Launcher = Launch;

    public static bool IsOpenCheckRun(string[] args) => args.Contains(OpenFlag) || args.Contains(CheckFlag);

    /// <summary>
    /// Writes this App Updater's own exe path to a local state file, unless an override
    /// names another App Updater or the file already holds this path.
    /// </summary>
    public static void WritePointer()
    {
        try
        {
            var self = Environment.ProcessPath;
            // ProcessPath can be null or empty, and then there is nothing to write.
            if (string.IsNullOrEmpty(self)) return;
            // An overridden App Updater that is not this one owns the pointer.
            if (LocalInstallService.LoadOverrides().TryGetValue("appupdater", out var overridePath) &&
                !SelfBootService.IsRunningFrom(overridePath))
                return;
            // The state dir sits under the configured data base, or
            // LocalApplicationData\AppUpdater when none is set.
            var path = Path.Combine(AppProfile.StateDir(DataDir.BaseOr(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AppUpdater"))),
                PointerFileName);
            // The compare ignores case, so the file is not rewritten when only the letter case
            // differs.
            if (File.Exists(path) &&
                string.Equals(File.ReadAllText(path).Trim(), self, StringComparison.OrdinalIgnoreCase))
                return;
            // A reader must never see the file missing or half-written.
            AtomicFile.WriteAllText(path, self);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"pointer file: {ex.Message}"); // best effort, never fatal
        }
    }

    private static bool SamePath(string a, string b)
    {
        // GetFullPath resolves relative and "." or ".." parts before comparing. A path it rejects
        // counts as no match.
        try { return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
        catch (Exception) { return false; }
    }

    private static string? ArgValue(IReadOnlyList<string> args, string flag)
    {
        // The first exact, case-sensitive match wins. A flag that is the last argument has no
        // value and yields null.
        for (var i = 0; i < args.Count - 1; i++)
            if (args[i] == flag) return args[i + 1];
        return null;
    }

    /// <summary>Windows command-line split: quotes group, and are stripped when shown.</summary>
    internal static List<string> SplitArgs(string text)
    {
        var result = new List<string>();
        var current = new StringBuilder();
        var quoted = false;
        foreach (var ch in text)
        {
            // Example: `--open "My App" --exe "C:\A B\x.exe"` gives ["--open", "My App", "--exe",
            // "C:\A B\x.exe"].
            if (ch == '"') { quoted = !quoted; continue; }
            if (char.IsWhiteSpace(ch) && !quoted)
            {
                // Runs of whitespace add no empty items, and an empty quoted pair adds nothing
                // either.
                if (current.Length > 0) { result.Add(current.ToString()); current.Clear(); }
                continue;
            }
            current.Append(ch);
        }
        if (current.Length > 0) result.Add(current.ToString());
        return result;
    }

    internal static async Task<Found?> FindAsync(string id)
    {
        var nasRoot = MainForm.ReleasesRootOverride ?? RemoteReleasesService.NasReleasesRoot;
        // Localization, theme and entitlements load in parallel from the override root, or the NAS
        // root, before the release root is resolved.
        await Task.WhenAll(
            Localization.InitializeAsync(nasRoot, Environment.MachineName),
            Theme.InitializeAsync(nasRoot, Environment.MachineName),
            Entitlements.InitializeAsync(nasRoot, Environment.MachineName));
        var (root, kind) = await MainForm.ResolveReleasesRootAsync();
        if (root == null) return null;
        var statuses = ManifestService.LoadAppStatuses(root, kind == MainForm.RootKind.LocalDev);
        // Pins are applied before matching, so the returned status already carries them.
        VersionPinService.Apply(RemoteReleasesService.NasReleasesRoot, Environment.MachineName, statuses);
        // _anyExe is read only for the AnyApp id; an ordinary id always matches by Entry.Id.
        var wanted = id == AnyApp ? _anyExe : null;
        var status = wanted != null
            ? statuses.FirstOrDefault(s => SamePath(ManifestService.ResolveLiveExePath(root, s), wanted))
            : statuses.FirstOrDefault(s => string.Equals(s.Entry.Id, id, StringComparison.OrdinalIgnoreCase));
        return status == null ? null : new Found(root, status);
    }

    /// <summary>
    /// The exe the next <see cref="AnyApp"/> lookup matches against; set by
    /// <see cref="FindByExeAsync"/>.
    /// </summary>
    private static string? _anyExe;

    internal static Task<Found?> FindByExeAsync(string exe)
    {
        // FindAsync takes the exe from this field, not from a parameter.
        _anyExe = exe;
        return FindAsync(AnyApp);
    }

    private static void PromptAndInstall(string root, AppStatus status)
    {
        // An --open run has no calling process for the prompt to wait on.
        using var dialog = new UpdatePromptForm(root, status, null);
        dialog.ShowDialog();
    }

    private static bool Launch(string? exe)
    {
        if (string.IsNullOrWhiteSpace(exe) || !File.Exists(exe))
        {
            MessageBox.Show(Localization.IsFrench
                    ? "Impossible de trouver cette application. Ouvrez App Updater pour la réinstaller."
                    : "This app could not be found. Open App Updater to reinstall it.",
                "App Updater", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        try
        {
            // Set on this process so the started app inherits it.
            Environment.SetEnvironmentVariable(CheckedEnvVar, "1");
            var startInfo = new ProcessStartInfo(exe) { UseShellExecute = true };
            // The working directory is the exe's own folder, so relative paths resolve beside it.
            startInfo.WorkingDirectory = Path.GetDirectoryName(exe) ?? "";
            // The handle is released at once; the app is not waited on.
            using (Process.Start(startInfo)) { return true; }
        }
        catch (Exception e)
        {
            Console.Error.WriteLine($"launch {exe}: {e.Message}");
            return false;
        }
    }
}
