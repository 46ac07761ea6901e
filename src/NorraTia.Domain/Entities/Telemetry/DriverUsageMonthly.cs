using System;
using System.Text.RegularExpressions;

namespace NorraTia.Domain.Entities.Telemetry;

/// <summary>
/// The single row per (tenant, driver, year_month) that the royalty cron consumes.
/// Recomputed by the SQL function <c>recompute_month</c> after every batch insert
/// and snapshot-stamped on the 1st of the following month.
/// </summary>
public sealed class DriverUsageMonthly
{
    /// <summary>
    /// The month must be 01 to 12, so "2026-13" and "2026-5" are rejected; the year is not
    /// range-checked.
    /// </summary>
    private static readonly Regex YearMonthFormat = new(@"^\d{4}-(0[1-9]|1[0-2])$", RegexOptions.Compiled);

    public Guid TenantId { get; private set; }
    public string DriverId { get; private set; } = null!;
    public string YearMonth { get; private set; } = null!;                  // YYYY-MM
    public bool WasConfigured { get; private set; }
    public bool WasUsed { get; private set; }
    public long TotalMessages { get; private set; }
    public int TotalMinutes { get; private set; }
    public int TenantPlanPriceCents { get; private set; }                  // snapshot
    public int RoyaltyBasisCents { get; private set; }                     // snapshot
    public DateTime? ClosedAt { get; private set; }
    public DateTime LastRecomputedAt { get; private set; }

    private DriverUsageMonthly() { }

    public static DriverUsageMonthly Create(Guid tenantId, string driverId, string yearMonth)
    {
        if (string.IsNullOrWhiteSpace(driverId))
            throw new ArgumentException("driverId is required", nameof(driverId));
        if (yearMonth == null || !YearMonthFormat.IsMatch(yearMonth))
            throw new ArgumentException("yearMonth must be in YYYY-MM format (e.g. 2026-05)", nameof(yearMonth));

        return new DriverUsageMonthly
        {
            TenantId = tenantId,
            DriverId = driverId,
            YearMonth = yearMonth,
            LastRecomputedAt = DateTime.UtcNow,
        };
    }

    /// <summary>
    /// Recomputed by the recompute_month SQL function. Takes already-summed
    /// session/message/minute counts; this entity does not run the SQL itself
    /// (that lives in the migration as a stored function — spec §5.4).
    /// </summary>
    public void Recompute(bool wasConfigured, bool wasUsed, long totalMessages, int totalMinutes)
    {
        if (totalMessages < 0) throw new ArgumentOutOfRangeException(nameof(totalMessages), "Must be >= 0");
        if (totalMinutes < 0)  throw new ArgumentOutOfRangeException(nameof(totalMinutes), "Must be >= 0");
        WasConfigured = wasConfigured;
        WasUsed = wasUsed;
        TotalMessages = totalMessages;
        TotalMinutes = totalMinutes;
        // ClosedAt is not checked, so a closed month can still have its totals changed.
        LastRecomputedAt = DateTime.UtcNow;
        // RoyaltyBasisCents are NOT recomputed here — they remain at whatever was
        // most recently set by Snapshot(...) (called on the 1st of the following month).
    }

    /// <summary>
    /// Seal the month: this is the call the monthly cron makes on the 1st of
    /// the following month, using the tenant's plan price look-up. Records the
    /// snapshot and stamps the row as closed.
    /// </summary>
    public void Snapshot(int tenantPlanPriceCents)
    {
        // Zero is allowed, and then the basis is 0 even for a used driver.
        if (tenantPlanPriceCents < 0) throw new ArgumentOutOfRangeException(nameof(tenantPlanPriceCents), "Plan price must be >= 0");
        TenantPlanPriceCents = tenantPlanPriceCents;
        // The basis is the full plan price if the driver was configured or used at any point that
        // month, otherwise 0. For example, a price of 1999 gives a basis of 1999, or 0 when
        // neither flag is set. It uses the flags as they were at the time of the call.
        RoyaltyBasisCents = (WasConfigured || WasUsed) ? tenantPlanPriceCents : 0;
        ClosedAt = DateTime.UtcNow;
    }
}
