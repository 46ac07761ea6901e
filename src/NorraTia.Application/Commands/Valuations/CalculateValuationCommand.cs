/*
 * Defines the request to value one rolling stock item by id and the result shape returned for it,
 * whose nullable fields stay null when no value could be produced.
 */
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

using NorraTia.Application.Interfaces;
namespace NorraTia.Application.Commands.Valuations;

/// <summary>
/// Command to calculate the AI-powered valuation for a rolling stock item.
/// </summary>
public class CalculateValuationCommand : ICommand<ValuationResult>, ITrackedCommand
{
    public Guid RollingStockId { get; set; }
    /// <summary>
    /// A fixed code that identifies this operation for tracking; it is the same for every instance.
    /// </summary>
    public string OperationCode => "VAL_CALCULATE";
}

public class ValuationResult
{
    public bool Success { get; set; }
    public decimal? EstimatedValue { get; set; }
    public decimal? LowRange { get; set; }
    public decimal? HighRange { get; set; }
    public decimal? Confidence { get; set; }
    public string? Source { get; set; }
    public string? ErrorMessage { get; set; }
}
