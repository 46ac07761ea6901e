/*
 * Immutable records that carry rail engineering data: work windows, capital programs, program
 * milestones, and a detail view pairing one program with its milestones and an optional
 * cost-per-mile figure. Properties are init-only, and string properties default to empty rather
 * than null.
 */
using System;
using System.Collections.Generic;

namespace NorraTia.Application.DTOs.RailCommand.Engineering;

public sealed record WorkWindowDto
{
    public Guid Id { get; init; }
    public string PublicId { get; init; } = string.Empty;
    public Guid LayoutId { get; init; }
    /// <summary>
    /// The edge, gang and user references are nullable, so a window can be described without them.
    /// </summary>
    public Guid? EdgeId { get; init; }
    public string WindowType { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public DateTime PlannedStart { get; init; }
    public DateTime PlannedEnd { get; init; }
    /// <summary>
    /// Actual times are nullable, unlike the planned ones.
    /// </summary>
    public DateTime? ActualStart { get; init; }
    public DateTime? ActualEnd { get; init; }
    public Guid? GangId { get; init; }
    public Guid? RequestedByUserId { get; init; }
    public Guid? ApprovedByUserId { get; init; }
}

public sealed record CapitalProgramDto
{
    public Guid Id { get; init; }
    public string PublicId { get; init; } = string.Empty;
    public Guid LayoutId { get; init; }
    public string Name { get; init; } = string.Empty;
    public string Category { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public DateTime PlannedStart { get; init; }
    public DateTime PlannedEnd { get; init; }
    public DateTime? ActualStart { get; init; }
    public DateTime? ActualEnd { get; init; }
    public decimal? BudgetAmount { get; init; }
    public decimal? SpentAmount { get; init; }
    /// <summary>
    /// A plain int; these records enforce no range on it.
    /// </summary>
    public int PctComplete { get; init; }
}

public sealed record CapitalProgramMilestoneDto
{
    public Guid Id { get; init; }
    public string PublicId { get; init; } = string.Empty;
    public Guid ProgramId { get; init; }
    public string Name { get; init; } = string.Empty;
    public DateTime PlannedDate { get; init; }
    public DateTime? ActualDate { get; init; }
    public int PctComplete { get; init; }
    public int SortOrder { get; init; }
}

public sealed record CapitalProgramDetailDto
{
    /// <summary>
    /// Defaults to null!, so the compiler will not warn if the creator never sets Program.
    /// </summary>
    public CapitalProgramDto Program { get; init; } = null!;
    /// <summary>
    /// Defaults to an empty array, so it can be enumerated without a null check.
    /// </summary>
    public IReadOnlyList<CapitalProgramMilestoneDto> Milestones { get; init; } = Array.Empty<CapitalProgramMilestoneDto>();
    public decimal? CostPerMile { get; init; }
}
