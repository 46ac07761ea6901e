using NorraTia.Application.Common;

using System;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Valuations;

/// <summary>
/// Command to recalculate a valuation based on manual comparable overrides.
/// </summary>
public class RecalculateValuationFromComparablesCommand : ICommand<Result<RecalculateValuationResult>>, ITrackedCommand
{
    public Guid ValuationHistoryId { get; set; }
    public string OperationCode => "VAL_RECALC";
}

/// <summary>
/// Result of recalculating valuation from comparables.
/// </summary>
public class RecalculateValuationResult
{
    public Guid ValuationHistoryId { get; set; }
    public decimal PreviousValue { get; set; }
    public decimal NewValue { get; set; }
    /// <summary>
    /// ChangeAmount and ChangePercent describe NewValue compared with PreviousValue.
    /// </summary>
    public decimal ChangeAmount { get; set; }
    public decimal ChangePercent { get; set; }
    public int IncludedComparablesCount { get; set; }
    public decimal ConfidenceScore { get; set; }
}
