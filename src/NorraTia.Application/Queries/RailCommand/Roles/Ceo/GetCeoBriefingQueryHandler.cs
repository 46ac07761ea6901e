/*
 * Builds the executive briefing for the current tenant from live data: up to three active capital
 * programmes (largest budget first) and up to two open settlement disputes (newest first) become
 * brief items. One fixed strategic-review item is then appended. The combined list is sorted by
 * severity and cut to the requested count. Both queries are read-only and scoped to the tenant id
 * resolved at the start.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.Domain.Entities.Economy;
using NorraTia.Domain.Entities.RailCommand.Engineering;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Roles.Ceo;

/// <summary>
/// Role-aware briefing for the Executive Commander: the items that shape the
/// group's direction, escalations and strategic priorities — each with a Decide
/// lane. Derived from live data, empty-safe (no escalations → a neutral brief).
/// </summary>

public class GetCeoBriefingQueryHandler : IQueryHandler<GetCeoBriefingQuery, Result<CeoBriefingDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetCeoBriefingQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<CeoBriefingDto>> HandleAsync(
        GetCeoBriefingQuery query, CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.GetCurrentTenantId();
        // An unresolved tenant returns a briefing with no items at all, not even the standing
        // strategic item, and no query is run.
        if (organizationId == Guid.Empty)
            return Result<CeoBriefingDto>.Success(new CeoBriefingDto([]));

        // Items are added in a fixed order (capital, then disputes, then the standing item). The
        // stable severity sort keeps that order among items of equal severity.
        var items = new List<CeoBriefItemDto>();

        // Capital programmes — awaiting approval (Planned), approved or in flight
        // (InProgress) are the portfolio-level decisions only the executive can call.
        var capital = await _context.CapitalPrograms.AsNoTracking()
            .Where(p => p.OrganizationId == organizationId &&
                        p.DeletedAt == null &&
                        (p.Status == CapitalProgramStatus.Planned ||
                         p.Status == CapitalProgramStatus.Approved ||
                         p.Status == CapitalProgramStatus.InProgress))
            .OrderByDescending(p => p.BudgetAmount)
            .Take(3)
            .Select(p => new { p.Id, p.Name, p.Status, p.BudgetAmount, p.PctComplete })
            .ToListAsync(cancellationToken);

        foreach (var p in capital)
        {
            // Only Planned programmes are marked Urgent with "needs approval". Approved and
            // InProgress both get Attention and "in progress". A null budget is shown as zero in
            // whole currency units.
            items.Add(new CeoBriefItemDto(
                p.Id,
                Tag: "Capital",
                Title: p.Name,
                Body: $"Capital program · {p.Status} · {(p.BudgetAmount ?? 0):C0} budget · {p.PctComplete}% complete.",
                TimeLabel: p.Status == CapitalProgramStatus.Planned ? "needs approval" : "in progress",
                Severity: p.Status == CapitalProgramStatus.Planned ? CeoBriefSeverity.Urgent : CeoBriefSeverity.Attention));
        }

        // Settlement disputes — the group's escalations, always urgent for a CEO.
        var disputes = await _context.SettlementDisputes.AsNoTracking()
            .Where(d => (d.BatchOwnerOrganizationId == organizationId ||
                         d.RaisedByOrganizationId == organizationId) &&
                        d.Status == SettlementDisputeStatus.Open.ToString())
            .OrderByDescending(d => d.RaisedAt)
            .Take(2)
            .Select(d => new { d.Id, d.Reason, d.RaisedAt })
            .ToListAsync(cancellationToken);

        // A dispute is included whether this organization owns the batch or raised the dispute.
        // Every one of them is marked Urgent and dated by when it was raised.
        foreach (var d in disputes)
        {
            items.Add(new CeoBriefItemDto(
                d.Id,
                Tag: "Escalation",
                Title: "Settlement dispute pending",
                Body: $"A counterparty settlement dispute is open: {d.Reason}. Awaiting resolution.",
                TimeLabel: $"raised {d.RaisedAt:MMM d}",
                Severity: CeoBriefSeverity.Urgent));
        }

        // Standing strategic items an executive always sets direction on.
        items.Add(new CeoBriefItemDto(
            Guid.Empty,
            Tag: "Brief",
            Title: "Strategic priority review",
            Body: "Quarterly strategic-priority review with the executive team. Set guidance and lock the next milestone.",
            TimeLabel: "this quarter",
            Severity: CeoBriefSeverity.Info,
            IsGeneric: true));

        // Math.Max keeps at least one item even when MaxItems is zero or negative. For example,
        // with MaxItems 3, three programmes, two disputes and the standing item give six
        // candidates, and only the first three after sorting are returned.
        var briefing = new CeoBriefingDto(
            items.OrderByDescending(i => i.Severity).Take(Math.Max(1, query.MaxItems)).ToList());

        return Result<CeoBriefingDto>.Success(briefing);
    }
}
