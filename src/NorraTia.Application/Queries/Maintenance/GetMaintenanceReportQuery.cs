using NorraTia.Application.DTOs.Maintenance;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Maintenance;

/// <summary>
/// Query to get maintenance report data including KPIs and analytics
/// </summary>
public class GetMaintenanceReportQuery : IQuery<MaintenanceDashboardReportDto>
{
    /// <summary>
    /// Date range in days to analyze (default 90 days)
    /// </summary>
    public int DayRange { get; set; } = 90;

    /// <summary>
    /// Optional filter by equipment type ("Cars" or "Locomotives")
    /// </summary>
    public string? EquipmentType { get; set; }

    /// <summary>
    /// Optional filter by maintenance status
    /// </summary>
    public string? Status { get; set; }
}
