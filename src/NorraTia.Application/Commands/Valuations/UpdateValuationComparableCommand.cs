using NorraTia.Application.Common;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Commands.Valuations;

/// <summary>
/// Command to update a valuation comparable's adjustments and inclusion status.
/// </summary>
public class UpdateValuationComparableCommand : ICommand<Result<UpdateValuationComparableResult>>
{
    /// <summary>
    /// The comparable ID to update.
    /// </summary>
    public Guid ComparableId { get; set; }

    /// <summary>
    /// Whether to include/exclude this comparable from calculation.
    /// </summary>
    public bool? IsIncluded { get; set; }

    /// <summary>
    /// Manual condition adjustment percentage.
    /// </summary>
    public decimal? ConditionAdjustmentPct { get; set; }

    /// <summary>
    /// Manual age adjustment percentage.
    /// </summary>
    public decimal? AgeAdjustmentPct { get; set; }

    /// <summary>
    /// Manual rarity adjustment percentage.
    /// </summary>
    public decimal? RarityAdjustmentPct { get; set; }

    /// <summary>
    /// Custom adjustment percentage.
    /// </summary>
    public decimal? CustomAdjustmentPct { get; set; }

    /// <summary>
    /// Reason for custom adjustment.
    /// </summary>
    public string? CustomAdjustmentNotes { get; set; }

    /// <summary>
    /// Weight for weighted average (0 to 10).
    /// </summary>
    public decimal? Weight { get; set; }
}

/// <summary>
/// Result of updating a valuation comparable.
/// </summary>
public class UpdateValuationComparableResult
{
    /// <summary>
    /// The updated comparable ID.
    /// </summary>
    public Guid ComparableId { get; set; }

    /// <summary>
    /// Whether the comparable is included in calculation.
    /// </summary>
    public bool IsIncluded { get; set; }

    /// <summary>
    /// The new adjusted price.
    /// </summary>
    public decimal AdjustedPriceUsd { get; set; }

    /// <summary>
    /// The total adjustment percentage.
    /// </summary>
    public decimal TotalAdjustmentPct { get; set; }
}

/// <summary>
/// Handler for UpdateValuationComparableCommand.
/// </summary>
public class UpdateValuationComparableCommandHandler
    : ICommandHandler<UpdateValuationComparableCommand, Result<UpdateValuationComparableResult>>
{
    private readonly IApplicationDbContext _context;

    public UpdateValuationComparableCommandHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Patch semantics: a null field leaves that part of the comparable unchanged, so a command
    /// with every field null only re-saves. A missing comparable returns a failed Result instead of
    /// throwing.
    /// </summary>
    public async Task<Result<UpdateValuationComparableResult>> HandleAsync(
        UpdateValuationComparableCommand command,
        CancellationToken cancellationToken)
    {
        var comparable = await _context.ValuationComparables
            .Include(c => c.MarketPriceHistory)
            .FirstOrDefaultAsync(c => c.Id == command.ComparableId, cancellationToken);

        if (comparable == null)
        {
            return Result<UpdateValuationComparableResult>.Failure("Comparable not found");
        }

        // Update inclusion status
        if (command.IsIncluded.HasValue)
        {
            // True includes the comparable and false excludes it. Null leaves its inclusion as it
            // was.
            if (command.IsIncluded.Value)
                comparable.Include();
            else
                comparable.Exclude();
        }

        // Update adjustments
        if (command.ConditionAdjustmentPct.HasValue)
        {
            // The setters run in this order: condition, age, rarity, custom, then weight. The
            // values returned below are read only after all of them have run.
            comparable.SetConditionAdjustment(command.ConditionAdjustmentPct.Value);
        }

        if (command.AgeAdjustmentPct.HasValue)
        {
            comparable.SetAgeAdjustment(command.AgeAdjustmentPct.Value);
        }

        if (command.RarityAdjustmentPct.HasValue)
        {
            comparable.SetRarityAdjustment(command.RarityAdjustmentPct.Value);
        }

        // The custom percentage and notes go through one call, and whichever side is absent keeps
        // its stored value. An empty notes string alone changes nothing. Sent with a percentage,
        // an empty string replaces the stored notes, because only null falls back.
        if (command.CustomAdjustmentPct.HasValue || !string.IsNullOrEmpty(command.CustomAdjustmentNotes))
        {
            comparable.SetCustomAdjustment(
                command.CustomAdjustmentPct ?? comparable.CustomAdjustmentPct,
                command.CustomAdjustmentNotes ?? comparable.CustomAdjustmentNotes);
        }

        if (command.Weight.HasValue)
        {
            comparable.SetWeight(command.Weight.Value);
        }

        // All changes are saved together in a single call.
        await _context.SaveChangesAsync(cancellationToken);

        // The adjusted price and total percentage are read from the entity after every update, so
        // they reflect the combined adjustments.
        return Result<UpdateValuationComparableResult>.Success(new UpdateValuationComparableResult
        {
            ComparableId = comparable.Id,
            IsIncluded = comparable.IsIncluded,
            AdjustedPriceUsd = comparable.AdjustedPriceUsd,
            TotalAdjustmentPct = comparable.TotalAdjustmentPct
        });
    }
}
