using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// One row per (Organization, year, month). Accumulates OpenRouter API cost for ClaudeWebbHandler
/// calls within a single org's billing month. Used to enforce the $50/org/month cap and surface
/// per-org spend in the admin metrics view.
/// </summary>
public class TenantWebbUsage : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public int PeriodYear { get; private set; }
    /// <summary>
    /// Year and month are fixed at creation, so a new billing month needs a new row.
    /// </summary>
    public int PeriodMonth { get; private set; } // 1-12
    public decimal CostUsdAccumulated { get; private set; }
    public decimal MonthlyCapUsd { get; private set; }

    private TenantWebbUsage() { }

    /// <summary>
    /// The year is not validated. A zero cap is allowed, and it makes any positive additional cost
    /// exceed the cap.
    /// </summary>
    public static TenantWebbUsage Create(Guid organizationId, int year, int month, decimal monthlyCap = 50.00m)
    {
        if (organizationId == Guid.Empty)
            throw new ArgumentException("OrganizationId is required", nameof(organizationId));
        if (month is < 1 or > 12)
            throw new ArgumentOutOfRangeException(nameof(month), "month must be 1-12");
        if (monthlyCap < 0)
            throw new ArgumentOutOfRangeException(nameof(monthlyCap), "monthlyCap cannot be negative");

        return new TenantWebbUsage
        {
            OrganizationId = organizationId,
            PeriodYear = year,
            PeriodMonth = month,
            CostUsdAccumulated = 0m,
            MonthlyCapUsd = monthlyCap
        };
    }

    /// <summary>
    /// AddCost never checks the cap, so spend can go past it. Callers are expected to check
    /// WouldExceedCap first.
    /// </summary>
    public void AddCost(decimal cost)
    {
        if (cost < 0)
            throw new ArgumentException("cost cannot be negative", nameof(cost));
        CostUsdAccumulated += cost;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Reaching the cap exactly is allowed: with 49.00 accumulated and a cap of 50.00, adding 1.00
    /// returns false, while adding 1.01 returns true.
    /// </summary>
    public bool WouldExceedCap(decimal additionalCost)
        => CostUsdAccumulated + additionalCost > MonthlyCapUsd;

    /// <summary>
    /// Adjust the monthly cap.
    /// </summary>
    public void UpdateMonthlyCap(decimal newCap)
    {
        if (newCap < 0)
            throw new ArgumentOutOfRangeException(nameof(newCap), "newCap cannot be negative");
        MonthlyCapUsd = newCap;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// RemainingBudget is clamped at zero after an overshoot, but PercentUsed can exceed 1. For
    /// example, 60 spent against a cap of 50 gives 1.2. A zero cap reports 0 percent.
    /// </summary>
    public decimal RemainingBudget => Math.Max(0m, MonthlyCapUsd - CostUsdAccumulated);
    public double PercentUsed => MonthlyCapUsd <= 0 ? 0 : (double)(CostUsdAccumulated / MonthlyCapUsd);
}
