/*
 * Declares asynchronous logging calls keyed by user and organization, each with an optional IP
 * address, user agent and cancellation token. Dedicated methods cover asset creation, update and
 * deletion, profile changes and file uploads. LogActivityAsync takes a free-form activity type
 * with an optional entity type and id.
 */
namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service interface for logging user activities across the application.
/// Provides ISP-aligned methods for logging asset events, profile, account, and generic activities.
/// </summary>
public interface IActivityLogService
{
    /// <summary>
    /// Extra data is an untyped object, called metadata here and changes on the update methods.
    /// </summary>
    Task LogAssetCreatedAsync(Guid userId, Guid organizationId, string entityType, Guid entityId, string description, string? ipAddress = null, string? userAgent = null, object? metadata = null, CancellationToken cancellationToken = default);
    Task LogAssetUpdatedAsync(Guid userId, Guid organizationId, string entityType, Guid entityId, string description, string? ipAddress = null, string? userAgent = null, object? changes = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Deletion and file upload take neither a metadata nor a changes object.
    /// </summary>
    Task LogAssetDeletedAsync(Guid userId, Guid organizationId, string entityType, Guid entityId, string description, string? ipAddress = null, string? userAgent = null, CancellationToken cancellationToken = default);
    Task LogProfileUpdatedAsync(Guid userId, Guid organizationId, string description, string? ipAddress = null, string? userAgent = null, object? changes = null, CancellationToken cancellationToken = default);
    Task LogFileUploadAsync(Guid userId, Guid organizationId, string entityType, Guid entityId, string fileName, string? ipAddress = null, string? userAgent = null, CancellationToken cancellationToken = default);
    Task LogActivityAsync(Guid userId, Guid organizationId, string activityType, string description, string? entityType = null, Guid? entityId = null, string? ipAddress = null, string? userAgent = null, object? metadata = null, CancellationToken cancellationToken = default);
}
