namespace AppUpdater;

/// <summary>
/// Version pinning. A tester can be held on a particular version of an app on their own machine.
/// A pin is a per-app, per-machine file, read through <see cref="NasConfig"/> like the org's own
/// settings: <c>{appId}-pin.txt</c>, empty meaning unpinned.
/// </summary>
public static class VersionPinService
{
    /// <summary>
    /// Fills <see cref="AppStatus.PinnedVersion"/> on each app.
    /// </summary>
    public static void Apply(string nasRoot, string hostname, IEnumerable<AppStatus> statuses)
    {
        // With a releases root override in place, the NAS is not consulted.
        if (MainForm.ReleasesRootOverride != null) return;

        // A failed lookup is logged and leaves that app's PinnedVersion unchanged; the other apps
        // are still processed.
        foreach (var status in statuses)
        {
            try
            {
                var pin = NasConfig.Read(nasRoot, hostname, status.Entry.Id + "-pin.txt", null)?.Trim();
                // A blank or whitespace-only file means unpinned.
                status.PinnedVersion = string.IsNullOrEmpty(pin) ? null : pin;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("pin lookup " + status.Entry.Id + ": " + ex.Message);
            }
        }
    }

    /// <summary>
    /// The version this machine is pinned to for one app, or null when it is not pinned. Read off the UI
    /// thread, since it touches the NAS.
    /// </summary>
    public static async Task<string?> GetPinnedVersionAsync(string nasRoot, string hostname, string appId)
    {
        try
        {
            // Task.Run keeps the NAS read off the calling thread.
            var pin = (await Task.Run(() => NasConfig.Read(nasRoot, hostname, appId + "-pin.txt", null)))?.Trim();
            return string.IsNullOrEmpty(pin) ? null : pin;
        }
        catch
        {
            // Any failure is treated as unpinned.
            return null;
        }
    }
}
