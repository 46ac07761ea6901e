/*
 * Builds the current tenant's treasury briefing from two queries: up to three open settlement
 * disputes the organization owns or raised, newest first, and up to three planned, undeleted
 * capital programs with the largest budgets. Both become brief items, which are merged, ranked by
 * severity and cut to MaxItems. With no tenant resolved, an empty briefing is returned.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.SharedKernel;
using NorraTia.Domain.Entities.Economy;
using NorraTia.Domain.Entities.RailCommand.Engineering;

namespace NorraTia.Application.Queries.RailCommand.Roles.Cfo;

/// <summary>
/// The CFO's "what should I decide today?" treasury briefing. Built purely
/// from existing data — settlement disputes (money frozen in a clearing
/// bank) and capital programs needing funding.
/// </summary>
public record GetCfoTreasuryBriefingQuery : IQuery<Result<CfoTreasuryBriefingDto>>
{
    /// <summary>
    /// The handler raises values below 1 to 1. With at most six candidates, values above six change
    /// nothing.
    /// </summary>
    public int MaxItems { get; init; } = 6;
}

public class GetCfoTreasuryBriefingQueryHandler
    : IQueryHandler<GetCfoTreasuryBriefingQuery, Result<CfoTreasuryBriefingDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetCfoTreasuryBriefingQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<CfoTreasuryBriefingDto>> HandleAsync(
        GetCfoTreasuryBriefingQuery query, CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.GetCurrentTenantId();
        // A missing tenant yields an empty success rather than a failure, so callers always get a
        // briefing.
        if (organizationId == Guid.Empty)
        {
            return Result<CfoTreasuryBriefingDto>.Success(
                new CfoTreasuryBriefingDto(Array.Empty<CfoBriefItemDto>()));
        }

        var items = new List<CfoBriefItemDto>();

        // 1. Disputed settlements — money is frozen.
        var disputes = await _context.SettlementDisputes
            .AsNoTracking()
            .Where(d => d.BatchOwnerOrganizationId == organizationId
                        || d.RaisedByOrganizationId == organizationId)
            .Where(d => d.Status == SettlementDisputeStatus.Open.ToString())
            .OrderByDescending(d => d.RaisedAt)
            .Take(3)
            .Select(d => new { d.Id, d.Reason, d.RaisedAt })
            .ToListAsync(cancellationToken);

        // Every dispute becomes an Urgent item; its hint shows the raise date as abbreviated month
        // and day.
        foreach (var d in disputes)
        {
            items.Add(new CfoBriefItemDto(
                d.Id, "Settlement", "Settlement dispute pending",
                $"Open clearing-bank dispute: {d.Reason}. Decide whether to accept, reject, or hold.",
                $"raised {d.RaisedAt:MMM d}", CfoBriefSeverity.Urgent));
        }

        // 2. Capital programs needing financing.
        var programs = await _context.CapitalPrograms
            .AsNoTracking()
            .Where(p => p.OrganizationId == organizationId && p.DeletedAt == null && p.Status == Domain.Enums.RailCommand.CapitalProgramStatus.Planned)
            .OrderByDescending(p => p.BudgetAmount)
            .Take(3)
            .Select(p => new { p.Id, p.Name, p.BudgetAmount })
            .ToListAsync(cancellationToken);

        foreach (var p in programs)
        {
            items.Add(new CfoBriefItemDto(
                p.Id, "Bond", p.Name,
                $"Capital program needs financing: {p.BudgetAmount.GetValueOrDefault():C0}. Authorize the issuance or defer the capex.",
                "needs financing", CfoBriefSeverity.Action));
        }

        return Result<CfoTreasuryBriefingDto>.Success(
            new CfoTreasuryBriefingDto(items.OrderByDescending(i => (int)i.Severity).Take(Math.Max(1, query.MaxItems)).ToList()));
    }
}
