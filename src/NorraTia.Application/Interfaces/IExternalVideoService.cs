namespace NorraTia.Application.Interfaces;

/// <summary>
/// Classifies a user-provided URL into a safe external video reference.
///
/// This service enforces:
///   - Host allowlist for YouTube, Vimeo, Archive.org, and direct media URLs.
///   - HTTPS-only constraint.
///   - An embed/iframe pipeline that wraps URLs in an HTML iframe before
///     they reach any Blazor rendering surface.
/// </summary>
public interface IExternalVideoService
{
    /// <summary>
    /// Classifies and optionally iframe-wraps a user-provided media URL.
    /// Returns null when the URL fails the safety checks.
    /// </summary>
    Task<ExternalVideoInfo?> TryParseAsync(string url, CancellationToken ct = default);
}
