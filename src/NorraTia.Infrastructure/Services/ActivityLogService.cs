/*
 * Records user actions as UserActivityLog rows through the tenant database context and also writes
 * a structured "AUDIT" line to the application logger. Each named method passes a fixed activity
 * type to LogActivityAsync and then logs its own AUDIT message. LogActivityAsync catches every
 * exception itself, so none of these methods throws when the save fails, and the AUDIT line is
 * still written after a failed save.
 */
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Infrastructure.Data;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Implementation of <see cref="IActivityLogService"/>.
/// Logs user activities to the audit trail.
/// </summary>
public class ActivityLogService : IActivityLogService
{
    private readonly TenantDbContext _dbContext;
    private readonly ILogger<ActivityLogService> _logger;

    /// <summary>
    /// Built once and shared by every instance. Metadata is written as compact camelCase JSON, so
    /// new { FileName = "a.pdf" } becomes {"fileName":"a.pdf"}.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public ActivityLogService(
        TenantDbContext dbContext,
        ILogger<ActivityLogService> logger)
    {
        _dbContext = dbContext;
        _logger = logger;
    }

    public async Task LogAssetCreatedAsync(
        Guid userId,
        Guid organizationId,
        string entityType,
        Guid entityId,
        string description,
        string? ipAddress = null,
        string? userAgent = null,
        object? metadata = null,
        CancellationToken cancellationToken = default)
    {
        // The row is saved before the AUDIT line is written. LogActivityAsync swallows its own
        // errors, so this line runs whether or not the row was stored.
        await LogActivityAsync(
            userId, organizationId, "AssetCreated", description,
            entityType, entityId, ipAddress, userAgent, metadata, cancellationToken);

        _logger.LogInformation(
            "AUDIT [sensitive_create] User {UserId} created {EntityType}:{EntityId} in org {OrgId}",
            userId, entityType, entityId, organizationId);
    }

    public async Task LogAssetUpdatedAsync(
        Guid userId,
        Guid organizationId,
        string entityType,
        Guid entityId,
        string description,
        string? ipAddress = null,
        string? userAgent = null,
        object? changes = null,
        CancellationToken cancellationToken = default)
    {
        // The changes object is passed in the metadata position, so it ends up as JSON in the same
        // Metadata column.
        await LogActivityAsync(
            userId, organizationId, "AssetUpdated", description,
            entityType, entityId, ipAddress, userAgent, changes, cancellationToken);

        _logger.LogInformation(
            "AUDIT [sensitive_update] User {UserId} updated {EntityType}:{EntityId} in org {OrgId}",
            userId, entityType, entityId, organizationId);
    }

    public async Task LogAssetDeletedAsync(
        Guid userId,
        Guid organizationId,
        string entityType,
        Guid entityId,
        string description,
        string? ipAddress = null,
        string? userAgent = null,
        CancellationToken cancellationToken = default)
    {
        // No metadata is recorded for deletions, so null is passed.
        await LogActivityAsync(
            userId, organizationId, "AssetDeleted", description,
            entityType, entityId, ipAddress, userAgent, null, cancellationToken);

        // Deletions are logged at Warning level, while creates, updates and uploads use
        // Information.
        _logger.LogWarning(
            "AUDIT [sensitive_delete] User {UserId} deleted {EntityType}:{EntityId} in org {OrgId}",
            userId, entityType, entityId, organizationId);
    }

    public async Task LogProfileUpdatedAsync(
        Guid userId,
        Guid organizationId,
        string description,
        string? ipAddress = null,
        string? userAgent = null,
        object? changes = null,
        CancellationToken cancellationToken = default)
    {
        // Profile updates take no entity arguments. The entity type is fixed to "User" and the
        // acting user's own id serves as the entity id.
        await LogActivityAsync(
            userId, organizationId, "ProfileUpdated", description,
            "User", userId, ipAddress, userAgent, changes, cancellationToken);

        _logger.LogInformation(
            "AUDIT [sensitive_update] User {UserId} updated their profile",
            userId);
    }

    public async Task LogFileUploadAsync(
        Guid userId,
        Guid organizationId,
        string entityType,
        Guid entityId,
        string fileName,
        string? ipAddress = null,
        string? userAgent = null,
        CancellationToken cancellationToken = default)
    {
        // The file name appears twice: in the readable description and in the metadata, which is
        // serialized as {"fileName":...}.
        await LogActivityAsync(
            userId, organizationId, "FileUploaded", $"Uploaded file: {fileName}",
            entityType, entityId, ipAddress, userAgent, new { FileName = fileName }, cancellationToken);

        _logger.LogInformation(
            "AUDIT [upload_complete] User {UserId} uploaded {FileName} to {EntityType}:{EntityId}",
            userId, fileName, entityType, entityId);
    }

    /// <summary>
    /// The other methods in this class call this one, and it can also be called directly with any
    /// activity type. entityType and entityId may stay null for actions that concern no entity.
    /// </summary>
    public async Task LogActivityAsync(
        Guid userId,
        Guid organizationId,
        string activityType,
        string description,
        string? entityType = null,
        Guid? entityId = null,
        string? ipAddress = null,
        string? userAgent = null,
        object? metadata = null,
        CancellationToken cancellationToken = default)
    {
        // Construction, serialization and saving all sit inside this block. A canceled token
        // raises an exception that is also caught here, so cancellation is logged as a failure
        // rather than propagated.
        try
        {
            // When metadata is null the Metadata column stays null. Otherwise it holds the JSON
            // string produced with JsonOptions.
            var activityLog = new UserActivityLog
            {
                UserId = userId,
                OrganizationId = organizationId,
                ActivityType = activityType,
                Description = description,
                EntityType = entityType,
                EntityId = entityId,
                IpAddress = ipAddress,
                UserAgent = userAgent,
                Metadata = metadata != null ? JsonSerializer.Serialize(metadata, JsonOptions) : null
            };

            await _dbContext.UserActivityLogs.AddAsync(activityLog, cancellationToken);
            // Each call saves immediately, so one audit entry costs one round trip to the
            // database.
            await _dbContext.SaveChangesAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            // The error entry records the activity type, user and organization, but not the
            // description or metadata of the lost row.
            _logger.LogError(ex, 
                "Failed to log activity {ActivityType} for user {UserId} in org {OrgId}",
                activityType, userId, organizationId);
        }
    }
}
