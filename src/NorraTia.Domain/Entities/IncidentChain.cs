using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Organization-scoped cascading-failure incident. A chain
/// aggregates one or more <see cref="OperationalEvent"/> entries that are
/// causally linked from a single originating event (typically a defect
/// observation). <see cref="OriginatedAt"/> is the timestamp of the
/// originating event.
/// </summary>
/// <remarks>
/// <para>
/// <b>Cost roll-up:</b> <see cref="TotalCostMicroCents"/> is the running
/// aggregate of <c>EventCost.AmountMicroCents</c> over the chained events.
/// Callers compute the aggregate and call <see cref="AccrueCost"/>; the
/// entity does not recompute it.
/// </para>
/// <para>
/// <b>Status lifecycle:</b> <see cref="IncidentChainStatus.Open"/> →
/// <see cref="IncidentChainStatus.InResponse"/> → either
/// <see cref="IncidentChainStatus.Mitigated"/> (damping controls in place) or
/// directly to <see cref="IncidentChainStatus.Closed"/> when no response is
/// required. <see cref="IncidentChainStatus.Escalated"/> and
/// <see cref="IncidentChainStatus.Closed"/> are terminal —
/// state mutators throw once a chain reaches either.
/// </para>
/// </remarks>
public class IncidentChain : BaseEntity, ITenantEntity
{
    /// <summary>Owning organization.</summary>
    public Guid OrganizationId { get; set; }

    /// <summary>When the failure cascade originated (the trigger event timestamp).</summary>
    public DateTime OriginatedAt { get; private set; }

    /// <summary>
    /// The <see cref="OperationalEvent"/> that opened the chain — typically the first
    /// defect/detector observation that triggered the cascade. Stored as a scalar FK.
    /// </summary>
    public Guid OriginatingEventId { get; private set; }

    /// <summary>Severity assigned at chain opening.</summary>
    public IncidentSeverity Severity { get; private set; }

    /// <summary>Lifecycle status. Transitions are validated by the state mutators below.</summary>
    public IncidentChainStatus Status { get; private set; }

    /// <summary>
    /// When the chain entered a resolved state (<see cref="IncidentChainStatus.Mitigated"/>,
    /// <see cref="IncidentChainStatus.Closed"/>, or <see cref="IncidentChainStatus.Escalated"/>).
    /// Null while the chain is <see cref="IncidentChainStatus.Open"/> or
    /// <see cref="IncidentChainStatus.InResponse"/>.
    /// </summary>
    public DateTime? ResolvedAt { get; private set; }

    /// <summary>
    /// Running total of <c>EventCost.AmountMicroCents</c> across chained events.
    /// Maintained by <see cref="AccrueCost"/>.
    /// </summary>
    public long TotalCostMicroCents { get; private set; }

    /// <summary>
    /// Era of the originating event, snapshotted at chain opening so
    /// severity audits remain stable even after the
    /// underlying asset's era classification is refined.
    /// </summary>
    public RailroadEra EraContext { get; private set; }

    /// <summary>Operator-readable summary.</summary>
    public string? Description { get; private set; }

    private IncidentChain() { } // EF Core constructor

    /// <summary>
    /// Opens a new chain in <see cref="IncidentChainStatus.Open"/>. Cost starts at
    /// zero.
    /// </summary>
    public static IncidentChain Open(
        Guid organizationId,
        Guid originatingEventId,
        IncidentSeverity severity,
        RailroadEra eraContext,
        DateTime? originatedAt = null,
        string? description = null,
        string? createdBy = null)
    {
        // Both ids are required because the chain is tenant-scoped and tied to its originating
        // event.
        if (organizationId == Guid.Empty)
            throw new ArgumentException("OrganizationId is required", nameof(organizationId));
        if (originatingEventId == Guid.Empty)
            throw new ArgumentException("OriginatingEventId is required", nameof(originatingEventId));

        var at = originatedAt ?? DateTime.UtcNow;
        // A 5-minute tolerance allows for small clock differences between the event source and
        // this server; earlier times are not limited.
        if (at > DateTime.UtcNow.AddMinutes(5))
            throw new ArgumentException("OriginatedAt cannot be more than 5 minutes in the future", nameof(originatedAt));

        return new IncidentChain
        {
            OrganizationId = organizationId,
            OriginatingEventId = originatingEventId,
            OriginatedAt = at,
            Severity = severity,
            EraContext = eraContext,
            Status = IncidentChainStatus.Open,
            TotalCostMicroCents = 0,
            Description = NormaliseDescription(description),
            CreatedAt = DateTime.UtcNow,
            CreatedBy = createdBy
        };
    }

