namespace NorraTia.App.Services;

/// <summary>
/// Result of pushing a briefcase: the number of merged changes and a
/// summary on success, or an error message on failure.
/// </summary>
public sealed record BriefcasePushResult(
    bool Success,
    int ChangesMerged = 0,
    string? Summary = null,
    string? Error = null)
{
    public static BriefcasePushResult Ok(int changesMerged, string summary)
        => new(true, changesMerged, summary, null);

    /// <summary>
    /// Failure always reports 0 changes, and Ok(0, ...) is possible too, so only Success tells them
    /// apart.
    /// </summary>
    public static BriefcasePushResult Failed(string error)
        => new(false, 0, null, error);
}
