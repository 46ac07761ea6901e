namespace NorraTia.App.Services;

/// <summary>
/// Result of pulling a briefcase: the file and its size on success, or an
/// error message on failure.
/// </summary>
public sealed record BriefcasePullResult(
    bool Success,
    string? FilePath = null,
    long SizeBytes = 0,
    string? Error = null)
{
    public static BriefcasePullResult Ok(string filePath, long sizeBytes)
        => new(true, filePath, sizeBytes, null);

    /// <summary>
    /// Failure always carries no file and a size of 0, so check Success before reading FilePath.
    /// </summary>
    public static BriefcasePullResult Failed(string error)
        => new(false, null, 0, error);
}
