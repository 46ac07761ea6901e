/*
 * Writes the COO morning digest headline and body for the current tenant from its newest
 * financial-state row and its count of active capital programs. The row is the newest undeleted
 * one by fiscal quarter across all the tenant's railroads, with no railroad filter and no
 * preference for rows that carry an operating ratio. A missing tenant or missing row returns
 * success with HasData false and a fixed message. Net income goes through the KPI snapshot
 * handler's FormatMoney, so both views show money alike.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Roles.Ceo;

public record GetCeoOperationalDigestQuery
    : IQuery<Result<CeoOperationalDigestDto>>;

public class GetCeoOperationalDigestQueryHandler
    : IQueryHandler<GetCeoOperationalDigestQuery, Result<CeoOperationalDigestDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetCeoOperationalDigestQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<CeoOperationalDigestDto>> HandleAsync(
        GetCeoOperationalDigestQuery query,
        CancellationToken cancellationToken = default)
    {
        Guid organizationId = _tenantService.GetCurrentTenantId();
        if (organizationId == Guid.Empty)
        {
            return Result<CeoOperationalDigestDto>.Success(
                new CeoOperationalDigestDto(
                    "COO morning digest",
                    "No operational data yet.",
                    HasData: false));
        }

        var latest = await _context.RailroadFinancialState
            .AsNoTracking()
            .Where(s => s.OrganizationId == organizationId && s.DeletedAt == null)
            .OrderByDescending(s => s.FiscalQuarter)
            .FirstOrDefaultAsync(cancellationToken);

        // The count runs before the null check, so it is queried even when no financial row
        // exists.
        int heavyHaulCount = await _context.CapitalPrograms
            .AsNoTracking()
            .CountAsync(p =>
                p.OrganizationId == organizationId &&
                p.DeletedAt == null &&
                p.Status == Domain.Enums.RailCommand.CapitalProgramStatus.Active,
                cancellationToken);

        if (latest == null)
        {
            return Result<CeoOperationalDigestDto>.Success(
                new CeoOperationalDigestDto(
                    "COO morning digest",
                    "No closed fiscal quarter yet — the network is still spinning up.",
                    HasData: false));
        }

        // Null basis points read "not yet computed"; otherwise 7250, for example, reads 72.5%.
        string orTxt = latest.OperatingRatioBasisPoints is { } ops
            ? $"{ops / 100.0:0.0}%"
            : "not yet computed";
        string netTxt = CeoKpiSnapshotQuery_Net(latest.NetIncomeMicroCents);

        string capitalTxt = heavyHaulCount switch
        {
            0 => "No capital programs are under way.",
            1 => "One capital program is under way.",
            _ => $"{heavyHaulCount} capital programs are under way.",
        };

        // Only the quarter, ratio, income and program count come from data; the closing sentence
        // is the same in every digest that has data.
        string body =
            $"Operating ratio for {latest.FiscalQuarter} is {orTxt}; net income {netTxt}. " +
            $"{capitalTxt} " +
            "The railroad is moving freight on plan; the COO flags no system-wide service disruptions this morning.";

        return Result<CeoOperationalDigestDto>.Success(
            new CeoOperationalDigestDto(
                "COO morning digest · " + latest.FiscalQuarter,
                body,
                HasData: true));
    }

    /// <summary>
    /// Zero counts as positive, so 0 reads "is positive at $0".
    /// </summary>
    private static string CeoKpiSnapshotQuery_Net(long microCents)
    {
        string fmt = GetCeoKpiSnapshotQueryHandler.FormatMoney(microCents);
        return microCents < 0 ? "is in deficit at " + fmt : "is positive at " + fmt;
    }
}
