/*
 * Loads one valuation history and flattens it, its comparable sales and the valued rolling stock
 * item into a ValuationWithComparablesDto. The handler picks the valuation either by its own id
 * or, failing that, as the newest one for a rolling stock id, eager-loading comparables and each
 * comparable's market price record in the same query. It then looks up the rolling stock
 * separately for descriptive fields. Comparables are ordered by match score, then by sale date,
 * both descending, and the summary count and average are computed only over comparables flagged as
 * included. Any missing input, valuation or rolling stock yields null.
 */
using NorraTia.Application.Common;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Queries.Valuations;

/// <summary>
/// DTO containing valuation with comparables breakdown
/// </summary>
public class ValuationWithComparablesDto
{
    // Valuation info
    public Guid ValuationHistoryId { get; set; }
    public Guid RollingStockId { get; set; }
    public string ItemDescription { get; set; } = string.Empty;
    public string Manufacturer { get; set; } = string.Empty;
    public string ModelNumber { get; set; } = string.Empty;
    public string RoadName { get; set; } = string.Empty;
    public string Scale { get; set; } = string.Empty;
    public string Condition { get; set; } = string.Empty;
    public decimal EstimatedValue { get; set; }
    public string Method { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public decimal? ConfidenceScore { get; set; }
    public bool IsUserAdjusted { get; set; }
    public DateTime? UserAdjustedAt { get; set; }
    public string? Notes { get; set; }

    // Market statistics
    public decimal? MarketLowPrice { get; set; }
    public decimal? MarketHighPrice { get; set; }
    public decimal? MarketAveragePrice { get; set; }
    public int? ComparableSalesCount { get; set; }

    /// <summary>
    /// Filled from the valuation history's CreatedAt, so it is the time the valuation record was
    /// created.
    /// </summary>
    public DateTime ValuatedAt { get; set; }

    // Comparables
    public List<ComparableSaleDto> Comparables { get; set; } = new();

    // Summary stats
    public int IncludedComparablesCount { get; set; }
    /// <summary>
    /// Counts every comparable, included or not; IncludedComparablesCount counts only those with
    /// IsIncluded set.
    /// </summary>
    public int TotalComparablesCount { get; set; }
    /// <summary>
    /// Mean AdjustedPrice of included comparables, or 0 when none are included; e.g. included 100
    /// and 140 with an excluded 500 gives 120.
    /// </summary>
    public decimal AverageIncludedPrice { get; set; }
}

/// <summary>
/// DTO for a comparable sale with adjustment breakdown
/// </summary>
public class ComparableSaleDto
{
    /// <summary>
    /// Id of the comparable link record itself, while MarketPriceHistoryId points at the underlying
    /// sale record.
    /// </summary>
    public Guid Id { get; set; }
    public Guid MarketPriceHistoryId { get; set; }

    // Sale info
    public string ProductTitle { get; set; } = string.Empty;
    public decimal SalePrice { get; set; }
    /// <summary>
    /// Comes from the comparable's own adjusted USD price, whereas SalePrice comes from the linked
    /// market record and falls back to 0 when that record is missing.
    /// </summary>
    public decimal AdjustedPrice { get; set; }
    public DateTime? SoldAt { get; set; }
    public string Source { get; set; } = string.Empty;
    public string? SourceUrl { get; set; }
    public string Condition { get; set; } = string.Empty;
    public string? ConditionOriginal { get; set; }
    public string? ImageUrl { get; set; }

    // Match info
    public decimal MatchScore { get; set; }
    public string MatchMethod { get; set; } = string.Empty;
    public bool IsIncluded { get; set; }

    // Adjustment breakdown
    public decimal Weight { get; set; }
    public decimal ConditionAdjustmentPct { get; set; }
    public decimal AgeAdjustmentPct { get; set; }
    public decimal RarityAdjustmentPct { get; set; }
    public decimal CustomAdjustmentPct { get; set; }
    public string? CustomAdjustmentNotes { get; set; }
    public decimal TotalAdjustmentPct { get; set; }

