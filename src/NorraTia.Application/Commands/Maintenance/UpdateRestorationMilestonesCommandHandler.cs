/*
 * Replaces the milestones JSON of one restoration project in the current tenant and returns the
 * refreshed project as a RestorationProjectDto. The tenant ID comes from ITenantService, and the
 * project is loaded with its Equipment and Photos. UpdateMilestones applies the new value, and the
 * mapping is shared with CreateRestorationProjectCommandHandler.MapToDto.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Maintenance;
using NorraTia.Domain.Entities.Maintenance;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Maintenance;

/// <summary>
/// Handler for updating project milestones
/// </summary>
public class UpdateRestorationMilestonesCommandHandler : ICommandHandler<UpdateRestorationMilestonesCommand, Result<RestorationProjectDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<UpdateRestorationMilestonesCommandHandler> _logger;

    public UpdateRestorationMilestonesCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<UpdateRestorationMilestonesCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<Result<RestorationProjectDto>> HandleAsync(UpdateRestorationMilestonesCommand command, CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.GetCurrentTenantId();

        // When the tenant service returns Guid.Empty, the handler returns a failure result rather
        // than throwing.
        if (organizationId == Guid.Empty)
        {
            return Result<RestorationProjectDto>.Failure("No organization context available");
        }

        var project = await _context.RestorationProjects
            .Include(p => p.Equipment)
            .Include(p => p.Photos)
            .FirstOrDefaultAsync(p => p.Id == command.ProjectId && p.OrganizationId == organizationId && p.DeletedAt == null, cancellationToken);

        // Soft-deleted projects (those with DeletedAt set) and projects of other organizations
        // fail the filter and produce this not-found message.
        if (project == null)
        {
            return Result<RestorationProjectDto>.Failure($"Restoration project {command.ProjectId} not found");
        }

        // The JSON is passed on as given, including null, and this handler does not parse it. No
        // try block surrounds the save below, so database exceptions propagate to the caller.
        project.UpdateMilestones(command.MilestonesJson);

        await _context.SaveChangesAsync(cancellationToken);

        var dto = CreateRestorationProjectCommandHandler.MapToDto(project);

        _logger.LogInformation("Updated milestones for restoration project {ProjectId} in organization {OrganizationId}", command.ProjectId, organizationId);

        return Result<RestorationProjectDto>.Success(dto);
    }
}
