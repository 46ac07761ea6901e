namespace NorraTia.Application.Interfaces;

/// <summary>
/// Sanitizes user input for feedback/telemetry submissions.
/// Removes potentially sensitive information before storage.
/// </summary>
public interface IFeedbackSanitizer
{
    /// <summary>
    /// Sanitizes text by removing potential secrets, tokens, passwords.
    /// </summary>
    string SanitizeText(string input);

    /// <summary>
    /// Sanitizes JSON by recursively sanitizing string values.
    /// </summary>
    string SanitizeJson(string json);

    /// <summary>
    /// Hashes an IP address for privacy-preserving storage.
    /// </summary>
    string? HashIpAddress(string? ipAddress);

    /// <summary>
    /// Sanitizes URL by removing query parameters with sensitive data.
    /// </summary>
    string SanitizeUrl(string? url);

    /// <summary>
    /// Sanitizes browser context data.
    /// </summary>
    BrowserContextSanitized SanitizeBrowserContext(
        string? pageUrl,
        string? consoleErrors,
        string? networkFailures,
        string? userBreadcrumbs,
        string? localStorage);
}
