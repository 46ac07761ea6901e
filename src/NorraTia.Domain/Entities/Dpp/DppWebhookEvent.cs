/*
 * Stores each incoming platform webhook with its raw payload and signature, and tracks its
 * processing. An event is created Pending. MarkSignatureVerified or MarkSignatureInvalid records
 * the signature check, and the invalid case fails the event at once. Each StartProcessing call
 * moves the event to InProgress and counts an attempt, and then Complete, Fail or Skip sets the
 * result and ProcessedAt. The organization and affected entity are learned only when processing
 * completes.
 */
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Dpp;

/// <summary>
/// Stores incoming webhook events from digital platforms
/// </summary>
public class DppWebhookEvent : BaseEntity
{
    public DppPlatform Platform { get; private set; }
    public DppWebhookEventType EventType { get; private set; }

    // Raw payload
    public string Payload { get; private set; } = string.Empty;
    public string? Signature { get; private set; }
    public bool SignatureVerified { get; private set; }

    // Processing status
    public DppSyncStatus Status { get; private set; } = DppSyncStatus.Pending;
    public string? ErrorMessage { get; private set; }
    public int ProcessingAttempts { get; private set; }

    // Related entities
    public Guid? OrganizationId { get; private set; }
    public string? EntityType { get; private set; }
    public Guid? EntityId { get; private set; }
    public string? ExternalEntityId { get; private set; }

    // Platform-specific metadata
    public string? PlatformEventName { get; private set; }

    /// <summary>
    /// Fixed at creation, so ProcessedAt minus ReceivedAt gives how long the event waited to be
    /// handled.
    /// </summary>
    public DateTime ReceivedAt { get; private set; }
    public DateTime? ProcessedAt { get; private set; }

    // Source IP for security
    public string? SourceIp { get; private set; }

    // Parameterless constructor for EF Core
    public DppWebhookEvent() { }

    public static DppWebhookEvent Create(
        DppPlatform platform,
        DppWebhookEventType eventType,
        string payload,
        string? signature = null,
        string? platformEventName = null,
        string? sourceIp = null)
    {
        return new DppWebhookEvent
        {
            Platform = platform,
            EventType = eventType,
            Payload = payload,
            Signature = signature,
            PlatformEventName = platformEventName,
            SourceIp = sourceIp,
            Status = DppSyncStatus.Pending,
            ReceivedAt = DateTime.UtcNow,
            CreatedAt = DateTime.UtcNow
        };
    }

    public void MarkSignatureVerified()
    {
        // Sets only the flag, and Status stays as it was.
        SignatureVerified = true;
        UpdatedAt = DateTime.UtcNow;
    }

    public void MarkSignatureInvalid()
    {
        SignatureVerified = false;
        Status = DppSyncStatus.Failed;
        ErrorMessage = "Invalid webhook signature";
        UpdatedAt = DateTime.UtcNow;
    }

    public void StartProcessing()
    {
        Status = DppSyncStatus.InProgress;
        // Counts attempts across retries, so after two StartProcessing calls the value is 2
        // whatever the earlier outcome was.
        ProcessingAttempts++;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Overwrites the organization and entity fields, so arguments that are left out store null. An
    /// ErrorMessage left by an earlier failed attempt is kept.
    /// </summary>
    public void Complete(
        Guid? organizationId = null,
        string? entityType = null,
        Guid? entityId = null,
        string? externalEntityId = null)
    {
        Status = DppSyncStatus.Completed;
        ProcessedAt = DateTime.UtcNow;
        OrganizationId = organizationId;
        EntityType = entityType;
        EntityId = entityId;
        ExternalEntityId = externalEntityId;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Unlike Skip, which takes an optional reason, this requires an error message. ProcessedAt is
    /// set even though processing did not succeed.
    /// </summary>
    public void Fail(string errorMessage)
    {
        Status = DppSyncStatus.Failed;
        ErrorMessage = errorMessage;
        ProcessedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Skip(string? reason = null)
    {
        Status = DppSyncStatus.Skipped;
        ErrorMessage = reason;
        ProcessedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }
}
