using System.IO;
using Obbetec.Pad;

namespace AppUpdater;

/// <summary>
/// The physical-controller preference, kept in the app's own data folder as controller.txt.
/// </summary>
internal static class ControllerSetting
{
    /// <summary>Tests-only override. Production resolves DataDir - which creates the folder.</summary>
    internal static string? PathForTest;

    /// <summary>
    /// Evaluated on every access. With no data root it falls back to the older LocalApplicationData
    /// folder. PathForTest bypasses DataDir entirely, so tests create no folder.
    /// </summary>
    private static string PathOf => PathForTest ?? Path.Combine(
        AppProfile.StateDir(DataDir.BaseOr(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Obbetec", "AppUpdater"))), "controller.txt");

    public static PadMode Load()
    {
        // A missing file, or any exception while reading or parsing, gives Auto.
        try { return File.Exists(PathOf) ? PadUi.Parse(File.ReadAllText(PathOf).Trim()) : PadMode.Auto; }
        catch { return PadMode.Auto; }
    }

    public static void Save(PadMode mode)
    {
        // Written lower-case. A failed write is ignored, so the choice may not survive a restart.
        try { File.WriteAllText(PathOf, mode.ToString().ToLowerInvariant()); }
        catch { /* the setting is advisory */ }
    }
}
