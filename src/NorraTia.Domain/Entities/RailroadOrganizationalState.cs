/*
 * Records one point-in-time snapshot of nine 0-100 reputation and morale scores for an
 * organization, stamped with the moment the scores describe. Snapshot is the only public way to
 * build one. It checks the organization id, rejects as-of times more than five minutes ahead, and
 * validates each score through Validate0To100. It then limits and normalizes the trigger reason
 * and returns a filled instance. Apart from the publicly settable OrganizationId, no member
 * changes a row after creation, so a changed state means writing a new snapshot.
 */
using System;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// One row per railroad event that changed the organization's reputation and morale —
/// a wreck, a strike, a merger, a storm disrupting service. Every dimension is an
/// integer 0-100.
/// </summary>
public class RailroadOrganizationalState : BaseEntity, ITenantEntity
{
    /// <summary>
    /// This setter is public, unlike the private setters on every score.
    /// </summary>
    public Guid OrganizationId { get; set; }

    /// <summary>
    /// Timestamp the dimension values are AS-OF — NOT the wall-clock the row was written.
    /// </summary>
    public DateTime AsOf { get; private set; }

    // ------------------------------------------------------------------
    // 9 integer 0-100 dimensions
    // ------------------------------------------------------------------
    public int OnTimeReputation { get; private set; }
    public int SafetyReputation { get; private set; }
    public int ServiceReputation { get; private set; }
    public int FinancialReputation { get; private set; }
    public int OperationsMorale { get; private set; }
    public int MaintenanceMorale { get; private set; }
    public int DispatchMorale { get; private set; }
    public int ManagementMorale { get; private set; }
    public int BoardConfidence { get; private set; }

    /// <summary>
    /// Optional human-readable trigger (e.g. "Derailment-Recovery"), at most 50 characters.
    /// </summary>
    public string? TriggerReason { get; private set; }

    /// <summary>
    /// Because the only constructor is private, outside code must use Snapshot and cannot skip its
    /// range checks.
    /// </summary>
    private RailroadOrganizationalState() { }

    /// <summary>Snapshots the organization's 9-dim state at the instant of an event.</summary>
    public static RailroadOrganizationalState Snapshot(
        Guid organizationId,
        DateTime asOf,
        int onTimeReputation,
        int safetyReputation,
        int serviceReputation,
        int financialReputation,
        int operationsMorale,
        int maintenanceMorale,
        int dispatchMorale,
        int managementMorale,
        int boardConfidence,
        string? triggerReason = null,
        string? createdBy = null)
    {
        if (organizationId == Guid.Empty) throw new ArgumentException("OrganizationId is required", nameof(organizationId));
        // The five-minute allowance tolerates a clock running slightly ahead. There is no lower
        // bound, so backdated snapshots are accepted. DateTime comparison ignores Kind, so a
        // local-time value is compared by its raw ticks.
        if (asOf > DateTime.UtcNow.AddMinutes(5)) throw new ArgumentException("AsOf cannot be more than 5 minutes in the future", nameof(asOf));

        // The checks run in parameter order, and the first bad value throws with its own name. For
        // example, safetyReputation 101 reports "safetyReputation" even if later scores are also
        // out of range.
        Validate0To100(onTimeReputation,    nameof(onTimeReputation));
        Validate0To100(safetyReputation,    nameof(safetyReputation));
        Validate0To100(serviceReputation,   nameof(serviceReputation));
        Validate0To100(financialReputation, nameof(financialReputation));
        Validate0To100(operationsMorale,    nameof(operationsMorale));
        Validate0To100(maintenanceMorale,   nameof(maintenanceMorale));
        Validate0To100(dispatchMorale,      nameof(dispatchMorale));
        Validate0To100(managementMorale,    nameof(managementMorale));
        Validate0To100(boardConfidence,     nameof(boardConfidence));

        // The limit is applied to the trimmed text, so 50 characters padded with spaces pass,
        // while 51 non-space characters throw.
        if (triggerReason is not null && triggerReason.Trim().Length > 50)
            throw new ArgumentException("TriggerReason exceeds 50 characters", nameof(triggerReason));

        // CreatedAt records when the row was written, which can differ from AsOf.
        return new RailroadOrganizationalState
        {
            OrganizationId = organizationId,
            AsOf = asOf,
            OnTimeReputation = onTimeReputation,
            SafetyReputation = safetyReputation,
            ServiceReputation = serviceReputation,
            FinancialReputation = financialReputation,
            OperationsMorale = operationsMorale,
            MaintenanceMorale = maintenanceMorale,
            DispatchMorale = dispatchMorale,
            ManagementMorale = managementMorale,
            BoardConfidence = boardConfidence,
            TriggerReason = string.IsNullOrWhiteSpace(triggerReason) ? null : triggerReason.Trim(),
            CreatedAt = DateTime.UtcNow,
            CreatedBy = createdBy
        };
    }

    private static void Validate0To100(int value, string paramName)
    {
        // Both ends are inclusive: 0 and 100 pass, while -1 and 101 throw.
        if (value < 0 || value > 100)
            throw new ArgumentException($"{paramName} must be in [0, 100]", paramName);
    }
}
