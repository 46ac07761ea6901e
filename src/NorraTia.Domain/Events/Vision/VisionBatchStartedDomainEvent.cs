/*
 * Announces the start of a vision identification run over a batch of photos. It carries the batch
 * and organization ids, the photo ids, an estimated cost in cents and the start time.
 */
using NorraTia.SharedKernel;
using System;

namespace NorraTia.Domain.Events.Vision;

/// <summary>
/// Domain event raised when vision-based rolling stock identification starts for a batch of photos.
/// </summary>
public sealed class VisionBatchStartedDomainEvent : IDomainEvent
{
    public Guid BatchId { get; }
    public Guid OrganizationId { get; }
    public Guid[] PhotoIds { get; }
    public int EstimatedCostInCents { get; }
    public DateTime StartedAtUtc { get; }
    public DateTime OccurredAt { get; }

    /// <summary>
    /// StartedAtUtc is read from the clock once and OccurredAt copies it, so the two timestamps are
    /// identical rather than a few ticks apart.
    /// </summary>
    public VisionBatchStartedDomainEvent()
    {
        BatchId = Guid.Empty;
        OrganizationId = Guid.Empty;
        PhotoIds = Array.Empty<Guid>();
        EstimatedCostInCents = 0;
        StartedAtUtc = DateTime.UtcNow;
        OccurredAt = StartedAtUtc;
    }

    public VisionBatchStartedDomainEvent(Guid batchId, Guid organizationId, Guid[] photoIds, int estimatedCostInCents, DateTime startedAtUtc)
    {
        BatchId = batchId;
        OrganizationId = organizationId;
        PhotoIds = photoIds;
        EstimatedCostInCents = estimatedCostInCents;
        StartedAtUtc = startedAtUtc;
        // As in the parameterless form, OccurredAt mirrors the start time, keeping the two
        // properties equal.
        OccurredAt = startedAtUtc;
    }
}
