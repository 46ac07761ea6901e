/*
 * Links one valuation to one reference market sale. It records how closely they match, per-factor
 * percentage adjustments, the resulting adjusted price, and how much the sale should count. Create
 * checks the three ids, a match score from 0 to 1 and a positive price, and seeds Weight from the
 * match score. Each adjustment setter stores its percentage and then reprices from the loaded sale
 * through the static CalculateAdjustedPrice. Include and Exclude set both the inclusion flag and
 * MatchMethod.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

public class ValuationComparable : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public virtual Organization Organization { get; private set; } = null!;

    // The valuation being adjusted
    public Guid ValuationHistoryId { get; private set; }
    public virtual ValuationHistory ValuationHistory { get; private set; } = null!;

    // The reference listing
    public Guid MarketPriceHistoryId { get; private set; }
    public virtual MarketPriceHistory MarketPriceHistory { get; private set; } = null!;

    // Matching data
    public decimal MatchScore { get; private set; } // 0.0 - 1.0
    public string MatchMethod { get; private set; } = "Auto"; // Auto, UserSelected, UserRejected

    // Manual adjustments (can be positive or negative percentages)
    public decimal ConditionAdjustmentPct { get; private set; }
    public decimal AgeAdjustmentPct { get; private set; }
    public decimal RarityAdjustmentPct { get; private set; }
    public decimal CustomAdjustmentPct { get; private set; }
    public string? CustomAdjustmentNotes { get; private set; }

    // Final calculated adjusted price
    public int AdjustedPriceUsdCents { get; private set; }

    // Include in final valuation calculation
    public decimal Weight { get; private set; } = 1.0m; // How much this comparable counts (1.0 = 100%)
    public bool IsIncluded { get; private set; } = true;

    private ValuationComparable() : base() { }

    public static ValuationComparable Create(
        Guid organizationId,
        Guid valuationHistoryId,
        Guid marketPriceHistoryId,
        decimal matchScore,
        int adjustedPriceUsdCents,
        string matchMethod = "Auto")
    {
        if (organizationId == Guid.Empty)
            throw new ArgumentException("Organization ID is required", nameof(organizationId));

        if (valuationHistoryId == Guid.Empty)
            throw new ArgumentException("Valuation history ID is required", nameof(valuationHistoryId));

        if (marketPriceHistoryId == Guid.Empty)
            throw new ArgumentException("Market price history ID is required", nameof(marketPriceHistoryId));

        // Both bounds are inclusive, so 0 and 1 pass. Because Weight is seeded from this score,
        // the same check keeps the initial weight inside the range SetWeight enforces.
        if (matchScore < 0 || matchScore > 1)
            throw new ArgumentException("Match score must be between 0 and 1", nameof(matchScore));

        // Zero is rejected as well as negative values.
        if (adjustedPriceUsdCents <= 0)
            throw new ArgumentException("Adjusted price must be positive", nameof(adjustedPriceUsdCents));

        return new ValuationComparable
        {
            Id = SequentialGuid.NewGuid(),
            OrganizationId = organizationId,
            ValuationHistoryId = valuationHistoryId,
            MarketPriceHistoryId = marketPriceHistoryId,
            MatchScore = matchScore,
            MatchMethod = matchMethod,
            AdjustedPriceUsdCents = adjustedPriceUsdCents,
            Weight = matchScore, // Default weight based on match score
            IsIncluded = true,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
    }

    public void SetConditionAdjustment(decimal percentAdjustment)
    {
        ConditionAdjustmentPct = percentAdjustment;
        RecalculateAdjustedPrice();
    }

    public void SetAgeAdjustment(decimal percentAdjustment)
    {
        AgeAdjustmentPct = percentAdjustment;
        RecalculateAdjustedPrice();
    }

    public void SetRarityAdjustment(decimal percentAdjustment)
    {
        RarityAdjustmentPct = percentAdjustment;
        RecalculateAdjustedPrice();
    }

    /// <summary>
    /// Unlike the other three setters, this one also marks the comparable as a user choice. The
    /// notes are replaced, and null clears them.
    /// </summary>
    public void SetCustomAdjustment(decimal percentAdjustment, string? notes)
    {
        CustomAdjustmentPct = percentAdjustment;
        CustomAdjustmentNotes = notes;
        RecalculateAdjustedPrice();
        MarkAsUserSelected();
    }

    public void SetWeight(decimal weight)
    {
        if (weight < 0 || weight > 1)
            throw new ArgumentException("Weight must be between 0 and 1", nameof(weight));

        Weight = weight;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Include()
    {
        IsIncluded = true;
        MatchMethod = "UserSelected";
        UpdatedAt = DateTime.UtcNow;
    }

    public void Exclude()
    {
        IsIncluded = false;
        MatchMethod = "UserRejected";
        UpdatedAt = DateTime.UtcNow;
    }

    private void MarkAsUserSelected()
    {
        // Only an Auto match is promoted, so a comparable already UserRejected stays rejected and
        // keeps IsIncluded false when it is given a custom adjustment.
        if (MatchMethod == "Auto")
            MatchMethod = "UserSelected";

        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Applies the adjustments to the comparable's sale price when its MarketPriceHistory is
    /// loaded; otherwise AdjustedPriceUsdCents keeps the value given to Create.
    /// </summary>
    private void RecalculateAdjustedPrice()
    {
        if (MarketPriceHistory != null)
            AdjustedPriceUsdCents = CalculateAdjustedPrice(MarketPriceHistory.SalePriceUsdCents,
                ConditionAdjustmentPct, AgeAdjustmentPct, RarityAdjustmentPct, CustomAdjustmentPct);
        // UpdatedAt moves even when no price is recomputed.
        UpdatedAt = DateTime.UtcNow;
    }

    public static int CalculateAdjustedPrice(
        int basePriceUsdCents,
        decimal conditionPct,
        decimal agePct,
        decimal rarityPct,
        decimal customPct)
    {
        // The four percentages are summed, not compounded. Condition 10, age -5, rarity 0 and
        // custom 2.5 give 7.5 and a multiplier of 1.075, so a 25000-cent sale becomes 26875 cents.
        // Opposite adjustments cancel exactly.
        var totalMultiplier = 1m + ((conditionPct + agePct + rarityPct + customPct) / 100m);
        // Math.Round on a decimal rounds halves to even, so 12.5 becomes 12 and 13.5 becomes 14. A
        // product outside the int range makes the cast throw OverflowException.
        return (int)Math.Round(basePriceUsdCents * totalMultiplier);
    }

    /// <summary>
    /// 26875 cents reads as 268.75.
    /// </summary>
    public decimal AdjustedPriceUsd => AdjustedPriceUsdCents / 100m;

    /// <summary>
    /// This is the same sum that CalculateAdjustedPrice turns into its multiplier.
    /// </summary>
    public decimal TotalAdjustmentPct =>
        ConditionAdjustmentPct + AgeAdjustmentPct + RarityAdjustmentPct + CustomAdjustmentPct;
}
