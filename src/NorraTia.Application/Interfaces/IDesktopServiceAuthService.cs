namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for managing desktop service API keys and classic tokens
/// Supports both programmatic API key authentication and device code flow
/// </summary>
public interface IDesktopServiceAuthService
{
    /// <summary>
    /// Generate a new API key for a desktop service
    /// </summary>
    /// <param name="organizationId">Organization ID</param>
    /// <param name="userId">User who is creating the API key</param>
    /// <param name="serviceName">Descriptive name for the service</param>
    /// <param name="expiresInDays">Days until the key expires (default 365)</param>
    /// <param name="cancellationToken">Cancellation token</param>
    Task<DesktopServiceApiKeyResult> GenerateApiKeyAsync(
        Guid organizationId,
        Guid userId,
        string serviceName,
        int expiresInDays = 365,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Validate an API key and return the associated registration
    /// </summary>
    Task<DesktopServiceRegistrationInfo?> ValidateApiKeyAsync(
        string apiKey,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Start a device code flow for browser-based authentication
    /// </summary>
    /// <param name="serviceName">Descriptive name for the service</param>
    /// <param name="machineName">Machine name of the desktop</param>
    /// <param name="cancellationToken">Cancellation token</param>
    Task<DeviceCodeFlowResult> StartDeviceCodeFlowAsync(
        string serviceName,
        string? machineName,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Poll for device code completion
    /// </summary>
    /// <param name="deviceCode">The device code from StartDeviceCodeFlow</param>
    /// <param name="cancellationToken">Cancellation token</param>
    Task<DeviceCodePollResult> PollDeviceCodeAsync(
        string deviceCode,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Complete device code authorization (called by web UI after user approval)
    /// </summary>
    Task<bool> CompleteDeviceCodeAuthorizationAsync(
        string userCode,
        Guid userId,
        Guid organizationId,
        bool approve,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get all registered desktop services for an organization
    /// </summary>
    Task<IReadOnlyList<DesktopServiceRegistrationInfo>> GetRegistrationsAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get a specific registration by ID
    /// </summary>
    Task<DesktopServiceRegistrationInfo?> GetRegistrationAsync(
        Guid registrationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Update registration metadata
    /// </summary>
    Task<bool> UpdateRegistrationAsync(
        Guid registrationId,
        Guid organizationId,
        string serviceName,
        string? notes,
        Guid? layoutId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Enable or disable a registration
    /// </summary>
    Task<bool> SetEnabledAsync(
        Guid registrationId,
        Guid organizationId,
        bool enabled,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Revoke a registration (marks it as inactive but preserves for audit)
    /// </summary>
    Task<bool> RevokeRegistrationAsync(
        Guid registrationId,
        Guid organizationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Record a heartbeat from a desktop service
    /// </summary>
    Task RecordHeartbeatAsync(
        Guid registrationId,
        string? jmriVersion,
        string? jmriStatus,
        CancellationToken cancellationToken = default);
}
