namespace NorraTia.Application.Interfaces.Content;

public enum ContentParseSeverity
{
    Info,
    Warning,
    Error
}

/// <summary>
/// Severity is an ordinal; only Error makes a bundle invalid, Info and Warning are advisory.
/// </summary>
public sealed record ContentParseIssue(string Path, ContentParseSeverity Severity, string Code, string Message);
