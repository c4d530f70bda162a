namespace AppUpdater;

/// <summary>Which apps the main list shows; one filter chip each.</summary>
public enum ListFilter
{
    All,
    Updates,
    NotInstalled,
    Problems,
    /// <summary>The start value: the Updates chip, so the list opens on what needs doing with its chip lit.</summary>
    NeedUpdate = Updates
}
