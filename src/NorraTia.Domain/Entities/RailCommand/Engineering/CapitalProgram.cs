/*
 * Models a tenant-scoped capital program whose status changes only through its methods. Create
 * checks the inputs and starts every program as Proposed at 0 percent. Approve moves Proposed to
 * Approved. The first UpdateProgress on an approved program moves it to InProgress and stamps
 * ActualStart. Complete and Cancel end the lifecycle, and Hold parks it. Every mutator refreshes
 * UpdatedAt, and every property except OrganizationId has a private setter.
 */
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand.Engineering;

/// <summary>
/// A capital (construction) program — CapEx project against the layout.
/// </summary>
public class CapitalProgram : BaseEntity, ITenantEntity
{
    public string Name { get; private set; } = string.Empty;

    public Guid LayoutId { get; private set; }

    public CapitalProgramCategory Category { get; private set; }
    public CapitalProgramStatus Status { get; private set; }

    public DateTime PlannedStart { get; private set; }
    public DateTime PlannedEnd { get; private set; }
    public DateTime? ActualStart { get; private set; }
    public DateTime? ActualEnd { get; private set; }

    public decimal? BudgetAmount { get; private set; }
    public decimal? SpentAmount { get; private set; }

    /// <summary>0..100.</summary>
    public int PctComplete { get; private set; }

    public Guid OrganizationId { get; set; }

    /// <summary>
    /// Private, so outside code must go through Create and its validation.
    /// </summary>
    private CapitalProgram() { }

    public static CapitalProgram Create(
        Guid organizationId,
        Guid layoutId,
        string name,
        CapitalProgramCategory category,
        DateTime plannedStart,
        DateTime plannedEnd,
        decimal? budgetAmount = null)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Name is required", nameof(name));
        // Equal start and end times are rejected too, so a program always spans a positive planned
        // duration.
        if (plannedEnd <= plannedStart) throw new ArgumentException("PlannedEnd must be after PlannedStart", nameof(plannedEnd));
        // A null budget is accepted and kept as null, and zero is accepted.
        if (budgetAmount.HasValue && budgetAmount.Value < 0) throw new ArgumentException("BudgetAmount must be >= 0", nameof(budgetAmount));

        return new CapitalProgram
        {
            OrganizationId = organizationId,
            LayoutId = layoutId,
            Name = name.Trim(),
            Category = category,
            Status = CapitalProgramStatus.Proposed,
            PlannedStart = plannedStart,
            PlannedEnd = plannedEnd,
            BudgetAmount = budgetAmount,
            PctComplete = 0,
            CreatedAt = DateTime.UtcNow
        };
    }

    public void Approve()
    {
        if (Status != CapitalProgramStatus.Proposed)
            throw new InvalidOperationException("Only a proposed program can be approved");
        Status = CapitalProgramStatus.Approved;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateProgress(int pctComplete, decimal? spentAmount = null, DateTime? actualStart = null)
    {
        if (pctComplete < 0 || pctComplete > 100) throw new ArgumentException("PctComplete must be in [0, 100]", nameof(pctComplete));
        if (spentAmount.HasValue && spentAmount.Value < 0) throw new ArgumentException("SpentAmount must be >= 0", nameof(spentAmount));
        // The argument checks run before this status check, so bad arguments throw
        // ArgumentException whatever the status.
        if (Status is CapitalProgramStatus.Complete or CapitalProgramStatus.Cancelled)
            throw new InvalidOperationException("Cannot update progress on a completed or cancelled program");

        if (Status == CapitalProgramStatus.Approved)
        {
            Status = CapitalProgramStatus.InProgress;
            // The existing ActualStart is kept if set; otherwise the supplied start is used, or
            // else the current UTC time.
            ActualStart ??= actualStart ?? DateTime.UtcNow;
        }
        else if (actualStart.HasValue && ActualStart is null)
        {
            // In any other open status (Proposed, InProgress, OnHold) the status stays as it is. A
            // supplied start is taken only while none is recorded, so later calls cannot move it.
            ActualStart = actualStart;
        }

        PctComplete = pctComplete;
        // A null spentAmount leaves the previous SpentAmount in place rather than clearing it.
        if (spentAmount.HasValue) SpentAmount = spentAmount;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Complete(decimal? finalSpentAmount = null, DateTime? actualEnd = null)
    {
        if (Status is CapitalProgramStatus.Complete or CapitalProgramStatus.Cancelled)
            throw new InvalidOperationException("Cannot complete a completed or cancelled program");
        if (finalSpentAmount.HasValue && finalSpentAmount.Value < 0) throw new ArgumentException("SpentAmount must be >= 0", nameof(finalSpentAmount));

        // Completion is accepted from any open status, including Proposed and OnHold, and forces
        // PctComplete to 100.
        Status = CapitalProgramStatus.Complete;
        PctComplete = 100;
        ActualEnd = actualEnd ?? DateTime.UtcNow;
        // If the program never recorded a start, ActualStart falls back to ActualEnd, which gives
        // a zero-length actual span.
        ActualStart ??= ActualEnd;
        if (finalSpentAmount.HasValue) SpentAmount = finalSpentAmount;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Cancel()
    {
        // Only Complete blocks this. A Cancelled program can be cancelled again, which only
        // refreshes UpdatedAt.
        if (Status == CapitalProgramStatus.Complete)
            throw new InvalidOperationException("Cannot cancel a completed program");
        Status = CapitalProgramStatus.Cancelled;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Hold()
    {
        if (Status is CapitalProgramStatus.Complete or CapitalProgramStatus.Cancelled)
            throw new InvalidOperationException("Cannot hold a completed or cancelled program");
        // Within this class an OnHold program leaves that status only through Complete or Cancel.
        // UpdateProgress records progress but keeps it OnHold.
        Status = CapitalProgramStatus.OnHold;
        UpdatedAt = DateTime.UtcNow;
    }
}
