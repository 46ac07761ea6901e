using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Division-level resource context passed to a resource allocator.
/// </summary>
public record DivisionResourceContext
{
    /// <summary>Network layout the allocator is operating against.</summary>
    public Guid LayoutId { get; init; }

    /// <summary>Division name (dispatcher / NPC owner identifier).</summary>
    public string DivisionName { get; init; } = string.Empty;

    /// <summary>Operating era.</summary>
    public RailroadEra Era { get; init; }

    /// <summary>Current simulated game-time.</summary>
    public DateTime GameTime { get; init; }

    /// <summary>Current OperatingObjective from the Division Master Agent.</summary>
    public OperatingObjective CurrentObjective { get; init; }

    /// <summary>Available power units at the start of this cycle.</summary>
    public int AvailablePowerUnits { get; init; }

    /// <summary>Available crews at the start of this cycle.</summary>
    public int AvailableCrews { get; init; }

    /// <summary>Discretionary budget allocated to the division for this cycle.</summary>
    public decimal DiscretionaryBudget { get; init; }

    /// <summary>Operating ratio (OR %) at the start of this cycle.</summary>
    public double OperatingRatio { get; init; }

    /// <summary>
    /// Resource demands the Division Master Agent has identified from the
    /// current snapshot.
    /// </summary>
    public List<ResourceDemand> Demands { get; init; } = [];

    /// <summary>
    /// Open escalations that may upgrade a demand's priority.
    /// </summary>
    public List<EscalationItem> OpenEscalations { get; init; } = [];
}

/// <summary>
/// A single resource demand identified by the Division Master Agent.
/// </summary>
public record ResourceDemand
{
    /// <summary>Unique demand identifier (UUID).</summary>
    public string DemandId { get; init; } = string.Empty;

    /// <summary>Human-readable description for audit + reasoning.</summary>
    public string Description { get; init; } = string.Empty;

    /// <summary>Resource kind being demanded.</summary>
    public ResourceKind Kind { get; init; }

    /// <summary>Quantity demanded.</summary>
    public int Quantity { get; init; }

    /// <summary>Priority 1-5 (1=service-critical, 5=background). Default 5.</summary>
    public int Priority { get; init; } = 5;

    /// <summary>True when this demand is for a customer service commitment.</summary>
    public bool IsServiceCommitment { get; init; }
}

/// <summary>
/// An open escalation from another NPC that the allocator considers when
/// ranking demands.
/// </summary>
public record EscalationItem
{
    /// <summary>Source escalation identifier.</summary>
    public string EscalationId { get; init; } = string.Empty;

    /// <summary>NPC role that issued the escalation.</summary>
    public NpcRole FromRole { get; init; }

    /// <summary>One-line human-readable issue.</summary>
    public string Issue { get; init; } = string.Empty;

    /// <summary>Severity 1-5 (1=service-critical, 5=background). Default 3.</summary>
    public int Severity { get; init; } = 3;

    /// <summary>True when this escalation has a safety implication.</summary>
    public bool SafetyImplication { get; init; }
}

/// <summary>
/// Resource pool allocation request.
/// </summary>
public record ResourceAllocationRequest
{
    /// <summary>Seed resource kind to attempt allocation against.</summary>
    public ResourceKind Kind { get; init; }

    /// <summary>Pool size the requester observes.</summary>
    public int PoolSize { get; init; }
}

/// <summary>
/// Resource allocation result.
/// </summary>
public record ResourceAllocationResult
{
    /// <summary>
    /// Defaults to false, so a result built with an object initializer that forgets to set it reads
    /// as a failure even when grants are filled in. A successful result has to set it explicitly.
    /// </summary>
    public bool Success { get; init; }
    /// <summary>
    /// Stays null on success; only the Error factory sets it, and it carries the message for a
    /// failed allocation.
    /// </summary>
    public string? ErrorMessage { get; init; }
    /// <summary>
    /// The single resource kind this result covers. A demand that needs several kinds gets one
    /// result per kind, joined through Grant.DemandId, so the same demand id may appear granted in
    /// one result and unmet in another.
    /// </summary>
    public ResourceKind Kind { get; init; }

    /// <summary>
    /// Granted resources. Grant.DemandId is the multi-kind cross-reference key.
    /// </summary>
    public List<ResourceGrant> Grants { get; init; } = [];

    /// <summary>Demand ids that did not receive grants this cycle.</summary>
    public List<string> UnmetDemandIds { get; init; } = [];

    /// <summary>Remaining pool size after this allocation.</summary>
    public int PoolRemaining { get; init; }

    /// <summary>Reasoning string the agent recorded.</summary>
    public string Reasoning { get; init; } = string.Empty;

    /// <summary>Credits charged for this cycle.</summary>
    public int CreditsCharged { get; init; }

    /// <summary>
    /// Builds a failed result with only Success and ErrorMessage set, so Grants and UnmetDemandIds
    /// come back empty, PoolRemaining and CreditsCharged are zero, Reasoning is empty and Kind
    /// holds the enum default rather than the kind that was requested. Callers should read
    /// ErrorMessage before treating an empty grant list as a real allocation outcome.
    /// </summary>
    public static ResourceAllocationResult Error(string message) => new()
    {
        Success = false,
        ErrorMessage = message
    };
}
