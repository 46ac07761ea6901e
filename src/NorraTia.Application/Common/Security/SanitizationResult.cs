namespace NorraTia.Application.Common.Security;

/// <summary>
/// Cleaned content plus the issues found while cleaning it.
/// </summary>
public sealed record SanitizationResult
{
    public string SanitizedContent { get; init; } = string.Empty;
    public List<string> Issues { get; init; } = new();
}

/// <summary>
/// Outcome of a prompt-injection scan; <see cref="MatchedPatterns"/> names what was found.
/// </summary>
public sealed record PromptInjectionDetectionResult
{
    public bool IsInjectionDetected { get; init; }
    public List<string> MatchedPatterns { get; init; } = new();
}
