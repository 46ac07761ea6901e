/*
 * Lists the current tenant's capital programs that are neither soft-deleted nor in Planned status,
 * largest budget first, and returns them with budget and spent totals. When no tenant is resolved,
 * it returns a successful result with zero totals and an empty list instead of querying.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;

namespace NorraTia.Application.Queries.RailCommand.Roles.Cfo;

/// <summary>
/// CFO <c>/finance/capital</c> — non-planned capital programs with budget/spent totals.
/// </summary>
public class GetCfoCapitalPlanQueryHandler : NorraTia.SharedKernel.IQueryHandler<GetCfoCapitalPlanQuery, Result<CfoCapitalPlanDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetCfoCapitalPlanQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<CfoCapitalPlanDto>> HandleAsync(GetCfoCapitalPlanQuery query, CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.GetCurrentTenantId();
        if (organizationId == Guid.Empty)
        {
            return Result<CfoCapitalPlanDto>.Success(new CfoCapitalPlanDto(0m, 0m, Array.Empty<CfoCapitalLineDto>()));
        }

        var lines = await _context.CapitalPrograms
            .AsNoTracking()
            .Where(p => p.OrganizationId == organizationId && p.DeletedAt == null && p.Status != Domain.Enums.RailCommand.CapitalProgramStatus.Planned)
            .OrderByDescending(p => p.BudgetAmount)
            .Select(p => new CfoCapitalLineDto(
                p.Id,
                p.Name,
                p.Category.ToString(),
                p.Status.ToString(),
                p.BudgetAmount ?? 0m,
                p.SpentAmount ?? 0m,
                p.PctComplete))
            .ToListAsync(cancellationToken);

        var planBudget = lines.Sum(r => r.BudgetAmount);
        var planSpent = lines.Sum(r => r.SpentAmount);
        return Result<CfoCapitalPlanDto>.Success(new CfoCapitalPlanDto(planBudget, planSpent, lines));
    }
}
