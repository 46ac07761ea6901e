/*
 * Produces the CEO strategic-initiatives list for the current tenant. It takes up to five
 * non-archived, non-deleted capital programs, highest percent complete first, followed by three
 * fixed operating initiatives. Capital rows are marked exact and carry their status name as the
 * note. The fixed rows are hard-coded estimates marked approximate. With no tenant the result is
 * an empty success rather than a failure.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Roles.Ceo;

/// <summary>
/// CEO "Strategic Initiatives" tile. Surfaces the top of the seeded capital program as
/// initiatives, followed by era-seeded operating-program estimates.
/// </summary>
public record GetCeoStrategicInitiativesQuery : IQuery<Result<CeoStrategicInitiativesDto>>;

public class GetCeoStrategicInitiativesQueryHandler : IQueryHandler<GetCeoStrategicInitiativesQuery, Result<CeoStrategicInitiativesDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetCeoStrategicInitiativesQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<CeoStrategicInitiativesDto>> HandleAsync(GetCeoStrategicInitiativesQuery query, CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.GetCurrentTenantId();
        // Returning early also drops the fixed estimates. A resolved tenant with zero capital rows
        // still gets those three items.
        if (organizationId == Guid.Empty)
        {
            return Result<CeoStrategicInitiativesDto>.Success(new CeoStrategicInitiativesDto(Array.Empty<CeoInitiativeDto>()));
        }

        var initiatives = new List<CeoInitiativeDto>();

        // Headline capital-portfolio initiatives — real seeded/live rows, active only.
        var capital = await _context.CapitalPrograms
            .AsNoTracking()
            .Where(p => p.OrganizationId == organizationId && p.DeletedAt == null && p.Status != NorraTia.Domain.Enums.RailCommand.CapitalProgramStatus.Archived)
            .OrderByDescending(p => p.PctComplete)
            .Take(5)
            .Select(p => new { p.Name, p.Category, p.PctComplete, p.Status })
            .ToListAsync(cancellationToken);

        // The query order is kept, so the most complete program comes first, and PctComplete
        // passes through unchanged.
        foreach (var p in capital)
        {
            initiatives.Add(new CeoInitiativeDto(
                Name: p.Name,
                Category: "Capital",
                PercentComplete: p.PctComplete,
                Note: p.Status.ToString(),
                IsApprox: false));
        }

        // Era-seeded operating-program initiatives that are not capital assets — modelled.
        initiatives.Add(new CeoInitiativeDto(
            Name: "Precision scheduled railroading",
            Category: "Operations",
            PercentComplete: 45,
            Note: "era-seeded estimate",
            IsApprox: true));
        // The fixed entries are appended in the order Operations, Labor, M&A, whatever the capital
        // count. A tenant with five capital programs gets eight items.
        initiatives.Add(new CeoInitiativeDto(
            Name: "Network labor agreement",
            Category: "Labor",
            PercentComplete: 30,
            Note: "era-seeded estimate",
            IsApprox: true));
        initiatives.Add(new CeoInitiativeDto(
            Name: "Merger / interchange exploration",
            Category: "M&A",
            PercentComplete: 15,
            Note: "era-seeded estimate",
            IsApprox: true));

        // No further cap applies to the list beyond the five capital rows taken above.
        return Result<CeoStrategicInitiativesDto>.Success(new CeoStrategicInitiativesDto(initiatives));
    }
}
