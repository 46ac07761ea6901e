/*
 * Returns the current tenant's restoration projects that are not soft-deleted, newest first, with
 * equipment and photos loaded. Equipment and status filters can narrow the list. Entities are
 * loaded and then mapped in memory with the create handler's MapToDto, so list and create
 * responses share one shape.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Commands.Maintenance;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Maintenance;
using NorraTia.Domain.Enums.Maintenance;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Maintenance;

public class ListRestorationProjectsQueryHandler : IQueryHandler<ListRestorationProjectsQuery, List<RestorationProjectDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public ListRestorationProjectsQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<List<RestorationProjectDto>> HandleAsync(ListRestorationProjectsQuery query, CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.GetCurrentTenantId();
        // A missing tenant gives an empty list.
        if (organizationId == Guid.Empty)
        {
            return new List<RestorationProjectDto>();
        }

        var dbQuery = _context.RestorationProjects
            .AsNoTracking()
            .Include(p => p.Equipment)
            .Include(p => p.Photos)
            .Where(p => p.OrganizationId == organizationId && p.DeletedAt == null);

        if (query.EquipmentId.HasValue)
        {
            dbQuery = dbQuery.Where(p => p.EquipmentId == query.EquipmentId.Value);
        }

        if (!string.IsNullOrEmpty(query.Status))
        {
            // Parsing ignores case. A status that does not parse adds no filter, so "bogus"
            // returns projects of every status.
            if (Enum.TryParse<RestorationProjectStatus>(query.Status, true, out var status))
            {
                dbQuery = dbQuery.Where(p => p.Status == status);
            }
        }

        var projects = await dbQuery
            .OrderByDescending(p => p.CreatedAt)
            .ToListAsync(cancellationToken);

        // Mapping runs after ToListAsync because MapToDto is an ordinary method call, not part of
        // the query.
        return projects.Select(CreateRestorationProjectCommandHandler.MapToDto).ToList();
    }
}
