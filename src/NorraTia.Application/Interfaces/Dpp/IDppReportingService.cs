using NorraTia.Application.DTOs.Dpp;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces.Dpp;

/// <summary>
/// Service interface for DPP reporting and analytics.
/// </summary>
public interface IDppReportingService
{
    /// <summary>
    /// Generate a report for the specified period.
    /// </summary>
    Task<DppReport> GenerateReportAsync(
        Guid organizationId,
        GenerateReportRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Scheduled report configuration.
    /// </summary>
    Task<DppScheduledReport> ScheduleReportAsync(
        ScheduleReportRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get historical reports.
    /// </summary>
    Task<List<DppReport>> GetReportHistoryAsync(
        Guid organizationId,
        int limit = 10,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Request to generate a new report.
/// </summary>
public class GenerateReportRequest
{
    /// <summary>
    /// Report name.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Type of report.
    /// </summary>
    public DppReportType ReportType { get; set; }

    /// <summary>
    /// Report period start.
    /// </summary>
    public DateTime StartDate { get; set; }

    /// <summary>
    /// Report period end.
    /// </summary>
    public DateTime EndDate { get; set; }

    /// <summary>
    /// Platforms to include (null = all).
    /// </summary>
    public List<DppPlatform>? Platforms { get; set; }

    /// <summary>
    /// Campaigns to include (null = all).
    /// </summary>
    public List<Guid>? CampaignIds { get; set; }

    /// <summary>
    /// Whether to include raw data export.
    /// </summary>
    public bool IncludeRawData { get; set; }

    /// <summary>
    /// Whether to include charts.
    /// </summary>
    public bool IncludeCharts { get; set; } = true;

    /// <summary>
    /// Custom branding/logo URL.
    /// </summary>
    public string? CustomBranding { get; set; }
}

/// <summary>
/// Request to schedule recurring reports.
/// </summary>
public class ScheduleReportRequest
{
    /// <summary>
    /// Report name.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Type of report.
    /// </summary>
    public DppReportType ReportType { get; set; }

    /// <summary>
    /// Schedule frequency.
    /// </summary>
    public DppReportFrequency Frequency { get; set; }

    /// <summary>
    /// Day for weekly/monthly schedules.
    /// </summary>
    public int DayOfWeek { get; set; }

    /// <summary>
    /// Day for monthly schedules.
    /// </summary>
    public int DayOfMonth { get; set; }

    /// <summary>
    /// Time of report generation.
    /// </summary>
    public TimeSpan TimeOfDay { get; set; }

    /// <summary>
    /// Email recipients.
    /// </summary>
    public List<string> Recipients { get; set; } = new();

    /// <summary>
    /// Platforms to include.
    /// </summary>
    public List<DppPlatform>? Platforms { get; set; }

    /// <summary>
    /// Whether to include charts.
    /// </summary>
    public bool IncludeCharts { get; set; } = true;

    /// <summary>
    /// Whether this schedule is active.
    /// </summary>
    public bool IsActive { get; set; } = true;
}

/// <summary>
/// Generated report result.
/// </summary>
public class DppReport
{
    /// <summary>
    /// Report ID.
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    /// Organization ID.
    /// </summary>
    public Guid OrganizationId { get; set; }

    /// <summary>
    /// Report name.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Type of report.
    /// </summary>
    public DppReportType ReportType { get; set; }

    /// <summary>
    /// Report period start.
    /// </summary>
    public DateTime StartDate { get; set; }

    /// <summary>
    /// Report period end.
    /// </summary>
    public DateTime EndDate { get; set; }

    /// <summary>
    /// When the report was generated.
    /// </summary>
    public DateTime GeneratedAt { get; set; }

    /// <summary>
    /// Generation status.
    /// </summary>
    public DppReportStatus Status { get; set; }

    /// <summary>
    /// Error message if generation failed.
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Summary statistics.
    /// </summary>
    public ReportSummaryData? Summary { get; set; }

    /// <summary>
    /// Platform breakdown.
    /// </summary>
    public List<ReportPlatformData>? PlatformBreakdown { get; set; }

    /// <summary>
    /// Campaign performance.
    /// </summary>
    public List<ReportCampaignData>? CampaignData { get; set; }

    /// <summary>
    /// Time series data.
    /// </summary>
    public List<ReportTimeSeriesData>? TimeSeries { get; set; }
}

/// <summary>
/// Scheduled report configuration.
/// </summary>
public class DppScheduledReport
{
    /// <summary>
    /// Schedule ID.
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    /// Organization ID.
    /// </summary>
    public Guid OrganizationId { get; set; }

    /// <summary>
    /// Schedule name.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Type of report.
    /// </summary>
    public DppReportType ReportType { get; set; }

    /// <summary>
    /// Frequency.
    /// </summary>
    public DppReportFrequency Frequency { get; set; }

    /// <summary>
    /// Day of week (for weekly).
    /// </summary>
    public int DayOfWeek { get; set; }

    /// <summary>
    /// Day of month (for monthly).
    /// </summary>
    public int DayOfMonth { get; set; }

    /// <summary>
    /// Time of day.
    /// </summary>
    public TimeSpan TimeOfDay { get; set; }

    /// <summary>
    /// Email recipients.
    /// </summary>
    public List<string> Recipients { get; set; } = new();

    /// <summary>
    /// Last run time.
    /// </summary>
    public DateTime? LastRunAt { get; set; }

    /// <summary>
    /// Next run time.
    /// </summary>
    public DateTime? NextRunAt { get; set; }

    /// <summary>
    /// Whether the schedule is active.
    /// </summary>
    public bool IsActive { get; set; }
}
