namespace NorraTia.App.Services;

/// <summary>
/// Represents the result of an incident threshold write operation.
/// </summary>
public sealed record IncidentWriteResult(bool Success, string? Error)
{
    /// <summary>
    /// A successful write always carries a null Error.
    /// </summary>
    public static IncidentWriteResult Ok() => new(true, null);
    public static IncidentWriteResult Fail(string error) => new(false, error);
}
