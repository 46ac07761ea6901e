/*
 * Builds a settlement rollup for the current tenant organization. It loads the interchange
 * accounts where the organization is either party, the filed disputes it is part of, and its
 * non-deleted settlement line items. It then turns each account into a per-counterparty row and
 * adds the sign-adjusted balances into one net figure. When no tenant is resolved, a zeroed rollup
 * is returned and no query runs.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.Economy;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Roles.Cfo;

public class GetCfoSettlementRollupQueryHandler : IQueryHandler<GetCfoSettlementRollupQuery, Result<CfoSettlementRollupDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetCfoSettlementRollupQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<CfoSettlementRollupDto>> HandleAsync(
        GetCfoSettlementRollupQuery query,
        CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.GetCurrentTenantId();
        // An empty tenant id gives a successful all-zero result, not a failure, so callers always
        // receive a DTO.
        if (organizationId == Guid.Empty)
            return Result<CfoSettlementRollupDto>.Success(
                new CfoSettlementRollupDto(0, 0, 0, 0, Array.Empty<CfoSettlementCounterpartyDto>()));

        // 1. Net balance across InterchangeAccounts where we are either side.
        var accounts = await _context.InterchangeAccounts
            .IgnoreQueryFilters()
            .AsNoTracking()
            .Where(a => a.OrganizationAId == organizationId || a.OrganizationBId == organizationId)
            .Select(a => new { a.OrganizationAId, a.OrganizationBId, a.NetBalanceMicroCents })
            .ToListAsync(cancellationToken);

        // 2. Counterparty set = orgs appearing in filed SettlementDisputes.
        var disputed = await _context.SettlementDisputes
            .AsNoTracking()
            .Where(d => (d.BatchOwnerOrganizationId == organizationId || d.RaisedByOrganizationId == organizationId)
                        && d.Status == SettlementDisputeStatus.Filed.ToString())
            .Select(d => new { d.BatchOwnerOrganizationId, d.RaisedByOrganizationId })
            .ToListAsync(cancellationToken);

        // 3. Net total and count of non-deleted settlement line items.
        var varianceMicroCents = await _context.IssSettlementLineItems
            .AsNoTracking()
            .Where(li => li.OrganizationId == organizationId && li.DeletedAt == null)
            .SumAsync(li => (long?)li.NetAmountMicroCents, cancellationToken) ?? 0L;

        // Uses the same filter as the sum above, so this count covers exactly the items that were
        // summed.
        var openAnomalies = await _context.IssSettlementLineItems
            .AsNoTracking()
            .CountAsync(li => li.OrganizationId == organizationId && li.DeletedAt == null, cancellationToken);

        var counterparties = new List<CfoSettlementCounterpartyDto>();
        long variance = 0;
        foreach (var acc in accounts)
        {
            // The counterparty is whichever side of the pair is not us.
            var counterpartyId = acc.OrganizationAId == organizationId ? acc.OrganizationBId : acc.OrganizationAId;
            // Invert the balance when we are side A.
            var netAmount = acc.OrganizationAId == organizationId ? -acc.NetBalanceMicroCents : acc.NetBalanceMicroCents;
            // Example: we are side A with a balance of 500, giving -500, and side B with a balance
            // of 300, giving +300. The variance is then -200.
            variance += netAmount;

            // A dispute counts toward this row if the counterparty owns the batch or raised the
            // dispute. A counterparty with several accounts gets the same disputes counted on each
            // row.
            var disputeCount = disputed.Count(d => d.BatchOwnerOrganizationId == counterpartyId ||
                                                   d.RaisedByOrganizationId == counterpartyId);
            // A zero balance is labelled "Owed to us".
            counterparties.Add(new CfoSettlementCounterpartyDto(
                counterpartyId,
                netAmount,
                disputeCount,
                netAmount >= 0 ? "Owed to us" : "We owe"));
        }

        // Rows are sorted by absolute balance, so the largest exposures come first in either
        // direction. The dispute total includes filed disputes with organizations that have no
        // account.
        return Result<CfoSettlementRollupDto>.Success(
            new CfoSettlementRollupDto(
                variance,
                varianceMicroCents,
                disputed.Count,
                openAnomalies,
                counterparties.OrderByDescending(c => Math.Abs(c.NetBalanceMicroCents)).ToList()));
    }
}
