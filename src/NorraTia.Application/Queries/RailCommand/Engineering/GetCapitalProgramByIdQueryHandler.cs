/*
 * Answers a detail request for one program of the current tenant: it loads the program as a DTO,
 * then its milestones, and only when spend is recorded sums the layout's edge lengths to derive a
 * cost per track-mile. Each read filters by the same organization id and skips soft-deleted rows,
 * so a missing, deleted or other-tenant program comes back as a successful null rather than an
 * error. The reads run one after another on the single injected context.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Application.DTOs.RailCommand.Engineering;
using NorraTia.SharedKernel;

#nullable enable

namespace NorraTia.Application.Queries.RailCommand.Engineering;

public class GetCapitalProgramByIdQueryHandler
    : IQueryHandler<GetCapitalProgramByIdQuery, Result<CapitalProgramDetailDto?>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    /// <summary>
    /// Millimetres in one statute mile (1,609.344 m), used to turn the summed edge lengths into
    /// miles.
    /// </summary>
    private const decimal MmPerMile = 1_609_344m;

    public GetCapitalProgramByIdQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<CapitalProgramDetailDto?>> HandleAsync(
        GetCapitalProgramByIdQuery query,
        CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.GetCurrentTenantId();
        // With no tenant resolved nothing could match, so the handler returns a successful null
        // without querying.
        if (organizationId == Guid.Empty) return Result<CapitalProgramDetailDto?>.Success(null);

        var program = await _context.CapitalPrograms
            .AsNoTracking()
            .Where(p => p.OrganizationId == organizationId && p.DeletedAt == null && p.Id == query.ProgramId)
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
            .FirstOrDefaultAsync(cancellationToken);

        if (program is null) return Result<CapitalProgramDetailDto?>.Success(null);

        // Milestones repeat the organization and deletion filters instead of relying on the
        // program check above; SortOrder sets the order and PlannedDate breaks ties.
        var milestones = await _context.CapitalProgramMilestones
            .AsNoTracking()
            .Where(m => m.OrganizationId == organizationId && m.DeletedAt == null && m.ProgramId == query.ProgramId)
            .OrderBy(m => m.SortOrder)
            .ThenBy(m => m.PlannedDate)
            .Select(m => new CapitalProgramMilestoneDto
            {
                Id = m.Id,
                PublicId = m.PublicId,
                ProgramId = m.ProgramId,
                Name = m.Name,
                PlannedDate = m.PlannedDate,
                ActualDate = m.ActualDate,
                PctComplete = m.PctComplete,
                SortOrder = m.SortOrder
            })
            .ToListAsync(cancellationToken);

        // Cost per track-mile: the program spend over the mapped layout's total track length.
        // Null when the layout has no resolved length yet (or no spend recorded).
        decimal? costPerMile = null;
        if (program.SpentAmount is { } spent)
        {
            // The cast to long? makes the sum null when no edge matches, and that null becomes 0
            // miles, which leaves costPerMile null; for example, edges totalling 3,218,688 mm give
            // 2 miles, and a spend of 500,000 then gives 250,000.00.
            var miles = (await _context.LayoutGraphEdges
                .AsNoTracking()
                .Where(e => e.OrganizationId == organizationId && e.DeletedAt == null
                            && e.LayoutId == program.LayoutId && e.LengthMm != null)
                .SumAsync(e => (long?)e.LengthMm, cancellationToken) ?? 0) / MmPerMile;
            // Math.Round with two digits rounds midpoints to even by default.
            if (miles > 0) costPerMile = Math.Round(spent / miles, 2);
        }

        return Result<CapitalProgramDetailDto?>.Success(new CapitalProgramDetailDto
        {
            Program = program,
            Milestones = milestones,
            CostPerMile = costPerMile
        });
    }
}
