/*
 * Fetches one restoration project by id for the current tenant, together with its equipment and
 * photos. It maps the project through the create handler's DTO mapping, so both paths produce the
 * same output shape. The lookup is limited to the tenant's organization and to non-deleted rows. A
 * project from another organization, or a soft-deleted one, therefore returns null just like an id
 * that does not exist.
 */
namespace NorraTia.Application.Queries.Maintenance;

using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Commands.Maintenance;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Maintenance;
using NorraTia.SharedKernel;

/// <summary>
/// Query to get a single restoration project by ID.
/// </summary>
public class GetRestorationProjectByIdQuery : IQuery<RestorationProjectDto>
{
    /// <summary>
    /// Matched together with the tenant filter, so an id belonging to another organization is not
    /// found.
    /// </summary>
    public Guid ProjectId { get; init; }
}

/// <summary>
/// Handler for GetRestorationProjectByIdQuery.
/// </summary>
public class GetRestorationProjectByIdQueryHandler : IQueryHandler<GetRestorationProjectByIdQuery, RestorationProjectDto>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetRestorationProjectByIdQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<RestorationProjectDto?> HandleAsync(
        GetRestorationProjectByIdQuery query,
        CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.GetCurrentTenantId();

        // Null is returned here as for an unmatched id, so callers cannot tell the two cases
        // apart.
        if (organizationId == Guid.Empty)
        {
            return null;
        }

        var project = await _context.RestorationProjects
            .AsNoTracking()
            .Include(p => p.Equipment)
            .Include(p => p.Photos)
            .FirstOrDefaultAsync(p => p.Id == query.ProjectId &&
                                      p.OrganizationId == organizationId &&
                                      p.DeletedAt == null, cancellationToken);

        if (project == null)
        {
            return null;
        }

        // Use mapping from create handler
        return CreateRestorationProjectCommandHandler.MapToDto(project);
    }
}
