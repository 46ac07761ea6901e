/*
 * Builds a tenant's settlement summary by reading three sets of rows through the same context, one
 * after another. It loads every undeleted interchange account where the tenant is either party and
 * turns each stored balance into a tenant-side signed position. It then totals each direction, the
 * clearing-bank net and the count over the threshold, and sorts positions by size. Finally it
 * counts open batches and pending disputes that involve the tenant on either side. A missing
 * tenant gives a successful all-zero summary, not a failure.
 */
using NorraTia.Application.Common;
using NorraTia.Domain.Constants;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.Economy;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Queries.Economy;

/// <summary>
/// One bilateral running account from the considering organization's
/// perspective. <see cref="TenantNetBalanceMicroCents"/> is signed:
/// positive = the counterparty owes us, negative = we owe them.
/// </summary>
public sealed record InterchangeAccountPositionDto(
    Guid CounterpartyOrganizationId,
    bool CounterpartyIsClearingBank,
    long TenantNetBalanceMicroCents,
    bool ExceedsClearingThreshold,
    DateTime? LastSettledAt,
    DateTime EstablishedAt);

/// <summary>
/// Portfolio rollup of a tenant's settlement position. Sums across
/// every open running account, plus the clearing-bank net. Dollar
/// aggregates are ONLY ever produced from integer micro-cents; presentation
/// layers convert at the edge.
/// </summary>
public sealed record InterchangeAccountSummaryDto(
    Guid TenantId,
    long TotalOwedToTenantMicroCents,
    long TotalTenantOwesMicroCents,
    long ClearingBankNetBalanceMicroCents,
    int AccountsExceedingThreshold,
    int OpenBatches,
    int OpenDisputes,
    IReadOnlyList<InterchangeAccountPositionDto> Positions);

public class GetInterchangeAccountSummaryQueryHandler
    : IQueryHandler<GetInterchangeAccountSummaryQuery, Result<InterchangeAccountSummaryDto>>
{
    /// <summary>
    /// This equals 50,000 cents times one million micro-cents per cent. It is the only threshold
    /// passed to each account's check.
    /// </summary>
    private const long DefaultClearingThresholdMicroCents = 50_000_000_000L; // $500

    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetInterchangeAccountSummaryQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<InterchangeAccountSummaryDto>> HandleAsync(
        GetInterchangeAccountSummaryQuery query,
        CancellationToken cancellationToken = default)
    {
        // An explicit tenant in the query wins over the ambient tenant.
        var tenantId = query.TenantId ?? _tenantService.CurrentTenantId;
        var empty = new InterchangeAccountSummaryDto(
            tenantId ?? Guid.Empty, 0, 0, 0, 0, 0, 0, Array.Empty<InterchangeAccountPositionDto>());
        // A null or Guid.Empty tenant returns the zero summary without touching the database.
        if (tenantId is null || tenantId == Guid.Empty)
            return Result<InterchangeAccountSummaryDto>.Success(empty);
        var tenant = tenantId.Value;

        // Global query filters are bypassed, so the deleted-row check and the match on either side
        // are written out here.
        var accounts = await _context.InterchangeAccounts
            .IgnoreQueryFilters()
            .Where(a => a.DeletedAt == null
                     && (a.OrganizationAId == tenant || a.OrganizationBId == tenant))
            .ToListAsync(cancellationToken);

        long owedToTenant = 0;
        long tenantOwes = 0;
        long clearingBankNet = 0;
        int exceeding = 0;
        var positions = new List<InterchangeAccountPositionDto>(accounts.Count);

        foreach (var a in accounts)
        {
            var tenantIsA = a.OrganizationAId == tenant;
            var counterpartyId = tenantIsA ? a.OrganizationBId : a.OrganizationAId;
            // The stored balance is negated when the tenant is side A. For example, a stored 300
            // with the tenant as A gives net -300, which adds 300 to tenantOwes.
            var net = tenantIsA ? -a.NetBalanceMicroCents : a.NetBalanceMicroCents;

            // Both totals hold magnitudes, and a zero balance adds to neither.
            if (net > 0) owedToTenant += net;
            else if (net < 0) tenantOwes += -net;

            var isClearingBank = SettlementSystem.IsClearingBank(counterpartyId);
            // Unlike the two totals, this keeps the sign, so opposing clearing-bank positions
            // cancel.
            if (isClearingBank) clearingBankNet += net;

            var exceeds = a.ExceedsClearingThreshold(DefaultClearingThresholdMicroCents);
            if (exceeds) exceeding++;

            positions.Add(new InterchangeAccountPositionDto(
                counterpartyId, isClearingBank, net, exceeds,
                a.LastSettledAt, a.EstablishedAt));
        }

        // Largest exposure first.
        positions = positions
            .OrderByDescending(p => Math.Abs(p.TenantNetBalanceMicroCents))
            .ToList();

        // Only Drafted, Submitted and Cleared batches count as open, whether the tenant owns the
        // batch or is its counterparty.
        var openBatches = await _context.IssSettlementBatches
            .IgnoreQueryFilters()
            .Where(b => b.DeletedAt == null
                     && (b.OrganizationId == tenant || b.CounterpartyOrganizationId == tenant)
                     && (b.BatchStatus == IssBatchStatus.Drafted
                         || b.BatchStatus == IssBatchStatus.Submitted
                         || b.BatchStatus == IssBatchStatus.Cleared))
            .CountAsync(cancellationToken);

        // Status is compared as text, so the enum name is computed before the query is built.
        var pending = SettlementDisputeStatus.Pending.ToString();
        var openDisputes = await _context.SettlementDisputes
            .IgnoreQueryFilters()
            .Where(d => d.DeletedAt == null && d.Status == pending
                     && (d.RaisedByOrganizationId == tenant || d.BatchOwnerOrganizationId == tenant))
            .CountAsync(cancellationToken);

        var summary = new InterchangeAccountSummaryDto(
            tenant,
            owedToTenant,
            tenantOwes,
            clearingBankNet,
            exceeding,
            openBatches,
            openDisputes,
            positions);

        return Result<InterchangeAccountSummaryDto>.Success(summary);
    }
}
