namespace AppUpdater;

/// <summary>Where apps are installed on this PC, and which folders belong to a release feed instead.</summary>
public static class AppInstallLocator
{
    /// <summary>A name made safe as one folder or file name: invalid characters become spaces,
    /// then the ends are trimmed (the shortcut names follow the same rule).</summary>
    public static string SanitizeForPath(string name)
    {
        // For example, "A/B" gives "A B".
        foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, ' ');
        return name.Trim();
    }

    /// <summary>The app's default install folder: its own folder beside where App Updater
    /// installs itself on a data drive, or under the local app data when there is none.</summary>
    public static string DefaultInstallDir(AppEntry e)
    {
        // Same layout as the automatic installs: <data drive>\Apps\<name>.
        string? suggested = LocalSelfInstallService.SuggestInstallDir();
        string baseDir = suggested is not null
            ? Path.GetDirectoryName(suggested)!
            : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(baseDir, SanitizeForPath(e.Name));
    }

    /// <summary>True when the path is a release feed's version folder or a file in one (a published
    /// copy, not an install).</summary>
    public static bool IsInReleasesTree(string path) =>
        SelfUninstallService.IsInsideReleaseFeed(path)
        || SelfUninstallService.IsInsideReleaseFeed(Path.GetDirectoryName(path) ?? path);
}
