/*
 * Builds the CEO stakeholder calendar from two sources. Board and investor events come from the
 * latest fiscal quarter on record for the tenant, and historical anniversaries are ranked by
 * priority. Quarter events are read only when a tenant id is resolved. Anniversaries are read
 * either way, because that query filters only on active, non-deleted rows. Every item is flagged
 * approximate, and the combined list is cut to MaxEntries, with a minimum of one.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Roles.Ceo;

public class GetCeoStakeholderCalendarQueryHandler : IQueryHandler<GetCeoStakeholderCalendarQuery, Result<CeoStakeholderCalendarDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetCeoStakeholderCalendarQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<CeoStakeholderCalendarDto>> HandleAsync(GetCeoStakeholderCalendarQuery query, CancellationToken cancellationToken = default)
    {
        // Guid.Empty means no tenant was resolved, and it skips only the tenant-scoped quarter
        // lookup.
        var organizationId = _tenantService.GetCurrentTenantId();
        var events = new List<CeoCalendarEventDto>();

        // Board + analyst cadence — driven by the latest quarter close.
        if (organizationId != Guid.Empty)
        {
            // Distinct, descending order and Take(1) give at most one quarter: the greatest
            // FiscalQuarter under the database ordering. An organization with no financial rows
            // gives none and adds no board events.
            var quarters = await _context.RailroadFinancialState
                .AsNoTracking()
                .Where(s => s.OrganizationId == organizationId && s.DeletedAt == null)
                .Select(s => s.FiscalQuarter)
                .Distinct()
                .OrderByDescending(q => q)
                .Take(1)
                .ToListAsync(cancellationToken);

            // One quarter adds two entries with the same When label, so the list starts with those
            // two items ahead of any anniversary.
            foreach (var quarter in quarters)
            {
                events.Add(new CeoCalendarEventDto(
                    When: $"{quarter} close",
                    What: "Quarterly earnings call + board financial review",
                    Tag: "Board",
                    IsApprox: true));
                events.Add(new CeoCalendarEventDto(
                    When: $"{quarter} close",
                    What: "Analyst call prep with the CFO",
                    Tag: "Investor",
                    IsApprox: true));
            }
        }

        // Historical anniversaries — the CEO's month-by-month narrative scaffold.
        var anniversaries = await _context.RailroadHistoricalEvents
            .AsNoTracking()
            .Where(e => e.IsActive && e.DeletedAt == null)
            .OrderByDescending(e => e.Priority)
            .ThenBy(e => e.MonthDay)
            .Take(Math.Max(1, query.MaxEntries))
            .Select(e => new { e.MonthDay, e.Title })
            .ToListAsync(cancellationToken);

        foreach (var a in anniversaries)
        {
            events.Add(new CeoCalendarEventDto(
                When: a.MonthDay,
                What: a.Title,
                Tag: "Anniversary",
                IsApprox: true));
        }

        // The second cut is needed because the board items come first. With MaxEntries 3 and one
        // quarter, two board items plus up to three anniversaries are trimmed to three, which
        // keeps only the top anniversary. A MaxEntries of zero or less is treated as 1.
        var dto = new CeoStakeholderCalendarDto(
            Items: events.Take(Math.Max(1, query.MaxEntries)).ToList());
        return Result<CeoStakeholderCalendarDto>.Success(dto);
    }
}
