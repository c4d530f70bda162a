using System.Text.Json;

namespace AppUpdater;

/// <summary>
/// Counts the starts of this build that never completed. A start is counted when it begins and
/// cleared when it completes (the start-up offers have run, the app has been up a minute, or it
/// closed normally); starts left counted in a row are what <see cref="StartupRollback"/> acts on.
/// </summary>
public static class StartupGuard
{
    /// <summary>How long a start runs before it counts as completed on its own.</summary>
    private static readonly TimeSpan AutoCompleteAfter = TimeSpan.FromSeconds(60);
    private static readonly object Gate = new();
    private static bool _begun, _completed;

    internal static string? PathForTest;

    /// <summary>Uncompleted starts of this build in a row, this one included once begun.</summary>
    internal static int PendingStarts { get; private set; }

    /// <summary>True when the start before this one (same build) never completed.</summary>
    public static bool PreviousStartFailed { get; private set; }

    private sealed class State
    {
        public int Pending { get; set; }
        public string Version { get; set; } = "";
    }

    private static string FilePath => PathForTest ?? Path.Combine(
        AppProfile.StateDir(DataDir.BaseOr(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AppUpdater"))),
        "startup-guard.json");

    /// <summary>Counts this start as begun and not yet completed. Only the first call in a process
    /// counts: Program and MainForm both call it.</summary>
    public static void Begin()
    {
        lock (Gate)
        {
            if (_begun) return;
            _begun = true;
            var state = Read();
            // Uncompleted starts of another build say nothing about this one.
            int pending = state.Version == BugConsent.CurrentAppVersion ? state.Pending : 0;
            PreviousStartFailed = pending > 0;
            PendingStarts = pending + 1;
            Write(PendingStarts);
        }
        // Closing the window before the start-up offers ran is a normal start, not a failed one.
        Application.ApplicationExit += (_, _) => Complete();
    }

    /// <summary>Marks this start as completed; the count starts again from nothing.</summary>
    public static void Complete()
    {
        lock (Gate)
        {
            if (!_begun || _completed) return;
            _completed = true;
            PendingStarts = 0;
            Write(0);
        }
    }

    /// <summary>Completes the start once the app has run a minute, whatever the start-up offers
    /// are doing, and reports the start under "startup.guard".</summary>
    public static async Task CountAutoAsync()
    {
        await Task.Delay(AutoCompleteAfter);
        Complete();
        ServiceHealth.Ok("startup.guard", PreviousStartFailed ? "started; the start before this one did not complete" : "started");
    }

    private static State Read()
    {
        try { return File.Exists(FilePath) ? JsonSerializer.Deserialize<State>(File.ReadAllText(FilePath)) ?? new() : new(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            // An unreadable count starts again from nothing rather than blocking the start.
            Console.Error.WriteLine("startup guard unreadable: " + e.Message);
            return new();
        }
    }

    private static void Write(int pending)
    {
        try
        {
            lock (AtomicFile.StateLock)
                AtomicFile.WriteAllText(FilePath, JsonSerializer.Serialize(new State { Pending = pending, Version = BugConsent.CurrentAppVersion }));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine("startup guard not saved: " + e.Message);
        }
    }

    /// <summary>Forgets this process's begin and complete, so a test can start again.</summary>
    internal static void ResetForTest()
    {
        lock (Gate) { _begun = _completed = false; PendingStarts = 0; PreviousStartFailed = false; }
    }
}
