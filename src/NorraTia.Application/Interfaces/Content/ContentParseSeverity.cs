namespace NorraTia.Application.Interfaces.Content;

/// <summary>
/// Error is 0, so an unset severity reads as an Error and blocks delivery.
/// </summary>
public enum ContentParseSeverity
{
    /// <summary>Hard failure — the publish contract was not satisfied. The envelope is
    /// never delivered to any consumer while an Error remains.</summary>
    Error,
    /// <summary>An author alert. Never blocks a conformant bundle.</summary>
    Warning,
    Info
}
