/*
 * Immutable records carried by the desktop service interface: a snapshot of one registration with
 * its layout, key, connection state and counters, and the start and poll results of a device-code
 * flow.
 */
namespace NorraTia.Application.Interfaces;

public record DesktopServiceRegistrationInfo(
    Guid Id,
    Guid OrganizationId,
    Guid UserId,
    string ServiceName,
    string MachineName,
    string Version,
    Guid? LayoutId,
    string? LayoutName,
    Guid? ApiKeyId,
    string? ApiKeyPrefix,
    string? JmriWebSocketUrl,
    string? JmriVersion,
    string Status,
    DateTime? LastSeenAt,
    DateTime? LastHeartbeatAt,
    string? LastJmriStatus,
    bool IsEnabled,
    string? Notes,
    long CommandsRelayedCount,
    long EventsForwardedCount,
    DateTime CreatedAt);

/// <summary>
/// Expiry and polling interval are whole-second counts, not TimeSpan values.
/// </summary>
public record DeviceCodeFlowResult(string DeviceCode, string UserCode, string VerificationUrl, int ExpiresInSeconds, int PollingIntervalSeconds);

/// <summary>
/// Only Status is required; the other fields default to null, so a result can carry a key and ids,
/// an error message, or neither.
/// </summary>
public record DeviceCodePollResult(DeviceCodeStatus Status, string? ApiKey = null, Guid? RegistrationId = null, Guid? OrganizationId = null, string? ErrorMessage = null);
