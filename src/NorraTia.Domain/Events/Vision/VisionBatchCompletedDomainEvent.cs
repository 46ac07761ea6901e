using NorraTia.SharedKernel;

namespace NorraTia.Domain.Events.Vision;

/// <summary>
/// Raised when a vision batch run finishes. Carries the batch and organization identifiers,
/// the total / succeeded / failed counts, start and completion times, and the estimated and
/// actual cost in cents.
/// </summary>
public sealed class VisionBatchCompletedDomainEvent : IDomainEvent
{
    public Guid BatchId { get; private set; }
    public Guid OrganizationId { get; private set; }
    public int Total { get; private set; }
    public int Succeeded { get; private set; }
    public int Failed { get; private set; }
    public DateTime CompletedAtUtc { get; private set; }
    public DateTime StartedAtUtc { get; private set; }
    public int? EstimatedCostInCents { get; private set; }
    public int? ActualCostInCents { get; private set; }
    public DateTime OccurredAt { get; private set; }

    /// <summary>
    /// Parameterless constructor for serializers or mappers; it leaves every property at its
    /// default.
    /// </summary>
    private VisionBatchCompletedDomainEvent() { }

    /// <summary>
    /// Counts are stored as given, so Succeeded plus Failed is not checked against Total here.
    /// </summary>
    public VisionBatchCompletedDomainEvent(
        Guid batchId,
        Guid organizationId,
        int total,
        int succeeded,
        int failed,
        DateTime startedAtUtc,
        DateTime completedAtUtc,
        int? estimatedCostInCents,
        int? actualCostInCents)
    {
        BatchId = batchId;
        OrganizationId = organizationId;
        Total = total;
        Succeeded = succeeded;
        Failed = failed;
        StartedAtUtc = startedAtUtc;
        CompletedAtUtc = completedAtUtc;
        EstimatedCostInCents = estimatedCostInCents;
        ActualCostInCents = actualCostInCents;
        // OccurredAt is construction time and may differ from completedAtUtc.
        OccurredAt = DateTime.UtcNow;
    }
}
