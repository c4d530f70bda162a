/*
 * Tests StartupGuard's count of starts that never reached Complete, and StartupRollback, which
 * after the third such start restores an older backup over the running exe and starts it. The
 * constructor points the guard at a file in a private temp folder and clears its memory.
 * NextProcess clears only memory, so the next Begin reads the count from disk, as a new process
 * would. Dispose resets the path, the memory and the sandbox override; these are shared with other
 * tests, hence the UpdateService collection.
 */
namespace AppUpdater.Tests;

/// <summary>The start-up guard's count of uncompleted starts and the rollback it leads to.</summary>
[Collection("UpdateService")]
public sealed class StartupGuardTests : IDisposable
{
    readonly string _tmp = Path.Combine(Path.GetTempPath(), "hd-guard-" + Guid.NewGuid().ToString("N"));

    public StartupGuardTests()
    {
        Directory.CreateDirectory(_tmp);
        StartupGuard.PathForTest = Path.Combine(_tmp, "startup-guard.json");
        StartupGuard.ResetForTest();
    }

    public void Dispose()
    {
        StartupGuard.PathForTest = null;
        StartupGuard.ResetForTest();
        MainForm.ReleasesRootOverride = null;
        Directory.Delete(_tmp, true);
    }

    /// <summary>What a new process sees: the count on disk, nothing in memory.</summary>
    static void NextProcess() => StartupGuard.ResetForTest();

    [Fact]
    public void Starts_that_never_complete_are_counted_once_each_until_one_completes()
    {
        // Within one process a second Begin adds nothing to the count.
        StartupGuard.Begin();
        StartupGuard.Begin();   // Program and MainForm both call it
        Assert.Equal(1, StartupGuard.PendingStarts);
        Assert.False(StartupGuard.PreviousStartFailed);

        NextProcess();
        StartupGuard.Begin();
        // The previous start never completed, so the count rises to 2 and PreviousStartFailed is
        // set.
        Assert.Equal(2, StartupGuard.PendingStarts);
        Assert.True(StartupGuard.PreviousStartFailed);

        // Complete clears the count on disk, so the next process starts again at 1.
        StartupGuard.Complete();
        NextProcess();
        StartupGuard.Begin();
        Assert.Equal(1, StartupGuard.PendingStarts);
        Assert.False(StartupGuard.PreviousStartFailed);
    }

    [Fact]
    public void Failed_starts_of_another_build_do_not_count()
    {
        // The file holds a count from another version; Begin ignores it and starts this build at
        // 1.
        File.WriteAllText(StartupGuard.PathForTest!, "{\"Pending\":5,\"Version\":\"0.0.1\"}");
        StartupGuard.Begin();
        Assert.Equal(1, StartupGuard.PendingStarts);
        Assert.False(StartupGuard.PreviousStartFailed);
    }

    [Fact]
    public void The_third_failed_start_rolls_back_to_the_older_backup_and_starts_it_but_not_in_the_sandbox()
    {
        // The running exe is this build's AppUpdater.exe; an older build's backup is kept beside it,
        // a script that notes how it was started. The exe is put back after the test.
        string live = Environment.ProcessPath!, dir = Path.GetDirectoryName(live)!;
        // The backup folder name starts with its version, 0.9.0, which the rollback treats as
        // older than the running build.
        string backup = Path.Combine(UpdateService.LocalBackupRoot(dir, "appupdater"), "0.9.0_20260101_090000");
        string started = Path.Combine(_tmp, "started.txt");
        Directory.CreateDirectory(backup);
        // The script writes its arguments to started.txt, so the test can see that the build was
        // launched and with which flags.
        string script = $"#!/bin/sh\necho \"$*\" > \"{started}\"\n";
        File.WriteAllText(Path.Combine(backup, "AppUpdater.exe"), script);
        // The script is made executable with chmod so it can be started in place of the exe.
        StandIns.Run("chmod", "755", Path.Combine(backup, "AppUpdater.exe"));
        try
        {
            StartupGuard.Begin();
            NextProcess(); StartupGuard.Begin();
            Assert.False(StartupRollback.TryRollbackAndExit());   // two starts: nothing
            NextProcess(); StartupGuard.Begin();
            MainForm.ReleasesRootOverride = _tmp;
            Assert.False(StartupRollback.TryRollbackAndExit());   // the sandbox never rolls back
            // No .old file shows that the sandbox case moved nothing.
            Assert.False(File.Exists(live + ".old"));

            MainForm.ReleasesRootOverride = null;
            // On the third start outside the sandbox, the live exe becomes .old and the backup's
            // exe takes its place.
            Assert.True(StartupRollback.TryRollbackAndExit());
            Assert.Equal(script, File.ReadAllText(live));
            // The restored build runs as a separate process, so the test waits up to ten seconds
            // for it to record NoRelaunchFlag as its only argument.
            Assert.True(SpinWait.SpinUntil(() => File.Exists(started) && File.ReadAllText(started).Trim() == SelfBootService.NoRelaunchFlag, 10000),
                "the older build was not started");
        }
        finally
        {
            // Puts the test host's own exe back and removes the whole backup tree, so later runs
            // find no leftover backup.
            if (File.Exists(live + ".old")) { File.Delete(live); File.Move(live + ".old", live); }
            Directory.Delete(Path.GetDirectoryName(UpdateService.LocalBackupRoot(dir, "appupdater"))!, true);
        }
    }

    [Fact]
    public void Rollback_puts_back_the_newest_older_backup()
    {
        string live = Path.Combine(_tmp, "App Updater", "AppUpdater.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(live)!);
        File.WriteAllText(live, "bad build");
        File.WriteAllText(Path.Combine(_tmp, "App Updater", "VERSION.txt"), "1.5.0");
        string root = UpdateService.LocalBackupRoot(Path.GetDirectoryName(live)!, "appupdater");
        void Backup(string name, string content)
        {
            Directory.CreateDirectory(Path.Combine(root, name));
            File.WriteAllText(Path.Combine(root, name, "AppUpdater.exe"), content);
        }
        // The backups are: an older one, a newer but still older one, one of the same version as
        // live, and one whose version cannot be read.
        Backup("1.0.0_20260101_090000", "old");
        Backup("1.4.0_20260301_090000", "good");
        Backup("1.5.0_20260401_090000", "same build");
        Backup("unknown_20260402_090000", "cannot tell");

        // VERSION.txt says 1.5.0, so the same-version and unknown backups are skipped. The highest
        // version below 1.5.0, which is 1.4.0, is picked.
        string? picked = StartupRollback.PickBackup(live, "1.5.0");
        Assert.Equal("1.4.0_20260301_090000", Path.GetFileName(picked));
        // No backup is older than 1.0.0, so nothing is picked.
        Assert.Null(StartupRollback.PickBackup(live, "1.0.0"));

        // Restore keeps the bad build as .old and rewrites VERSION.txt to the picked backup's
        // version.
        StartupRollback.Restore(picked!, live);
        Assert.Equal("good", File.ReadAllText(live));
        Assert.Equal("bad build", File.ReadAllText(live + ".old"));
        Assert.Equal("1.4.0", File.ReadAllText(Path.Combine(_tmp, "App Updater", "VERSION.txt")).Trim());
    }
}
