/*
 * Computes totals across the current tenant's non-deleted restoration projects. The handler loads
 * every matching project into memory and counts the projects by status. It then sums the cost,
 * donation and grant amounts and derives a completion percentage. With a Guid.Empty tenant id it
 * returns a default summary without querying.
 */
namespace NorraTia.Application.Queries.Maintenance;

using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Maintenance;
using NorraTia.SharedKernel;

/// <summary>
/// Query to get restoration project summary statistics.
/// </summary>
public class GetRestorationProjectSummaryQuery : IQuery<RestorationProjectSummaryDto>
{
}

/// <summary>
/// Handler for GetRestorationProjectSummaryQuery.
/// </summary>
public class GetRestorationProjectSummaryQueryHandler : IQueryHandler<GetRestorationProjectSummaryQuery, RestorationProjectSummaryDto>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetRestorationProjectSummaryQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<RestorationProjectSummaryDto> HandleAsync(
        GetRestorationProjectSummaryQuery query,
        CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.GetCurrentTenantId();

        if (organizationId == Guid.Empty)
        {
            return new RestorationProjectSummaryDto();
        }

        // All rows are loaded before counting and summing, so every figure below comes from the
        // same set.
        var projects = await _context.RestorationProjects
            .AsNoTracking()
            .Where(p => p.OrganizationId == organizationId && p.DeletedAt == null)
            .ToListAsync(cancellationToken);

        var totalCount = projects.Count;
        // Only InProgress counts as active. Other statuses add to the total but to neither of
        // these counts.
        var activeCount = projects.Count(p =>
            p.Status == Domain.Enums.Maintenance.RestorationProjectStatus.InProgress);
        var completedCount = projects.Count(p =>
            p.Status == Domain.Enums.Maintenance.RestorationProjectStatus.Completed);

        // Casting to decimal before dividing avoids integer division: 3 completed of 8 gives 3m /
        // 8 * 100 = 37.5, where int arithmetic would give 0. With no projects the rate is 0
        // instead of a division by zero.
        return new RestorationProjectSummaryDto
        {
            TotalProjectCount = totalCount,
            ActiveProjectCount = activeCount,
            CompletedProjectCount = completedCount,
            TotalEstimatedCost = projects.Sum(p => p.EstimatedCost),
            TotalActualCost = projects.Sum(p => p.ActualCost),
            TotalDonationsReceived = projects.Sum(p => p.DonationsReceived),
            TotalGrantsReceived = projects.Sum(p => p.GrantsReceived),
            CompletionRate = totalCount > 0 ? (decimal)completedCount / totalCount * 100 : 0
        };
    }
}
