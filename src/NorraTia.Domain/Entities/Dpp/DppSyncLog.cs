/*
 * Records one synchronization call to or from a platform: what was synced, the request and
 * response payloads, the HTTP status, the duration and the outcome. Create opens the entry as
 * InProgress with SyncedAt set to the start time. SetRequestPayload may then add the outgoing
 * body, and Complete, Fail or Skip records the result.
 */
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Dpp;

/// <summary>
/// Audit log for all data synchronization operations
/// </summary>
public class DppSyncLog : BaseEntity
{
    public Guid? PlatformConnectionId { get; private set; }
    public virtual DppPlatformConnection? PlatformConnection { get; private set; }

    // What was synced
    public DppPlatform Platform { get; private set; }
    public DppSyncDirection Direction { get; private set; }
    public string Operation { get; private set; } = string.Empty;

    // Entity details
    public string? EntityType { get; private set; }
    public Guid? EntityId { get; private set; }
    public string? ExternalEntityId { get; private set; }

    // Result
    public DppSyncStatus Status { get; private set; } = DppSyncStatus.Pending;
    public string? RequestPayload { get; private set; }
    public string? ResponsePayload { get; private set; }
    public string? ErrorMessage { get; private set; }
    public int? HttpStatusCode { get; private set; }

    // Metrics
    public int? DurationMs { get; private set; }
    public int? RecordsAffected { get; private set; }

    /// <summary>
    /// Set once at creation, so it marks when the call began. The finish time appears only as
    /// UpdatedAt.
    /// </summary>
    public DateTime SyncedAt { get; private set; }
    public Guid? OrganizationId { get; private set; }

    // Parameterless constructor for EF Core
    public DppSyncLog() { }

    public static DppSyncLog Create(
        DppPlatform platform,
        DppSyncDirection direction,
        string operation,
        Guid? platformConnectionId = null,
        string? entityType = null,
        Guid? entityId = null)
    {
        // Starts at InProgress instead of the property's Pending default, so this factory never
        // produces Pending.
        return new DppSyncLog
        {
            Platform = platform,
            Direction = direction,
            Operation = operation,
            PlatformConnectionId = platformConnectionId,
            EntityType = entityType,
            EntityId = entityId,
            Status = DppSyncStatus.InProgress,
            SyncedAt = DateTime.UtcNow,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Unlike the outcome methods, this does not stamp UpdatedAt.
    /// </summary>
    public void SetRequestPayload(string payload)
    {
        RequestPayload = payload;
    }

    public void Complete(
        string? responsePayload = null,
        int? httpStatusCode = null,
        int? durationMs = null,
        int? recordsAffected = null,
        string? externalEntityId = null)
    {
        Status = DppSyncStatus.Completed;
        ResponsePayload = responsePayload;
        HttpStatusCode = httpStatusCode;
        DurationMs = durationMs;
        RecordsAffected = recordsAffected;
        ExternalEntityId = externalEntityId;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Leaves ExternalEntityId and RecordsAffected untouched. Any previous response payload and
    /// duration are overwritten, with null when omitted.
    /// </summary>
    public void Fail(
        string errorMessage,
        int? httpStatusCode = null,
        string? responsePayload = null,
        int? durationMs = null)
    {
        Status = DppSyncStatus.Failed;
        ErrorMessage = errorMessage;
        HttpStatusCode = httpStatusCode;
        ResponsePayload = responsePayload;
        DurationMs = durationMs;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// The reason goes into ErrorMessage, so only Status tells a skipped entry apart from a failed
    /// one.
    /// </summary>
    public void Skip(string? reason = null)
    {
        Status = DppSyncStatus.Skipped;
        ErrorMessage = reason;
        UpdatedAt = DateTime.UtcNow;
    }
}