    // Display helpers
    public string MatchScoreDisplay => $"{MatchScore:P0}";
    /// <summary>
    /// The dollar sign is literal and N2 grouping follows the current culture; 1234.5 renders as
    /// $1,234.50 under en-US.
    /// </summary>
    public string SalePriceDisplay => $"${SalePrice:N2}";
    public string AdjustedPriceDisplay => $"${AdjustedPrice:N2}";
    /// <summary>
    /// Shows "Unknown" when the sale date is null instead of an empty string.
    /// </summary>
    public string SoldAtDisplay => SoldAt?.ToString("MMM dd, yyyy") ?? "Unknown";
}

/// <summary>
/// Query to get valuation with comparables breakdown
/// </summary>
public class GetValuationWithComparablesQuery : IQuery<ValuationWithComparablesDto?>
{
    /// <summary>
    /// ValuationHistory Id (optional - if empty, uses RollingStockId to get latest)
    /// </summary>
    public Guid ValuationHistoryId { get; set; }

    /// <summary>
    /// RollingStock Id (used to get latest valuation if ValuationHistoryId not provided)
    /// </summary>
    public Guid? RollingStockId { get; set; }
}

/// <summary>
/// Handler for GetValuationWithComparablesQuery
/// </summary>
public class GetValuationWithComparablesQueryHandler : IQueryHandler<GetValuationWithComparablesQuery, ValuationWithComparablesDto?>
{
    /// <summary>
    /// Database context used for both the valuation query and the rolling stock lookup.
    /// </summary>
    private readonly IApplicationDbContext _context;

