namespace AppUpdater;

// AppUpdater.exe's single deviation from production is a sandbox identity:
// separate settings and a separate desktop folder.
public static class AppProfile
{
    // A releases-root override puts the app in the sandbox. False = production.
    public static bool IsSandbox => MainForm.ReleasesRootOverride != null;

    // null outside the sandbox. Characters not valid in a file name become
    // spaces; if that leaves nothing, "staging": the sandbox must always have
    // a distinct identity.
    public static string? Name
    {
        get
        {
            if (!IsSandbox) return null;
            // A missing override counts as blank.
            string overrideName = MainForm.IdentityOverride ?? "";
            if (string.IsNullOrWhiteSpace(overrideName)) return "staging";
            foreach (char invalid in Path.GetInvalidFileNameChars())
                overrideName = overrideName.Replace(invalid, ' ');
            overrideName = overrideName.Trim();
            // A name of only dots, such as "..", would step out of _sandbox, so it also falls back
            // to "staging".
            return string.IsNullOrEmpty(overrideName) || overrideName.Trim('.').Length == 0
                ? "staging" : overrideName;
        }
    }

    // Sandbox: <base>\_sandbox\<name>; production: <base>. Created either way.
    public static string StateDir(string baseDir)
    {
        string? name = Name;
        string dir = name == null ? baseDir : Path.Combine(baseDir, "_sandbox", name);
        // Created on every call, so callers can write straight away.
        Directory.CreateDirectory(dir);
        return dir;
    }

    // Sandbox runs write their desktop files into their own state folder,
    // never onto the real desktop.
    public static string? DesktopDirOverride
    {
        get
        {
            if (!IsSandbox) return null;
            // The desktop lives in the same sandbox state folder as the settings. Different
            // sandbox names never share one.
            string dir = Path.Combine(
                StateDir(DataDir.BaseOr(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AppUpdater"))),
                "Desktop");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    // "production" or "SANDBOX "<name>" - ...".
    public static string Describe()
        => IsSandbox ? $"SANDBOX \"{Name}\" - separate settings, separate desktop" : "production";
}
