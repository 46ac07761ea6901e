/*
 * Builds the COO strategic-programs scorecard: up to six of the current tenant's capital programs,
 * highest completion first, followed by the seeded programs for the requested era. With no current
 * tenant, only the seeded programs are returned and OrganizationId becomes Guid.Empty. The final
 * constructor flag separates the two sources: false for tenant rows, true for seeded ones.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.Domain.Entities.RailCommand.Engineering;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Queries.RailCommand.Roles.Coo;

public class GetCooStrategicProgramsQueryHandler : IQueryHandler<GetCooStrategicProgramsQuery, Result<CooStrategicProgramsDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetCooStrategicProgramsQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<CooStrategicProgramsDto>> HandleAsync(GetCooStrategicProgramsQuery query, CancellationToken cancellationToken = default)
    {
        var orgId = _tenantService.CurrentTenantId;
        var era = CooEraVocabulary.ParseEra(query.EraCode);

        var programs = new List<CooProgramDto>();

        if (orgId.HasValue)
        {
            // Soft-deleted programs (DeletedAt set) are skipped. Ordering comes before Take, so
            // the database returns the six highest PctComplete values rather than an arbitrary
            // six.
            var dbPrograms = await _context.CapitalPrograms
                .AsNoTracking()
                .Where(p => p.OrganizationId == orgId.Value && p.DeletedAt == null)
                .OrderByDescending(p => p.PctComplete)
                .Select(p => new
                {
                    p.Name,
                    p.PctComplete,
                    p.Category
                })
                .Take(6) // Display top 6 scorecard programs
                .ToListAsync(cancellationToken);

            // Category is an enum, so ToString yields its member name as the category label.
            programs.AddRange(dbPrograms.Select(p => new CooProgramDto(
                p.Name,
                p.PctComplete,
                p.Category.ToString(),
                false)));
        }

        // Append the era's seeded programs after the tenant's scorecard data
        foreach (var (name, progress) in CooEraVocabulary.SeededPrograms(era))
        {
            programs.Add(new CooProgramDto(name, progress, "Initiative", true));
        }

        // A tenant with no programs still succeeds, with only the seeded entries listed.
        return Result<CooStrategicProgramsDto>.Success(new CooStrategicProgramsDto
        {
            OrganizationId = orgId ?? Guid.Empty,
            EraCode = query.EraCode,
            Programs = programs
        });
    }
}
