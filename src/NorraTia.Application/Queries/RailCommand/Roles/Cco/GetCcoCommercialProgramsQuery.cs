/*
 * Builds the commercial programs list for the current tenant, always returning success. When a
 * tenant is set, up to four of its capital programs that are not soft-deleted are read, highest
 * completion first. The era's seeded programs are then appended after them. With no tenant, the
 * list holds only the seeded programs and the organization id is Guid.Empty.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Queries.RailCommand.Roles.Cco;

/// <summary>
/// Retrieves CCO Commercial capital programs for the current tenant.
/// </summary>
public record GetCcoCommercialProgramsQuery : IQuery<Result<CcoCommercialProgramsDto>>
{
    public string EraCode { get; init; } = string.Empty;
}

/// <summary>
/// Tenant-bound commercial program read, followed by the era's seeded pipeline programs.
/// </summary>
public class GetCcoCommercialProgramsQueryHandler
    : IQueryHandler<GetCcoCommercialProgramsQuery, Result<CcoCommercialProgramsDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetCcoCommercialProgramsQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<CcoCommercialProgramsDto>> HandleAsync(
        GetCcoCommercialProgramsQuery query,
        CancellationToken cancellationToken = default)
    {
        var orgId = _tenantService.CurrentTenantId;
        var era = CcoEraVocabulary.ParseEra(query.EraCode);

        var programs = new List<CcoProgramDto>();

        if (orgId.HasValue)
        {
            // The read is untracked and sorted before Take(4), so the result is the four most
            // complete programs. Only the three columns the DTO needs are fetched.
            var liveRows = await _context.CapitalPrograms
                .AsNoTracking()
                .Where(p => p.OrganizationId == orgId.Value && p.DeletedAt == null)
                .OrderByDescending(p => p.PctComplete)
                .Select(p => new { p.Name, p.PctComplete, p.Category })
                .Take(4)
                .ToListAsync(cancellationToken);

            // Category is turned into its enum name. The false flag here, against true for the
            // seeded rows below, keeps live rows apart from seeded ones.
            programs.AddRange(liveRows.Select(p => new CcoProgramDto(p.Name, p.PctComplete, p.Category.ToString(), false)));
        }

        // Seeded rows are added whether or not a tenant is set, and always after any live rows.
        foreach (var (name, pct) in CcoEraVocabulary.SeededPrograms(era))
        {
            programs.Add(new CcoProgramDto(name, pct, "Pipeline", true));
        }

        var result = new CcoCommercialProgramsDto
        {
            OrganizationId = orgId ?? Guid.Empty,
            EraCode = query.EraCode,
            Programs = programs
        };

        return Result<CcoCommercialProgramsDto>.Success(result);
    }
}
