using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Commands.Valuations;

/// <summary>
/// Command to recalculate a valuation based on selected comparables.
/// </summary>
public class RecalculateValuationFromComparablesCommand : ICommand<Result<RecalculateValuationResult>>, ITrackedCommand
{
    /// <summary>
    /// The valuation history ID.
    /// </summary>
    public Guid ValuationHistoryId { get; set; }

    /// <summary>
    /// The reason for the recalculation (optional).
    /// </summary>
    public string? Notes { get; set; }

    public string OperationCode => "VAL_RECALC";
}

/// <summary>
/// Result of valuation recalculation.
/// </summary>
public class RecalculateValuationResult
{
    /// <summary>
    /// The valuation history ID.
    /// </summary>
    public Guid ValuationHistoryId { get; set; }

    /// <summary>
    /// The previous estimated value.
    /// </summary>
    public decimal PreviousValue { get; set; }

    /// <summary>
    /// The new estimated value.
    /// </summary>
    public decimal NewValue { get; set; }

    /// <summary>
    /// The change from previous value.
    /// </summary>
    public decimal ChangeAmount { get; set; }

    /// <summary>
    /// The percentage change from previous value.
    /// </summary>
    public decimal ChangePercent { get; set; }

    /// <summary>
    /// Number of comparables included in calculation.
    /// </summary>
    public int IncludedComparablesCount { get; set; }

    /// <summary>
    /// The confidence score after recalculation.
    /// </summary>
    public decimal ConfidenceScore { get; set; }
}

/// <summary>
/// Handler for RecalculateValuationFromComparablesCommand.
/// </summary>
public class RecalculateValuationFromComparablesCommandHandler
    : ICommandHandler<RecalculateValuationFromComparablesCommand, Result<RecalculateValuationResult>>
{
    private readonly IApplicationDbContext _context;

    public RecalculateValuationFromComparablesCommandHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<Result<RecalculateValuationResult>> HandleAsync(
        RecalculateValuationFromComparablesCommand command,
        CancellationToken cancellationToken)
    {
        // Find the valuation history with comparables
        var valuationHistory = await _context.ValuationHistories
            .Include(vh => vh.Comparables)
                .ThenInclude(c => c.MarketPriceHistory)
            .FirstOrDefaultAsync(vh => vh.Id == command.ValuationHistoryId, cancellationToken);

        if (valuationHistory == null)
        {
            return Result<RecalculateValuationResult>.Failure("Valuation history not found");
        }

        var previousValue = valuationHistory.EstimatedValue;
        var includedComparables = valuationHistory.Comparables?
            .Where(c => c.IsIncluded)
            .ToList() ?? new List<ValuationComparable>();

        if (includedComparables.Count == 0)
        {
            return Result<RecalculateValuationResult>.Failure(
                "No comparables are included. Please select at least one comparable.");
        }

        // Calculate weighted average using adjusted prices
        var totalWeight = includedComparables.Sum(c => c.Weight);
        var weightedSum = includedComparables.Sum(c => c.AdjustedPriceUsd * c.Weight);

        // Use simple average if no weights set
        var newValue = totalWeight > 0
            ? Math.Round(weightedSum / totalWeight, 2)
            : includedComparables.Average(c => c.AdjustedPriceUsd);

        // Calculate min/max range
        var min = includedComparables.Min(c => c.AdjustedPriceUsd);
        var max = includedComparables.Max(c => c.AdjustedPriceUsd);

        // Recalculate the valuation history
        valuationHistory.RecalculateFromComparables(newValue, min, max);

        // Update the rolling stock's current valuation
        var rollingStock = await _context.RollingStocks
            .FirstOrDefaultAsync(rs => rs.Id == valuationHistory.RollingStockId, cancellationToken);

        if (rollingStock != null)
        {
            rollingStock.SetValuation(valuationHistory.EstimatedValue);
        }

        // Create a new Valuation record to track this user-initiated adjustment
        var valuation = new Valuation(
            valuationHistory.OrganizationId,
            valuationHistory.RollingStockId,
            valuationHistory.EstimatedValue,
            ValuationSource.Manual,
            DateTime.UtcNow,
            $"User-adjusted valuation based on {includedComparables.Count} selected comparables. " +
            $"Previous value: ${previousValue:N2}");

        _context.Valuations.Add(valuation);

        await _context.SaveChangesAsync(cancellationToken);

        // Calculate change
        var changeAmount = valuationHistory.EstimatedValue - previousValue;
        var changePercent = previousValue > 0
            ? (changeAmount / previousValue) * 100m
            : 0m;

        return Result<RecalculateValuationResult>.Success(new RecalculateValuationResult
        {
            ValuationHistoryId = valuationHistory.Id,
            PreviousValue = previousValue,
            NewValue = valuationHistory.EstimatedValue,
            ChangeAmount = changeAmount,
            ChangePercent = changePercent,
            IncludedComparablesCount = includedComparables.Count,
            ConfidenceScore = valuationHistory.ConfidenceScore ?? 0
        });
    }
}
