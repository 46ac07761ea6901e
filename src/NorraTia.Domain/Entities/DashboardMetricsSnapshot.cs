using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Point-in-time summary of vision + parse performance for a tenant.
/// Captured by a daily backfill job; surfaced on the operator
/// dashboard as latency and failure-rate widgets.
///
/// Distinct from <see cref="DailyUsageSnapshot"/> (which captures resource
/// counts like inventory items, photo count, etc.) — this snapshot is
/// workflow/quality oriented.
/// </summary>
public class DashboardMetricsSnapshot : BaseEntity, ITenantEntity
{
    /// <summary>
    /// Properties are publicly settable, unlike the other entities, so no invariants are enforced.
    /// </summary>
    public Guid OrganizationId { get; set; }

    /// <summary>
    /// Success and failure counts together give the 7-day run total for a failure rate; both zero
    /// means no rate.
    /// </summary>
    public DateTime CapturedAtUtc { get; set; }

    /// <summary>Average vision-model wall-clock seconds across the last 24h.</summary>
    public double? AvgVisionProcessingSeconds24h { get; set; }

    /// <summary>Max vision-model wall-clock seconds across the last 24h.</summary>
    public double? MaxVisionProcessingSeconds24h { get; set; }

    /// <summary>Vision run failures in the trailing 7-day window.</summary>
    public int VisionFailures7d { get; set; }

    /// <summary>Vision run successes in the trailing 7-day window.</summary>
    public int VisionSuccess7d { get; set; }
}
