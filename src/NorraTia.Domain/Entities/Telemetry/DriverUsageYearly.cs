/*
 * Builds one annual summary per tenant, driver and year. It holds the months configured or used,
 * message and minute totals, a royalty basis in cents and an optional link to a true-up artifact.
 * Create validates the inputs and stamps CreatedAt with UTC now. The totals are taken as given,
 * not derived from monthly rows here.
 */
using System;

namespace NorraTia.Domain.Entities.Telemetry;

/// <summary>
/// One row per (tenant, driver, year). Powers the annual true-up report.
/// Royalty basis = monthly plan price card (NOT amount billed).
/// </summary>
public sealed class DriverUsageYearly
{
    public Guid TenantId { get; private set; }
    public string DriverId { get; private set; } = null!;
    public int Year { get; private set; }
    public int TotalMonthsConfiguredOrUsed { get; private set; }
    public long TotalMessages { get; private set; }
    public int TotalMinutes { get; private set; }
    public int AnnualRoyaltyBasisCents { get; private set; }
    /// <summary>
    /// This is null when Create is called without it, and nothing here sets it later, so its value
    /// is fixed at construction.
    /// </summary>
    public Guid? TrueUpArtifactId { get; private set; }                    // FK to driver_true_up_artifacts
    public DateTime CreatedAt { get; private set; }

    private DriverUsageYearly() { }

    public static DriverUsageYearly Create(
        Guid tenantId,
        string driverId,
        int year,
        int monthsConfiguredOrUsed,
        long totalMessages,
        int totalMinutes,
        int annualRoyaltyBasisCents,
        Guid? trueUpArtifactId = null)
    {
        if (string.IsNullOrWhiteSpace(driverId))
            throw new ArgumentException("driverId is required", nameof(driverId));
        // Both ends are inclusive, so 2020 and 2200 pass while 2019 and 2201 throw.
        if (year < 2020 || year > 2200)
            throw new ArgumentOutOfRangeException(nameof(year), "Must be between 2020 and 2200");
        if (monthsConfiguredOrUsed < 0) throw new ArgumentOutOfRangeException(nameof(monthsConfiguredOrUsed), "Must be >= 0");
        if (totalMessages < 0)          throw new ArgumentOutOfRangeException(nameof(totalMessages), "Must be >= 0");
        if (totalMinutes < 0)           throw new ArgumentOutOfRangeException(nameof(totalMinutes), "Must be >= 0");
        // Cents are held in an int, so the annual basis tops out at 2,147,483,647 cents, just over
        // 21.4 million currency units. Zero is allowed for a year with no royalty.
        if (annualRoyaltyBasisCents < 0) throw new ArgumentOutOfRangeException(nameof(annualRoyaltyBasisCents), "Must be >= 0");

        return new DriverUsageYearly
        {
            TenantId = tenantId,
            DriverId = driverId,
            Year = year,
            TotalMonthsConfiguredOrUsed = monthsConfiguredOrUsed,
            TotalMessages = totalMessages,
            TotalMinutes = totalMinutes,
            AnnualRoyaltyBasisCents = annualRoyaltyBasisCents,
            TrueUpArtifactId = trueUpArtifactId,
            CreatedAt = DateTime.UtcNow,
        };
    }
}
