/*
 * Lists the current tenant's non-deleted capital programs on one layout, earliest planned start
 * first, optionally narrowed to a single status, in one query projected straight into
 * CapitalProgramDto.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Application.DTOs.RailCommand.Engineering;
using NorraTia.SharedKernel;

#nullable enable

namespace NorraTia.Application.Queries.RailCommand.Engineering;

public class GetCapitalProgramsQueryHandler
    : IQueryHandler<GetCapitalProgramsQuery, Result<IReadOnlyList<CapitalProgramDto>>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetCapitalProgramsQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<IReadOnlyList<CapitalProgramDto>>> HandleAsync(
        GetCapitalProgramsQuery query,
        CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.GetCurrentTenantId();
        // An unresolved tenant yields a successful empty list, in line with the by-id handler
        // returning success rather than failure.
        if (organizationId == Guid.Empty) return Result<IReadOnlyList<CapitalProgramDto>>.Success(Array.Empty<CapitalProgramDto>());

        var programs = await _context.CapitalPrograms
            .AsNoTracking()
            .Where(p => p.OrganizationId == organizationId
                        && p.DeletedAt == null
                        && p.LayoutId == query.LayoutId
                        && (query.Status == null || (int?)p.Status == (int?)query.Status))
            .OrderBy(p => p.PlannedStart)
            .Select(p => new CapitalProgramDto
            {
                Id = p.Id,
                PublicId = p.PublicId,
                LayoutId = p.LayoutId,
                Name = p.Name,
                Category = p.Category.ToString(),
                Status = p.Status.ToString(),
                PlannedStart = p.PlannedStart,
                PlannedEnd = p.PlannedEnd,
                ActualStart = p.ActualStart,
                ActualEnd = p.ActualEnd,
                BudgetAmount = p.BudgetAmount,
                SpentAmount = p.SpentAmount,
                PctComplete = p.PctComplete
            })
            .ToListAsync(cancellationToken);

        return Result<IReadOnlyList<CapitalProgramDto>>.Success(programs);
    }
}
