namespace NorraTia.Application.Models;

/// <summary>
/// Represents a usage event to be tracked and aggregated.
/// Uses string codes for operations.
/// </summary>
public class UsageEvent
{
    /// <summary>
    /// Unique identifier for this event.
    /// </summary>
    public Guid EventId { get; init; } = Guid.NewGuid();

    /// <summary>
    /// Organization that owns this event.
    /// </summary>
    public Guid? OrganizationId { get; init; }

    /// <summary>
    /// User who triggered this event.
    /// </summary>
    public Guid? UserId { get; init; }

    /// <summary>
    /// Browser session ID for interactive operations.
    /// </summary>
    public Guid? SessionId { get; init; }

    /// <summary>
    /// High-level category for usage tracking and quota enforcement.
    /// </summary>
    public required UsageCategory Category { get; init; }

    /// <summary>
    /// Event type for categorization.
    /// </summary>
    public required string EventType { get; init; }

    /// <summary>
    /// Event sub-type for granular tracking.
    /// </summary>
    public string? EventSubType { get; init; }

    /// <summary>
    /// Operation code string.
    /// </summary>
    public string? OperationCode { get; init; }

    /// <summary>
    /// Entity type involved in this event.
    /// </summary>
    public string? EntityType { get; init; }

    /// <summary>
    /// Entity ID involved in this event.
    /// </summary>
    public Guid? EntityId { get; init; }

    /// <summary>
    /// Duration in milliseconds (for timed operations).
    /// </summary>
    public int? DurationMs { get; init; }

    /// <summary>
    /// Count of items involved (e.g., photos uploaded).
    /// </summary>
    public int? ItemCount { get; init; }

    /// <summary>
    /// Bytes associated with this event (e.g., file size, bandwidth).
    /// </summary>
    public long? ByteCount { get; init; }

    /// <summary>
    /// Number of AI tokens consumed.
    /// </summary>
    public int? TokenCount { get; init; }

    /// <summary>
    /// Number of credits consumed by this operation.
    /// </summary>
    public int CreditCost { get; init; }

    /// <summary>
    /// Source of credit consumption.
    /// </summary>
    public string? CreditSource { get; init; }

    /// <summary>
    /// Client user agent.
    /// </summary>
    public string? UserAgent { get; init; }

    /// <summary>
    /// Client IP address.
    /// </summary>
    public string? IpAddress { get; init; }

    /// <summary>
    /// HTTP referrer or feature tag.
    /// </summary>
    public string? Referrer { get; init; }

    /// <summary>
    /// Request path for web requests.
    /// </summary>
    public string? RequestPath { get; init; }

    /// <summary>
    /// Timestamp when this event was created.
    /// </summary>
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;

    /// <summary>
    /// Optional metadata as key-value pairs.
    /// </summary>
    public Dictionary<string, object>? Metadata { get; init; }
}
