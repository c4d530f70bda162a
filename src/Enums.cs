/*
 * Value sets for the updater's outcomes and states; some members alias the values of others.
 */
namespace AppUpdater;

public enum BugDropResult
{
    Sent = 0,
    Queued = 1,
    Failed = 2
}

public enum BugFileKind
{
    Refused = 0,
    /// <summary>
    /// Equals Refused, so a switch cannot list both as cases.
    /// </summary>
    Other = Refused,
    Picture = 1,
    PictureUnverified = 2,
    Svg = 3,
    Video = 4
}

public enum HealthState
{
    Ok = 0,
    Issue = 1,
    Broken = 2,
    Unknown = 3,
    BlockedByUser = 4,
    /// <summary>
    /// Aliases of Ok, Issue and Broken; ToString on these values may return either name.
    /// </summary>
    Healthy = Ok,
    Degraded = Issue,
    Error = Broken
}

public enum NasNameState
{
    Fine = 0,
    Broken = 1,
    NotOnHomeNetwork = 2
}

public enum SignatureState
{
    Valid = 0,
    Legacy = 1,
    UnsignedNew = 2,
    Invalid = 3,
    UnknownKey = 4,
    NoKeysConfigured = 5
}

public enum StatusPage
{
    Status = 0,
    Services = 1,
    Tools = 2
}

public enum TailscaleState
{
    NotInstalled = 0,
    Running = 1,
    Stopped = 2,
    NeedsLogin = 3,
    Unknown = 4
}
