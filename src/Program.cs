namespace AppUpdater;

internal static class Program
{
    /// <summary>Logs a fatal error and records it as a bug report - best effort, and skipped for a
    /// sandbox (/releases-root) run so automated tests never touch the NAS.</summary>
    private static void ReportCrashIfNotStaging(string title, string details)
    {
        RunLog.Write($"CRASH {title}: {details}");
        // A sandbox run stops after the local log line, so only real runs reach the shared
        // bug-report folder.
        if (MainForm.ReleasesRootOverride != null)
        {
            return;
        }
        try
        {
            // The report runs on a pool thread and the wait is capped at 8 seconds, so a hung or
            // unreachable share cannot keep a crash handler blocking for long. Any failure,
            // including the timeout, is swallowed and the crash stays only in the run log.
            Task.Run(() =>
            {
                try
                {
                    BugReportService.Report(RemoteReleasesService.NasReleasesRoot, "appupdater", title, details);
                }
                catch
                {
                }
            }).Wait(TimeSpan.FromSeconds(8));
        }
        catch
        {
        }
    }

    [STAThread]
    private static void Main()
    {
        // A feedback log can only be gathered by a running instance, and a run whose releases
        // root is redirected must never collect (the log would land in the sandbox). Refuse the
        // combination the same way --repair-icon does.
        if (Environment.GetCommandLineArgs().Contains("--collect-logs-now") &&
            Environment.GetCommandLineArgs().Contains("--releases-root"))
        {
            // Exit code 2 marks a refused combination of flags, as opposed to 1 for a failed
            // action.
            Console.Error.WriteLine("--collect-logs-now is not available in a sandbox (--releases-root) run.");
            Environment.ExitCode = 2;
            return;
        }
        // The feedback button's bridge: gather the machine's App Updater activity logs, place
        // today's pair on the support share and print the share path.
        if (Environment.GetCommandLineArgs().Contains("--collect-logs-now"))
        {
            Console.WriteLine(AppLogCollector.CollectAsync().GetAwaiter().GetResult());
            return;
        }
        // Losing the icon file is cosmetic and no release fixes it - repair the settled install
        // in place bypassing the GitHub cache, like the self-updater does, and report what was done.
        if (Environment.GetCommandLineArgs().Contains("--repair-icon"))
        {
            if (Environment.GetCommandLineArgs().Contains("--releases-root"))
            {
                Console.Error.WriteLine("--repair-icon is not available in a sandbox (--releases-root) run.");
                Environment.ExitCode = 2;
                return;
            }
            // A null result with a null error means nothing was missing. A non-null error always
            // gives exit code 1, whatever the details say.
            string? details = ShortcutService.RepairSelfIcon(out string? error, force: true);
            Console.WriteLine(details != null ? $"icon restored: {details}" : (error != null ? $"icon NOT restored: {error}" : "icon already present"));
            Environment.ExitCode = error != null ? 1 : 0;
            return;
        }
        // Offline driver diagnosis runs headless here: it reads only the local INF database and
        // fills the diagnose cache, so it takes effect before the window opens. Used by the
        // evaluation harness and to pre-compute for another machine; a plain run needs none of it.
        string[] rawArgs = Environment.GetCommandLineArgs();
        // rawArgs still holds the exe path at index 0, so the diagnose target is simply the next
        // element. For example, "--diagnose-now X 5" uses X with a 5-second sample. A missing or
        // non-numeric third value falls back to 10.
        int diag = Array.IndexOf(rawArgs, "--diagnose-now");
        if (diag >= 0 && diag + 1 < rawArgs.Length)
        {
            int sampleSeconds = (diag + 2 < rawArgs.Length && int.TryParse(rawArgs[diag + 2], out int m)) ? m : 10;
            Console.WriteLine(DiagnoseService.RunAsync(rawArgs[diag + 1], sampleSeconds).GetAwaiter().GetResult());
            return;
        }
        // The headless modes above return before this point, so they run without the run log or
        // any of the handlers below.
        RunLog.Init();
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            RunLog.Write($"UNOBSERVED TASK: {e.Exception}");
            e.SetObserved();
        };
        Application.ThreadException += (_, e) =>
        {
            ReportCrashIfNotStaging("Unhandled exception", e.Exception.ToString());
            MessageBox.Show($"Unhandled exception:\n{e.Exception}", "App Updater - Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        };
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            ReportCrashIfNotStaging("Fatal unhandled exception", e.ExceptionObject?.ToString() ?? "(no detail)");
            MessageBox.Show($"Fatal unhandled exception:\n{e.ExceptionObject}", "App Updater - Fatal Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        };

        // --releases-root <path>: sandbox mode. Everything points at a folder on the
        // local disk with the same layout as the NAS, so self-update can be tested with
        // real files and zero risk to the published releases.
        string[] allArgs = Environment.GetCommandLineArgs().Skip(1).ToArray();
        int idx = Array.IndexOf(allArgs, "--releases-root");
        // A trailing "--releases-root" with no value sets no override, so the run is treated as a
        // real one. The refusals above only check that the flag is present.
        if (idx >= 0 && idx + 1 < allArgs.Length)
        {
            MainForm.ReleasesRootOverride = Path.GetFullPath(allArgs[idx + 1]);
        }
        // --flat-feed <path>: simulate the release pipeline's toolsNasPath -> releasesNasPath
        // copy in a sandbox (staging--flat-feed/ next to LocalReleases) without the job pipeline.
        int flat = Array.IndexOf(allArgs, "--flat-feed");
        // --flat-feed is honoured only together with a releases root, so it can never redirect a
        // real run.
        if (MainForm.ReleasesRootOverride != null && flat >= 0 && flat + 1 < allArgs.Length)
        {
            OtherAppsService.FlatFeedOverride = Path.GetFullPath(allArgs[flat + 1]);
        }
        // --identity <PC name>: pretend to be this machine, so the asset's known-PC map
        // (and the in-use protection composed from it) can be exercised in a sandbox. Like
        // --flat-feed, it is honoured only together with a releases root.
        int identityArg = Array.IndexOf(allArgs, "--identity");
        if (MainForm.ReleasesRootOverride != null && identityArg >= 0 && identityArg + 1 < allArgs.Length)
        {
            MainForm.IdentityOverride = allArgs[identityArg + 1];
        }
        // Self-moves happen before anything else: relocation chains must finish without
        // awaiting the network or loading the UI, and a run redirected at sandbox folders moves nothing.
        bool isOpenCheck = OpenCheckService.IsOpenCheckRun(allArgs);
        bool isBackgroundRun = allArgs.Contains("--sync-now") || allArgs.Contains("--boot-check") ||
            allArgs.Contains("--selfupdate-failed");
        // Only an interactive, non-sandbox run may hand off to another copy. Background and Open
        // Check runs must finish in the process that was started.
        if (MainForm.ReleasesRootOverride == null && !isOpenCheck && !isBackgroundRun &&
            SelfBootService.TryHandOffToKeeper(allArgs))
        {
            return;
        }
        if (MainForm.ReleasesRootOverride == null)
        {
            // Notice only, never moved. Anything running from anywhere else.
            SelfBootService.NoteForeignCopy(allArgs);
        }
        if (MainForm.ReleasesRootOverride == null && !isOpenCheck)
        {
            InstallLocationService.FinishMove(allArgs);
            DataDir.MigrateFromSystemDrive();
            IconCacheService.MoveCacheOffSystemDrive();
        }
        ApplicationConfiguration.Initialize();

        // "Open Check..." from the context menu: a self-contained window in its own process,
        // isolated so a driver query that hangs can be killed without touching the main app.
        if (OpenCheckService.IsOpenCheckRun(allArgs))
        {
            Environment.Exit(OpenCheckService.Run(allArgs));
            return;
        }

        bool syncNow = allArgs.Contains("--sync-now");
        // --sync-now implies the boot-check behaviour, so every "!bootCheck" step below is skipped
        // for both headless modes.
        bool bootCheck = syncNow || allArgs.Contains("--boot-check");
        string bootstrapRoot = MainForm.ReleasesRootOverride ?? RemoteReleasesService.NasReleasesRoot;
        // The three initialisers run concurrently and all must finish before any branch below. The
        // headless modes and the rollback notice rely on them, for example Localization.IsFrench.
        // GetResult rethrows the first failure, and that failure ends startup.
        Task[] bootstrap =
        [
            Localization.InitializeAsync(bootstrapRoot, Environment.MachineName),
            Theme.InitializeAsync(bootstrapRoot, Environment.MachineName),
            Entitlements.InitializeAsync(bootstrapRoot, Environment.MachineName),
        ];
        Task.WhenAll(bootstrap).GetAwaiter().GetResult();
        if (allArgs.Contains("--sync-now"))
        {
            // Headless sync for a second user on an already-updated PC: no window, no admin
            // prompts. Exit code 0 means the PC is current.
            Environment.Exit(RunSyncNowHeadless());
            return;
        }
        if (allArgs.Contains("--boot-check"))
        {
            // The scheduled-task check: no window.
            Environment.Exit(RunBootCheckHeadless());
            return;
        }
        if (allArgs.Contains("--selfupdate-failed"))
        {
            // The bad new copy refused the file - roll back already happened when it died. Say
            // so, with the logged detail, so the reinstall never goes unexplained.
            string log = Path.Combine(Path.GetDirectoryName(Environment.ProcessPath) ?? "", "AppUpdater-selfupdate.log");
            bool fr = Localization.IsFrench;
            MessageBox.Show(fr
                ? $"App Updater ne s'est pas mis à jour.\n\nLa nouvelle version n'a pas été installée et la version actuelle a été conservée. Soit le fichier ne correspondait pas à son SHA-256 publié (corrompu pendant le transfert ou remplacé après sa publication), soit ses fichiers n'ont pas pu être copiés (connexion au NAS perdue ou fichier verrouillé) ; dans ce cas, les fichiers déjà remplacés ont été remis en place.\n\nDétails : {log}"
                : $"App Updater did not update itself.\n\nThe new version was not installed and this version was left in place. Either the new file did not match its published SHA-256 (corrupted in transfer or replaced after it was published), or its files could not be copied (the NAS connection dropped or a file was locked) - in that case any files already replaced were put back.\n\nDetails: {log}",
                fr ? "App Updater - mise à jour refusée" : "App Updater - update refused", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        // Boot sequence: bring the machine to the published version (heal its shortcuts) before
        // anything else - updated machines must never run a stale copy, including the payload.
        if (MainForm.ReleasesRootOverride == null && FeedBootstrapService.EnsureRunningLocally(allArgs))
        {
            return;
        }

        if (MainForm.ReleasesRootOverride == null && !bootCheck)
        {
            // Desktop sweep: remove the previous numbered releases copy when one is still sitting on
            // the desktop, keep the App Updater line of work (including scripts/data that belong to a patch
            // not finished yet).
            DesktopVersionCleanup.Clean(FeedBootstrapService.Desktops());
        }

        // Freshly moved here: clean up the old copy in the background.
        int movedFrom = Array.IndexOf(allArgs, "--moved-from");
        if (MainForm.ReleasesRootOverride == null && movedFrom >= 0 && movedFrom + 1 < allArgs.Length)
        {
            string oldExe = allArgs[movedFrom + 1];
            // The old copy is cleaned up without awaiting, so startup never waits on it.
            Task.Run(() => FeedBootstrapService.CleanUpOldCopy(oldExe, 30000, true));
        }

        if (MainForm.ReleasesRootOverride == null && !bootCheck)
        {
            try
            {
                string supportRoot = RemoteReleasesService.NasReleasesRoot;
                // The admin key is published only when a releases root is found, but it is read
                // either way. An empty key means the consent prompt is never shown.
                if (ManifestService.FindReleasesRoot() != null)
                {
                    SupportService.EnsureAdminKeyPublished(supportRoot);
                }
                string key = SupportService.ReadPublishedAdminKey(supportRoot);
                if (key.Length > 0 && SupportConsent.ShouldPrompt())
                {
                    using SupportConsentForm consentForm = new(key, false);
                    consentForm.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                // Support setup failures only reach stderr, and startup continues.
                Console.Error.WriteLine("support startup: " + ex.Message);
            }
        }

        if (MainForm.ReleasesRootOverride == null && !bootCheck)
        {
            try
            {
                if (BugConsent.ShouldPromptAtStart())
                {
                    using BugTermsForm bugTerms = new(readOnly: false, atStart: true);
                    bugTerms.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("bug terms at start: " + ex.Message);
            }
        }

        // First general launch on a PC that was updated by the pipeline: offer to move App Updater
        // to its permanent folder before anything else opens.
        if (MainForm.ReleasesRootOverride == null && InstallLocationService.ShouldAskOnStart() &&
            InstallLocationService.Ask(null))
        {
            return;
        }

        // One "this PC runs this copy" answer for every surface this run can open: a desktop update
        // after this one heals our icons in their language instead of ours.
        OpenCheckService.WritePointer();
        // A bad release that can still reach every module counts its crashed starts here and carries
        // the whole local fleet back, since there is no recovery process for one port to restart.
        StartupGuard.Begin();
        // Begin runs before the rollback check, so this start is counted when that check decides
        // whether to roll back.
        if (StartupRollback.TryRollbackAndExit())
        {
            return;
        }
        Application.Run(new MainForm());
    }

    /// <summary>
    /// Exit contract of --sync-now. 0 means the PC is current: everything was already up to date
    /// (mirrored), the check is disabled, or the update was just applied. Non-zero means the PC
    /// could not be brought up to date - the task will be offered again at the next logon, until it
    /// once ran on the feed itself (the marker this machine is owed a second pass).
    /// </summary>
    internal static int SyncExitCode(string? outcome) =>
        outcome == null || !outcome.StartsWith("Synced", StringComparison.Ordinal) ? 1 : 0;

    private static int RunSyncNowHeadless()
    {
        // Awaits below would otherwise resume on the main console thread, whose message pump never
        // runs - InitializeAsync and the disk proof are awaits, so the process would hang forever
        // after the update line. Headless work belongs off any UI synchronization context.
        SynchronizationContext.SetSynchronizationContext(null);
        try
        {
            using MainForm form = new();
            // Constructing the form installs the Windows Forms synchronization context again, so
            // it must be cleared a second time after construction, not only before.
            SynchronizationContext.SetSynchronizationContext(null);
            form.InitializeAsync(headless: true).GetAwaiter().GetResult();
            string outcome = form.SyncNowAsync(true).GetAwaiter().GetResult();
            return SyncExitCode(outcome);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Sync failed: " + ex.Message);
            return 1;
        }
    }

    private static int RunBootCheckHeadless()
    {
        SynchronizationContext.SetSynchronizationContext(null);
        try
        {
            using MainForm form = new();
            // Same reason as in the sync run: the form's constructor reinstalls the UI context.
            SynchronizationContext.SetSynchronizationContext(null);
            int code;
            try
            {
                code = form.RunBootCheckAsync().GetAwaiter().GetResult();
            }
            finally
            {
                // The background job serves every user of this machine, so the machine-wide
                // catalog refresh rides along with its single allowed NAS round trip - this is
                // what brings network-installed releases to the whole PC after a manager upload.
                // Skipped for a sandbox (--releases-root) run.
                if (MainForm.ReleasesRootOverride == null)
                {
                    try
                    {
                        Console.WriteLine($"boot-check: machine manager: {form.SyncEntitlementsAsync().GetAwaiter().GetResult()}");
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine("boot-check: machine manager failed: " + ex.Message);
                    }
                    // A failure here is not caught locally. It reaches the outer catch, which
                    // turns the run into exit code 1.
                    Console.WriteLine($"boot-check: {AppLogCollector.CollectAsync().GetAwaiter().GetResult()}");
                }
            }
            return code;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Boot check failed: " + ex.Message);
            return 1;
        }
    }
}
