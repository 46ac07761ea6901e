using NorraTia.Application.Common;
using NorraTia.Domain.Enums;
using System.Collections.Generic;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Inputs for one evolution run for a single NPC persona after a step of an ops session.
/// </summary>
public sealed record HarnessEvolutionRequest
{
    public Guid OrganizationId { get; init; }
    public Guid OpsSessionId { get; init; }
    public Guid NpcPersonaId { get; init; }
    public string RoleCode { get; init; } = string.Empty;
    public RailroadEra Era { get; init; }
    public NpcRole NpcRole { get; init; }

    /// <summary>The step number in the session.</summary>
    public int StepNumber { get; init; }

    /// <summary>
    /// When true, the runner will run all registered passes even if a
    /// pass would normally self-skip (e.g., on first session).
    /// Default false.
    /// </summary>
    public bool ForceRun { get; init; }
}

/// <summary>
/// Outcome of an evolution run; a pass kind may appear in SucceededPasses or FailedPasses.
/// </summary>
public sealed record HarnessEvolutionResult
{
    /// <summary>True if any pass ran and succeeded.</summary>
    public bool Evolved { get; init; }

    /// <summary>Why evolution was skipped. Null when Evolved = true.</summary>
    public string? SkipReason { get; init; }

    public int Generation { get; init; }
    /// <summary>
    /// Defaults to a shared empty array, so callers can enumerate without a null check.
    /// </summary>
    public IReadOnlyList<EvolutionPassKind> SucceededPasses { get; init; } = Array.Empty<EvolutionPassKind>();
    public IReadOnlyList<EvolutionPassKind> FailedPasses { get; init; } = Array.Empty<EvolutionPassKind>();

    /// <summary>
    /// Leaves Generation at 0 and both pass lists empty, so a skipped result reports no generation.
    /// </summary>
    public static HarnessEvolutionResult Skipped(string reason) =>
        new() { Evolved = false, SkipReason = reason };
}

/// <summary>
/// Context passed to each IHarnessEvolutionPass. Lets passes avoid
/// re-querying the same data and produces consistent generation reads.
/// </summary>
public sealed class HarnessEvolutionContext
{
    /// <summary>
    /// Passes share this database context, so they read and write through the same unit of work.
    /// </summary>
    public required IApplicationDbContext Db { get; init; }
    public required Guid OrganizationId { get; init; }
    public required Guid OpsSessionId { get; init; }
    public required Guid NpcPersonaId { get; init; }
    public required string RoleCode { get; init; }
    public required RailroadEra Era { get; init; }
    public required int StepNumber { get; init; }

    /// <summary>
    /// Generation number this evolution will produce. All passes in one
    /// run share a generation.
    /// </summary>
    public required int Generation { get; init; }
}
