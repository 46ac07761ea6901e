using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Webb;
using NorraTia.Domain.Constants;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Webb;

/// <summary>
/// Read the caller's org-month rollup. Returns zero-row DTO if the org
/// has had no Webb activity in the current month yet (avoids surfacing 404
/// in the SPA before the first authoring event lands).
/// </summary>
public sealed record GetWebbUsageQuery(Guid OrganizationId) : IQuery<WebbUsageDto>;

public sealed class GetWebbUsageQueryHandler : IQueryHandler<GetWebbUsageQuery, WebbUsageDto>
{
    private readonly IApplicationDbContext _context;

    public GetWebbUsageQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<WebbUsageDto> HandleAsync(
        GetWebbUsageQuery query,
        CancellationToken cancellationToken = default)
    {
        // The clock is read once, so year and month come from the same instant. Two separate reads
        // straddling midnight UTC on New Year's Eve could pair the old year with January. Months
        // roll over on UTC, not local time.
        var now = DateTime.UtcNow;

        // System org has no cap — return unlimited-cap row to keep SPA stable.
        if (SystemEntityIds.IsSystemOrganization(query.OrganizationId))
        {
            // decimal.MaxValue marks no cap in both MonthlyCapUsd and RemainingBudget, alongside
            // zero cost and zero percent used.
            return new WebbUsageDto(
                OrganizationId: SystemEntityIds.SystemOrganization,
                PeriodYear: now.Year,
                PeriodMonth: now.Month,
                CostUsdAccumulated: 0m,
                MonthlyCapUsd: decimal.MaxValue,
                RemainingBudget: decimal.MaxValue,
                PercentUsed: 0d);
        }

        // IgnoreQueryFilters bypasses the global filters, so the explicit OrganizationId predicate
        // is what limits the row to the requested organization. If several rows matched the same
        // month, FirstOrDefault would return one without a defined order.
        var usage = await _context.TenantWebbUsages
            .IgnoreQueryFilters()
            .AsNoTracking()
            .FirstOrDefaultAsync(u => u.OrganizationId == query.OrganizationId
                                      && u.PeriodYear == now.Year
                                      && u.PeriodMonth == now.Month, cancellationToken)
            .ConfigureAwait(false);

        if (usage is null)
        {
            // With no row yet this month, the result reports zero cost and the whole default cap
            // as remaining: 50 of 50 left at 0 percent.
            return new WebbUsageDto(
                OrganizationId: query.OrganizationId,
                PeriodYear: now.Year,
                PeriodMonth: now.Month,
                CostUsdAccumulated: 0m,
                MonthlyCapUsd: DefaultMonthlyCapUsd,
                RemainingBudget: DefaultMonthlyCapUsd,
                PercentUsed: 0d);
        }

        // Stored values are passed through unchanged. RemainingBudget and PercentUsed are not
        // recomputed here from cost and cap.
        return new WebbUsageDto(
            usage.OrganizationId,
            usage.PeriodYear,
            usage.PeriodMonth,
            usage.CostUsdAccumulated,
            usage.MonthlyCapUsd,
            usage.RemainingBudget,
            usage.PercentUsed);
    }

    /// <summary>
    /// Used only for the built row when the organization has no usage row this month. Stored rows
    /// carry their own MonthlyCapUsd.
    /// </summary>
    private const decimal DefaultMonthlyCapUsd = 50m;
}