    /// <summary>
    /// Transitions from <see cref="IncidentChainStatus.Open"/> to
    /// <see cref="IncidentChainStatus.InResponse"/> — typically when damping
    /// controls have been scheduled but not yet installed.
    /// </summary>
    public void BeginResponse()
    {
        if (Status != IncidentChainStatus.Open)
            throw new InvalidOperationException($"Only an Open chain may begin response; current status is {Status}");

        Status = IncidentChainStatus.InResponse;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Records that damping controls are in place and the cascade has been
    /// contained without escalation. Chain still accepts cost
    /// accrual until <see cref="Close"/> is called.
    /// </summary>
    public void Mitigate(DateTime? mitigatedAt = null)
    {
        // Mitigate also works on Open or already Mitigated chains, and a repeat call moves
        // ResolvedAt to the new time.
        EnsureMutable();
        var resolvedAt = ValidateResolvedAt(mitigatedAt, nameof(mitigatedAt));
        Status = IncidentChainStatus.Mitigated;
        ResolvedAt = resolvedAt;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Terminal resolution. If the chain has not been <see cref="Mitigate"/>d
    /// first, the closing time also becomes the resolution time.
    /// </summary>
    public void Close(DateTime? closedAt = null)
    {
        // Close is allowed from Open, InResponse and Mitigated.
        if (Status is IncidentChainStatus.Closed or IncidentChainStatus.Escalated)
            throw new InvalidOperationException($"Cannot close a chain already in terminal status {Status}");

        // The time is validated even when it is then discarded because a Mitigated chain keeps its
        // earlier ResolvedAt.
        var resolvedAt = ValidateResolvedAt(closedAt, nameof(closedAt));
        Status = IncidentChainStatus.Closed;
        // Keeps the mitigation time as the resolution time; closedAt only applies when the chain
        // was never mitigated.
        ResolvedAt = ResolvedAt ?? resolvedAt;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Terminal escalation. No further modification is permitted; the chain is the
    /// historical record.
    /// </summary>
    public void Escalate(DateTime? escalatedAt = null)
    {
        if (Status is IncidentChainStatus.Closed or IncidentChainStatus.Escalated)
            throw new InvalidOperationException($"Cannot escalate a chain already in terminal status {Status}");

        var resolvedAt = ValidateResolvedAt(escalatedAt, nameof(escalatedAt));
        Status = IncidentChainStatus.Escalated;
        // As with Close, an earlier mitigation time takes precedence over escalatedAt.
        ResolvedAt = ResolvedAt ?? resolvedAt;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Adjusts <see cref="TotalCostMicroCents"/> by the signed delta. Positive
    /// delta accompanies a new cost being recorded; negative delta accompanies
    /// a correction. The total may not drop below zero.
    /// </summary>
    public void AccrueCost(long deltaMicroCents)
    {
        // Accrual is still allowed after Mitigate, which is not terminal.
        if (Status is IncidentChainStatus.Closed or IncidentChainStatus.Escalated)
            throw new InvalidOperationException($"Cannot accrue cost on a chain in terminal status {Status}");

        // Plain long addition, unchecked by default, so a very large delta could wrap around.
        var next = TotalCostMicroCents + deltaMicroCents;
        // The total can never go negative, e.g. a total of 500 with a delta of -600 throws and the
        // total stays 500.
        if (next < 0)
            throw new InvalidOperationException($"Cost reversal would drive TotalCostMicroCents below zero (current: {TotalCostMicroCents}, delta: {deltaMicroCents})");

        TotalCostMicroCents = next;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>Replaces the operator-readable description.</summary>
    public void SetDescription(string? description)
    {
        Description = NormaliseDescription(description);
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>True when the chain has reached a resolved state (Mitigated, Closed, or Escalated).</summary>
    public bool IsResolved() => Status is IncidentChainStatus.Mitigated
        or IncidentChainStatus.Closed
        or IncidentChainStatus.Escalated;

    private void EnsureMutable()
    {
        if (Status is IncidentChainStatus.Closed or IncidentChainStatus.Escalated)
            throw new InvalidOperationException($"Cannot mutate a chain in terminal status {Status}");
    }

    private DateTime ValidateResolvedAt(DateTime? value, string paramName)
    {
        var at = value ?? DateTime.UtcNow;
        if (at > DateTime.UtcNow.AddMinutes(5))
            throw new ArgumentException($"{paramName} cannot be more than 5 minutes in the future", paramName);
        // Resolution cannot come before the origin, so OriginatedAt bounds every resolution time.
        if (at < OriginatedAt)
            throw new ArgumentException($"{paramName} cannot precede OriginatedAt", paramName);
        return at;
    }

    private static string? NormaliseDescription(string? description)
    {
        // Whitespace-only text becomes null, and the 2000-character limit counts trimmed length.
        if (string.IsNullOrWhiteSpace(description)) return null;
        var trimmed = description.Trim();
        if (trimmed.Length > 2000)
            throw new ArgumentException("Description exceeds 2000 characters", nameof(description));
        return trimmed;
    }
}
