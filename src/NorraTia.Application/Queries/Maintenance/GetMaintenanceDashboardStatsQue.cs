using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Maintenance;

/// <summary>
/// DTO containing maintenance KPIs.
/// </summary>
public class MaintenanceDashboardStatsDto
{
    /// <summary>Total non-deleted maintenance records for the tenant</summary>
    public int TotalMaintenanceCount { get; set; }

    /// <summary>Schedule compliance percentage ((completed + scheduled not past due) / total × 100)</summary>
    public int ScheduleCompliancePercent { get; set; }

    /// <summary>Overdue — NextDueDate passed, NOT completed and NOT cancelled</summary>
    public int OverdueCount { get; set; }

    /// <summary>Upcoming — Scheduled, ScheduledDate within upcoming window</summary>
    public int UpcomingCount { get; set; }

    /// <summary>Completed — actual completion, regardless of schedule status</summary>
    public int CompletedCount { get; set; }

    /// <summary>Records with Scheduled status</summary>
    public int ScheduledCount { get; set; }
}

/// <summary>
/// Query to get maintenance dashboard KPIs.
/// </summary>
public class GetMaintenanceDashboardStatsQuery : IQuery<MaintenanceDashboardStatsDto>
{
    /// <summary>Days to look ahead for upcoming maintenance (default 30)</summary>
    public int UpcomingDays { get; set; } = 30;
}

/// <summary>
/// Handler for GetMaintenanceDashboardStatsQuery.
/// </summary>
public class GetMaintenanceDashboardStatsQueryHandler : IQueryHandler<GetMaintenanceDashboardStatsQuery, MaintenanceDashboardStatsDto>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetMaintenanceDashboardStatsQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<MaintenanceDashboardStatsDto> HandleAsync(GetMaintenanceDashboardStatsQuery query, CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.GetCurrentTenantId();
        // With no current tenant every count is zero, and so is the percentage.
        if (organizationId == Guid.Empty)
        {
            return new MaintenanceDashboardStatsDto();
        }

        // One UTC instant is shared by the overdue, upcoming and compliance rules, so a record on
        // a boundary is judged against the same time in every count.
        var now = DateTime.UtcNow;
        // A zero UpcomingDays leaves a window holding only the present instant, and a negative
        // value puts the cutoff before now, so nothing can be upcoming.
        var upcomingCutoff = now.AddDays(query.UpcomingDays);

        var baseQuery = _context.MaintenanceRecords
            .AsNoTracking()
            .Where(m => m.OrganizationId == organizationId && m.DeletedAt == null);

        // Single DB round-trip to fetch all active records for this tenant.
        // All status categories are computed in C#.
        var allRecords = await baseQuery.ToListAsync(cancellationToken);

        // Total includes every status, so Cancelled and any other non-Completed, non-Scheduled
        // records lower the compliance percentage.
        var totalCount = allRecords.Count;

        // COMPLETED — MaintenanceStatus.Completed, regardless of schedule.
        var completedCount = allRecords.Count(m =>
            m.Status == Domain.Enums.MaintenanceStatus.Completed);

        // SCHEDULED — all records with Scheduled status.
        var scheduledCount = allRecords.Count(m =>
            m.Status == Domain.Enums.MaintenanceStatus.Scheduled);

        // OVERDUE — tasks past their NextDueDate.
        // Cancelled and completed entries are excluded.
        var overdueCount = allRecords.Count(m =>
            m.NextDueDate.HasValue &&
            m.NextDueDate.Value < now &&
            m.Status != Domain.Enums.MaintenanceStatus.Completed &&
            m.Status != Domain.Enums.MaintenanceStatus.Cancelled);

        // UPCOMING — scheduled maintenance within the lookahead window.
        // Only applies to Scheduled entries.
        var upcomingCount = allRecords.Count(m =>
            m.ScheduledDate.HasValue &&
            m.ScheduledDate.Value >= now &&
            m.ScheduledDate.Value <= upcomingCutoff &&
            m.Status == Domain.Enums.MaintenanceStatus.Scheduled);

        // SCHEDULE COMPLIANCE — (Completed + Scheduled-not-past-due) / Total × 100
        var scheduleCompliancePercent = 0;
        // An empty tenant reports 0 percent instead of dividing by zero.
        if (totalCount > 0)
        {
            // The cast to int truncates rather than rounds: 2 compliant out of 3 gives 66.67,
            // reported as 66. Scheduled records with no NextDueDate count as compliant.
            scheduleCompliancePercent = (int)((double)allRecords.Count(m =>
                m.Status == Domain.Enums.MaintenanceStatus.Completed ||
                (m.Status == Domain.Enums.MaintenanceStatus.Scheduled &&
                 (!m.NextDueDate.HasValue || m.NextDueDate.Value >= now))) / totalCount * 100);
        }

        return new MaintenanceDashboardStatsDto
        {
            TotalMaintenanceCount = totalCount,
            ScheduleCompliancePercent = scheduleCompliancePercent,
            OverdueCount = overdueCount,
            UpcomingCount = upcomingCount,
            CompletedCount = completedCount,
            ScheduledCount = scheduledCount
        };
    }
}
