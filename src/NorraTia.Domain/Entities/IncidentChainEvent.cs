using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Ordered step within an <see cref="IncidentChain"/>. Each event row joins an existing
/// <see cref="OperationsEvent"/> to its chain at a sequence position with a step-type category.
/// The chain holds the aggregate incident view; events hold the granular root-cause trail.
/// This entity carries only the chain link, the sequence position and an optional pre-computed
/// step-cost snapshot.
/// </summary>
public class IncidentChainEvent : BaseEntity
{
    /// <summary>Parent incident chain (timeline anchor).</summary>
    public Guid IncidentChainId { get; private set; }

    /// <summary>1-based sequence position within the chain.</summary>
    public int Sequence { get; private set; }

    /// <summary>UTC instant of the underlying operations event (denormalised for chain-timeline queries).</summary>
    public DateTime OccurredAt { get; private set; }

    /// <summary>FK to the OperationsEvent anchoring this step.</summary>
    public Guid OperationsEventId { get; private set; }

    /// <summary>Step category.</summary>
    public IncidentChainStepType StepType { get; private set; }

    /// <summary>Optional pre-computed per-step cost in micro-cents.</summary>
    public long? StepCostMicroCents { get; private set; }

    /// <summary>Subsystem-specific JSON payload (maintenance WO id, inspection outcome, FRA notice ref).</summary>
    public string? Payload { get; private set; }

    private IncidentChainEvent() { }

    /// <summary>
    /// Creates a chain-event linkage.
    /// </summary>
    public static IncidentChainEvent Create(
        Guid incidentChainId,
        int sequence,
        IncidentChainStepType stepType,
        Guid operationsEventId,
        DateTime? occurredAt = null,
        long? stepCostMicroCents = null,
        string? payload = null,
        string? createdBy = null)
    {
        // Empty Guids are rejected because Guid.Empty is the default of an unset field and would
        // link the step to no chain.
        if (incidentChainId == Guid.Empty)
            throw new ArgumentException("IncidentChainId is required", nameof(incidentChainId));
        if (operationsEventId == Guid.Empty)
            throw new ArgumentException("OperationsEventId is required", nameof(operationsEventId));
        // Sequence is 1-based; zero and negatives are rejected, but uniqueness of a position
        // within a chain is not checked here.
        if (sequence < 1)
            throw new ArgumentException("Sequence must be >= 1", nameof(sequence));
        // Null cost means no snapshot was taken, which is distinct from a cost of zero.
        if (stepCostMicroCents.HasValue && stepCostMicroCents.Value < 0)
            throw new ArgumentException("StepCostMicroCents must be non-negative when set", nameof(stepCostMicroCents));

        // A missing timestamp defaults to now, so a step created without one sorts as the latest
        // on the chain timeline.
        var effectiveOccurredAt = occurredAt ?? DateTime.UtcNow;
        // Five minutes of slack absorbs clock skew between hosts while still rejecting clearly
        // future-dated steps.
        if (effectiveOccurredAt > DateTime.UtcNow.AddMinutes(5))
            throw new ArgumentException("OccurredAt cannot be more than 5 minutes in the future", nameof(occurredAt));

        // A blank or whitespace-only payload is stored as null, so queries only need to test for
        // null.
        return new IncidentChainEvent
        {
            IncidentChainId = incidentChainId,
            Sequence = sequence,
            StepType = stepType,
            OperationsEventId = operationsEventId,
            OccurredAt = effectiveOccurredAt,
            StepCostMicroCents = stepCostMicroCents,
            Payload = string.IsNullOrWhiteSpace(payload) ? null : payload.Trim(),
            CreatedAt = DateTime.UtcNow,
            CreatedBy = createdBy
        };
    }
}
