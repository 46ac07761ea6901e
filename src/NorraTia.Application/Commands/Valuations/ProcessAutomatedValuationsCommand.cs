/*
 * Defines the parameterless request for the batch valuation run and the result it reports. The
 * result holds counters for organizations and items, portfolio value totals with derived
 * appreciation, history-tracking fields and a per-organization breakdown. The appreciation figures
 * are computed properties, so they are recalculated from the stored totals on every read and
 * cannot be set directly.
 */
using System;
using System.Collections.Generic;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

using NorraTia.Application.Interfaces;
namespace NorraTia.Application.Commands.Valuations;

/// <summary>
/// Command to process automated weekly valuations for organizations with the feature enabled.
/// </summary>
public class ProcessAutomatedValuationsCommand : ICommand<ProcessAutomatedValuationsResult>, ITrackedCommand
{
    public string OperationCode => "VAL_AUTOMATED";
}

public class ProcessAutomatedValuationsResult
{
    public bool Success { get; set; }
    public int OrganizationsProcessed { get; set; }
    public int ItemsProcessed { get; set; }
    public int ItemsValued { get; set; }
    public int ItemsSkipped { get; set; }
    public int Errors { get; set; }
    public string? ErrorMessage { get; set; }

    // Portfolio-level totals
    public decimal TotalPreviousValue { get; set; }
    public decimal TotalNewValue { get; set; }
    public decimal TotalAppreciation => TotalNewValue - TotalPreviousValue;
    /// <summary>
    /// Returns 0 when the previous total is zero or negative, which avoids dividing by zero. For
    /// example, a previous total of 200 and a new total of 250 give an appreciation of 50 and 25.00
    /// percent. The result is rounded to two places using Math.Round's default to-even rule for
    /// midpoints.
    /// </summary>
    public decimal AppreciationPercent => TotalPreviousValue > 0
        ? Math.Round((TotalAppreciation / TotalPreviousValue) * 100, 2)
        : 0;

    // Valuation history tracking
    public int ValuationHistoryRecordsCreated { get; set; }
    public Guid? CollectionSnapshotId { get; set; }

    // Per-organization breakdown
    public List<OrganizationValuationSummary> OrganizationSummaries { get; set; } = new();
}

/// <summary>
/// Summary of valuation results for a single organization.
/// </summary>
public class OrganizationValuationSummary
{
    public Guid OrganizationId { get; set; }
    public string OrganizationName { get; set; } = string.Empty;
    public int ItemsProcessed { get; set; }
    public int ItemsValued { get; set; }
    public int ItemsSkipped { get; set; }
    public int Errors { get; set; }
    public decimal PreviousCollectionValue { get; set; }
    public decimal NewCollectionValue { get; set; }
    public decimal AppreciationAmount => NewCollectionValue - PreviousCollectionValue;
    /// <summary>
    /// Follows the same rule as the portfolio percentage, applied to one organization's previous
    /// and new collection values.
    /// </summary>
    public decimal AppreciationPercent => PreviousCollectionValue > 0
        ? Math.Round((AppreciationAmount / PreviousCollectionValue) * 100, 2)
        : 0;
}
