/*
 * Records one estimated value for a rolling stock item at a point in time, with how and where it
 * was obtained, an optional confidence score and market price range, and the comparables behind
 * it. Create performs no checks and defaults the valuation date to the current UTC time. The other
 * methods overwrite fields and bump UpdatedAt. RecalculateFromComparables takes an estimate and
 * range already computed by the caller and derives only the comparable count itself.
 */
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

public class ValuationHistory : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public Guid RollingStockId { get; private set; }

    public DateTime ValuationDate { get; private set; }
    public decimal EstimatedValue { get; private set; }
    public ValuationMethod Method { get; private set; }
    public ValuationSource Source { get; private set; }
    public decimal? ConfidenceScore { get; private set; }

    public decimal? MarketLowPrice { get; private set; }
    public decimal? MarketHighPrice { get; private set; }
    public decimal? MarketAveragePrice { get; private set; }
    public int? ComparableSalesCount { get; private set; }

    public string? Notes { get; private set; }
    public string? SourceUrl { get; private set; }
    public Dictionary<string, object>? MarketData { get; private set; }

    public bool IsUserAdjusted { get; private set; }
    public DateTime? UserAdjustedAt { get; private set; }
    public Guid? UserAdjustedBy { get; private set; }

    public virtual RollingStock RollingStock { get; private set; } = null!;
    public virtual Organization Organization { get; private set; } = null!;
    public virtual ICollection<ValuationComparable> Comparables { get; private set; } = new List<ValuationComparable>();

    private ValuationHistory() { }

    public static ValuationHistory Create(
        Guid organizationId,
        Guid rollingStockId,
        decimal estimatedValue,
        ValuationMethod method,
        ValuationSource source,
        DateTime? valuationDate = null)
    {
        // Unlike ValuationComparable.Create, no argument is validated here, so empty ids or a
        // negative estimate are accepted.
        return new ValuationHistory
        {
            Id = SequentialGuid.NewGuid(),
            OrganizationId = organizationId,
            RollingStockId = rollingStockId,
            EstimatedValue = estimatedValue,
            Method = method,
            Source = source,
            ValuationDate = valuationDate ?? DateTime.UtcNow,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Every argument overwrites its field, so passing null clears a previously stored value.
    /// </summary>
    public void UpdateMarketData(decimal? lowPrice, decimal? highPrice, decimal? averagePrice, int? comparableSalesCount)
    {
        MarketLowPrice = lowPrice;
        MarketHighPrice = highPrice;
        MarketAveragePrice = averagePrice;
        ComparableSalesCount = comparableSalesCount;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetConfidenceScore(decimal score)
    {
        // Both ends of the range are allowed. ConfidenceScore stays null until this is called.
        if (score < 0 || score > 1)
            throw new ArgumentException("Confidence score must be between 0 and 1");

        ConfidenceScore = score;
        UpdatedAt = DateTime.UtcNow;
    }

    public void AddNotes(string notes)
    {
        Notes = notes;
        UpdatedAt = DateTime.UtcNow;
    }

    public void MarkAsUserAdjusted(Guid userId)
    {
        IsUserAdjusted = true;
        UserAdjustedAt = DateTime.UtcNow;
        UserAdjustedBy = userId;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// The average is set to the new estimate itself rather than computed from the low and high
    /// prices.
    /// </summary>
    public void RecalculateFromComparables(decimal newEstimatedValue, decimal? lowPrice, decimal? highPrice)
    {
        EstimatedValue = newEstimatedValue;
        MarketLowPrice = lowPrice;
        MarketHighPrice = highPrice;
        MarketAveragePrice = newEstimatedValue;
        // Counts only comparables in the collection at call time that have IsIncluded set; a null
        // collection gives 0.
        ComparableSalesCount = Comparables?.Count(c => c.IsIncluded) ?? 0;
        UpdatedAt = DateTime.UtcNow;
    }
}
