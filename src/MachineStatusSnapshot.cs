namespace AppUpdater;

/// <summary>
/// The shape of a PC's <c>status.json</c>, in default (PascalCase) JSON names. The Linux agent
/// writes the same names for its feed.
/// </summary>
public sealed class MachineStatusSnapshot
{
    /// <summary>When the PC wrote the report (UTC).</summary>
    public DateTime LastUpdatedUtc { get; set; }

    /// <summary>The apps installed on the PC; an app not listed is not installed.</summary>
    public List<InstalledApp> Apps { get; set; } = new();

    /// <summary>One installed app.</summary>
    public sealed class InstalledApp
    {
        /// <summary>The app's feed id.</summary>
        public string Id { get; set; } = "";

        /// <summary>The installed version, or null when it could not be read.</summary>
        public string? InstalledVersion { get; set; }
    }
}
