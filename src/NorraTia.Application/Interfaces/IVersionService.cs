namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for centralized version management.
/// </summary>
public interface IVersionService
{
    /// <summary>
    /// Gets version information for the application.
    /// </summary>
    Task<NorraTia.Application.Models.VersionInfo> GetVersionInfoAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the current database schema version (count of applied migrations).
    /// </summary>
    Task<int> GetSchemaVersionAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Checks if a feature requires a minimum version.
    /// </summary>
    Task<bool> IsFeatureAvailableAsync(int minSchemaVersion, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the application version string (from assembly).
    /// </summary>
    string GetAppVersion();

    /// <summary>
    /// Gets the display version string.
    /// </summary>
    string GetDisplayVersion();
}
