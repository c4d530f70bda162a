namespace AppUpdater;

/// <summary>
/// Notices when the window's thread stops answering (a job blocking it, a hung dialog) and records
/// it in ServiceHealth under "ui.watchdog", with how long it lasted once it answers again.
/// </summary>
public static class UiWatchdog
{
    private static readonly TimeSpan Every = TimeSpan.FromSeconds(5), Hung = TimeSpan.FromSeconds(10);
    private static bool _started;

    /// <summary>Call once from the UI thread; later calls do nothing.</summary>
    public static void Start()
    {
        if (_started) return;
        _started = true;
        var ui = SynchronizationContext.Current;
        if (ui is null) return;
        var thread = new Thread(() => Watch(ui)) { IsBackground = true, Name = "UI watchdog" };
        thread.Start();
    }

    private static void Watch(SynchronizationContext ui)
    {
        while (true)
        {
            Thread.Sleep(Every);
            using var answered = new ManualResetEventSlim();
            var sent = DateTime.UtcNow;
            // Once the window is gone the post throws, and there is nothing left to watch.
            try { ui.Post(_ => answered.Set(), null); }
            catch (Exception ex) when (ex is InvalidOperationException or ObjectDisposedException) { return; }
            if (answered.Wait(Hung)) continue;
            ServiceHealth.Issue("ui.watchdog", $"the window stopped answering at {sent.ToLocalTime():HH:mm:ss}");
            // Waits for the same ping, so the record says how long the window was stuck.
            answered.Wait();
            var stuck = DateTime.UtcNow - sent;
            Console.Error.WriteLine($"ui.watchdog: the window did not answer for {stuck.TotalSeconds:0} s");
            ServiceHealth.Issue("ui.watchdog", $"the window did not answer for {stuck.TotalSeconds:0} s at {sent.ToLocalTime():HH:mm:ss}");
        }
    }
}