    public GetValuationWithComparablesQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Returns null rather than throwing in every not-found or no-input case, so callers must
    /// handle a null result.
    /// </summary>
    public async Task<ValuationWithComparablesDto?> HandleAsync(GetValuationWithComparablesQuery query, CancellationToken cancellationToken)
    {
        // Get valuation history
        NorraTia.Domain.Entities.ValuationHistory? valuationHistory;

        // A non-empty ValuationHistoryId takes precedence; RollingStockId is then ignored, and an
        // unknown id returns null without falling back to the latest valuation.
        if (query.ValuationHistoryId != Guid.Empty)
        {
            valuationHistory = await _context.ValuationHistories
                .Include(vh => vh.Comparables)
                    .ThenInclude(c => c.MarketPriceHistory)
                .FirstOrDefaultAsync(vh => vh.Id == query.ValuationHistoryId, cancellationToken);
        }
        else if (query.RollingStockId.HasValue && query.RollingStockId != Guid.Empty)
        {
            // Picks the most recent valuation for the item by CreatedAt; the Include and
            // ThenInclude load comparables and their market records so the mapping below has them
            // in memory.
            valuationHistory = await _context.ValuationHistories
                .Include(vh => vh.Comparables)
                    .ThenInclude(c => c.MarketPriceHistory)
                .Where(vh => vh.RollingStockId == query.RollingStockId)
                .OrderByDescending(vh => vh.CreatedAt)
                .FirstOrDefaultAsync(cancellationToken);
        }
        else
        {
            // Neither a valuation id nor a non-empty rolling stock id was supplied, so there is
            // nothing to look up.
            return null;
        }

        // No valuation matched the given id, or the item has no valuation history yet.
        if (valuationHistory == null)
            return null;

        // Get the rolling stock for item description
        var rollingStock = await _context.RollingStocks
            .FirstOrDefaultAsync(rs => rs.Id == valuationHistory.RollingStockId, cancellationToken);

        // The DTO needs the item's descriptive fields, so a valuation whose rolling stock cannot
        // be found is not returned at all.
        if (rollingStock == null)
            return null;

        // Build comparables list
        var comparables = valuationHistory.Comparables?
            .OrderByDescending(c => c.MatchScore)
            .ThenByDescending(c => c.MarketPriceHistory?.SoldAt)
            .Select(c => new ComparableSaleDto
            {
                Id = c.Id,
                MarketPriceHistoryId = c.MarketPriceHistoryId,

                // Get sale info from MarketPriceHistory
                ProductTitle = c.MarketPriceHistory?.ProductTitle ?? "Unknown",
                SalePrice = c.MarketPriceHistory?.SalePriceUsd ?? 0,
                AdjustedPrice = c.AdjustedPriceUsd,
                SoldAt = c.MarketPriceHistory?.SoldAt,
                Source = c.MarketPriceHistory?.Source ?? "Unknown",
                SourceUrl = c.MarketPriceHistory?.SourceUrl,
                Condition = c.MarketPriceHistory?.ConditionNormalized.ToString() ?? "Unknown",
                ConditionOriginal = c.MarketPriceHistory?.ConditionOriginal,

                // Get image URL (first one if multiple)
                ImageUrl = c.MarketPriceHistory?.ImageUrls?.Split(',').FirstOrDefault(),

                // Match info
                MatchScore = c.MatchScore,
                MatchMethod = c.MatchMethod,
                IsIncluded = c.IsIncluded,

                // Adjustment breakdown
                Weight = c.Weight,
                ConditionAdjustmentPct = c.ConditionAdjustmentPct,
                AgeAdjustmentPct = c.AgeAdjustmentPct,
                RarityAdjustmentPct = c.RarityAdjustmentPct,
                CustomAdjustmentPct = c.CustomAdjustmentPct,
                CustomAdjustmentNotes = c.CustomAdjustmentNotes,
                TotalAdjustmentPct = c.TotalAdjustmentPct
            })
            .ToList() ?? new List<ComparableSaleDto>();

        // Materialized once so the included count and the average below share the same filtered
        // set.
        var includedComparables = comparables.Where(c => c.IsIncluded).ToList();

        // ItemDescription joins scale, manufacturer, model number and road name with spaces, and
        // Trim drops the outer spaces left when the first or last field is empty; Condition,
        // Method and Source are enum names converted to strings.
        return new ValuationWithComparablesDto
        {
            ValuationHistoryId = valuationHistory.Id,
            RollingStockId = valuationHistory.RollingStockId,
            ItemDescription = $"{rollingStock.Scale} {rollingStock.Manufacturer} {rollingStock.ModelNumber} {rollingStock.RoadName}".Trim(),
            Manufacturer = rollingStock.Manufacturer,
            ModelNumber = rollingStock.ModelNumber,
            RoadName = rollingStock.RoadName,
            Scale = rollingStock.Scale,
            Condition = rollingStock.Condition.ToString(),
            EstimatedValue = valuationHistory.EstimatedValue,
            Method = valuationHistory.Method.ToString(),
            Source = valuationHistory.Source.ToString(),
            ConfidenceScore = valuationHistory.ConfidenceScore,
            IsUserAdjusted = valuationHistory.IsUserAdjusted,
            UserAdjustedAt = valuationHistory.UserAdjustedAt,
            Notes = valuationHistory.Notes,

            // Market statistics
            MarketLowPrice = valuationHistory.MarketLowPrice,
            MarketHighPrice = valuationHistory.MarketHighPrice,
            MarketAveragePrice = valuationHistory.MarketAveragePrice,
            ComparableSalesCount = valuationHistory.ComparableSalesCount,

            ValuatedAt = valuationHistory.CreatedAt,

            // Comparables
            Comparables = comparables,

            // Summary stats
            IncludedComparablesCount = includedComparables.Count,
            TotalComparablesCount = comparables.Count,
            AverageIncludedPrice = includedComparables.Any()
                ? includedComparables.Average(c => c.AdjustedPrice)
                : 0
        };
    }
}
