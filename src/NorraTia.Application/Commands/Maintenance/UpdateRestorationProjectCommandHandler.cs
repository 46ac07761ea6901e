/*
 * Overwrites the details, timeline, budget figures and progress notes of one restoration project
 * in the current tenant. It then returns the project mapped by
 * CreateRestorationProjectCommandHandler.MapToDto. The tenant check and project lookup match the
 * milestones handler, and soft-deleted projects are excluded.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Maintenance;
using NorraTia.Domain.Entities.Maintenance;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Maintenance;

/// <summary>
/// Handler for updating restoration projects
/// </summary>
public class UpdateRestorationProjectCommandHandler : ICommandHandler<UpdateRestorationProjectCommand, Result<RestorationProjectDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<UpdateRestorationProjectCommandHandler> _logger;

    public UpdateRestorationProjectCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<UpdateRestorationProjectCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<Result<RestorationProjectDto>> HandleAsync(UpdateRestorationProjectCommand command, CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.GetCurrentTenantId();

        if (organizationId == Guid.Empty)
        {
            return Result<RestorationProjectDto>.Failure("No organization context available");
        }

        // Equipment and Photos are eagerly loaded so those navigation collections are populated
        // when the project is mapped to the DTO after saving.
        var project = await _context.RestorationProjects
            .Include(p => p.Equipment)
            .Include(p => p.Photos)
            .FirstOrDefaultAsync(p => p.Id == command.ProjectId && p.OrganizationId == organizationId && p.DeletedAt == null, cancellationToken);

        if (project == null)
        {
            return Result<RestorationProjectDto>.Failure($"Restoration project {command.ProjectId} not found");
        }

        // Every value is copied from the command. Properties a caller leaves unset therefore reach
        // the entity as their defaults, such as empty strings or zero costs, rather than keeping
        // their stored values.
        project.UpdateDetails(command.ProjectName, command.Description, command.ScopeOfWork);
        project.UpdateTimeline(command.StartDate, command.EstimatedCompletionDate);
        project.UpdateBudget(command.EstimatedCost, command.ActualCost, command.DonationsReceived, command.GrantsReceived);
        project.UpdateProgressNotes(command.ProgressNotes);

        // This one call persists the four domain updates above together. There is no catch here,
        // so a failed save propagates to the caller.
        await _context.SaveChangesAsync(cancellationToken);

        var dto = CreateRestorationProjectCommandHandler.MapToDto(project);

        _logger.LogInformation("Updated restoration project {ProjectId} in organization {OrganizationId}", command.ProjectId, organizationId);

        return Result<RestorationProjectDto>.Success(dto);
    }
}
