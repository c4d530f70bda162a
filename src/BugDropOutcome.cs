namespace AppUpdater;

/// <summary>
/// Outcome of one bug-drop send: the final send result, the report id,
/// notes for the user and a stable failure key when the report did not
/// get through.
/// </summary>
/// <param name="Result">Final <see cref="BugDropResult"/> of the send.</param>
/// <param name="ReportId">Report id, or <see langword="null"/> when nothing was sent.</param>
/// <param name="Notes">Human-readable notes to show the user.</param>
/// <param name="FailKey">
/// Stable machine-readable reason the report was not delivered, or
/// <see langword="null"/> when it was.
/// </param>
public sealed record BugDropOutcome(
    BugDropResult Result,
    string? ReportId,
    System.Collections.Generic.List<string> Notes,
    string? FailKey = null);
