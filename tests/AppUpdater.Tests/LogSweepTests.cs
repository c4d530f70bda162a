namespace AppUpdater.Tests;

/// <summary>The log sweep against app folders and a NAS folder the test makes.</summary>
public class LogSweepTests : IDisposable
{
    readonly string _apps, _nas, _local;

    public LogSweepTests()
    {
        TestHome.Ensure();
        _apps = TestHome.NewFolder("apps");
        _nas = Directory.CreateDirectory(Path.Combine(TestHome.NewFolder("nas"), "share", "_releases")).FullName;
        // The Obbetec folder in local app data holds the collector's per-app log root (Logs\<app>).
        _local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Obbetec");
        LogSweepService.RootsForTest = [_apps];
    }

    public void Dispose() => LogSweepService.RootsForTest = null;

    static string Write(string path, string text, int daysOld = 0)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        if (daysOld > 0) File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-daysOld));
        return path;
    }

    string NasCopy(string appId, string local) =>
        Path.Combine(AppLogCollector.AppDir(_nas, appId), $"{File.GetLastWriteTime(local):yyyy-MM-dd}_{Path.GetFileName(local)}");

    [Fact]
    public void Logs_outside_the_collected_places_are_sent_once_and_removable_when_safe()
    {
        var run = Write(Path.Combine(_apps, "FooApp", "logs", "run.log"), "started\nok\n");
        var old = Write(Path.Combine(_apps, "FooApp", "data", "old.log"), "old run\n", daysOld: 8);
        var secret = Write(Path.Combine(_apps, "FooApp", "data", "secret.log"), "password=hunter2\n", daysOld: 8);
        var big = Write(Path.Combine(_apps, "FooApp", "data", "big.log"), new string('x', 300 * 1024) + "\nlast line\n", daysOld: 8);

        var first = LogSweepService.Sweep(_nas);
        Assert.Equal((4, 0, 0), (first.Copied, first.Already, first.Failed));
        Assert.Equal(string.Format(Localization.T("SweepDone"), 4, 0, 0), first.Message);
        Assert.Equal("old run\n", File.ReadAllText(NasCopy("fooapp", old)));
        Assert.DoesNotContain("hunter2", File.ReadAllText(NasCopy("fooapp", secret)));    // masked like the collector's
        Assert.True(new FileInfo(NasCopy("fooapp", big)).Length <= AppLogCollector.TailBytes); // the tail only
        Assert.True(File.Exists(NasCopy("fooapp", run)));

        var second = LogSweepService.Sweep(_nas);
        Assert.Equal((0, 4, 0), (second.Copied, second.Already, second.Failed));

        // Only the week-old log whose NAS copy is the same bytes: not the fresh ones, not the one
        // masking changed, not the one sent as a tail.
        var removable = LogSweepService.RemovableLogs(_nas, DateTime.UtcNow);
        Assert.Equal(new[] { old }, removable.Select(l => l.File).ToArray());

        File.WriteAllText(old, "changed since\n");
        File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-8));
        Assert.Empty(LogSweepService.RemovableLogs(_nas, DateTime.UtcNow));
    }

    [Fact]
    public void Logs_the_collector_sends_are_left_to_it()
    {
        // Logs\<app>\*.log in local app data is the collector's; a sub-folder below it is not.
        LogSweepService.RootsForTest = [_local];
        var covered = Write(Path.Combine(_local, "Logs", "barapp", "covered.log"), "collected already\n");
        var deep = Write(Path.Combine(_local, "Logs", "barapp", "old", "deep.log"), "deep\n");
        // A crash report queued in App Updater's own data folder is the collector's to send.
        var queued = Write(Path.Combine(DataDir.Root!, "outbox", "barapp__crash_1.log"), "crash\n");

        LogSweepService.Sweep(_nas);
        Assert.True(File.Exists(NasCopy("barapp", deep)));
        Assert.False(File.Exists(NasCopy("barapp", covered)));
        Assert.DoesNotContain(LogSweepService.FindLogs(), l => l.File == Path.GetFullPath(queued));
    }

    [Fact]
    public void Nothing_to_sweep_says_so()
    {
        LogSweepService.RootsForTest = [TestHome.NewFolder("empty")];
        var r = LogSweepService.Sweep(_nas);
        Assert.Equal(0, r.Copied + r.Already + r.Failed);
        Assert.Equal(Localization.T("SweepNone"), r.Message);
    }
}
