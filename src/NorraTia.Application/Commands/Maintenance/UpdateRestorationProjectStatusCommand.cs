/*
 * Changes a restoration project's status within the caller's organization and returns the updated
 * project as a DTO. The handler requires a non-empty tenant ID, then parses the requested status
 * ignoring case, then loads the project with its equipment and photos, matching on ID and
 * organization and skipping soft-deleted rows. If any of these checks fails, a failure Result is
 * returned before anything is saved. On success the entity's UpdateStatus is applied and saved,
 * and the project is mapped through CreateRestorationProjectCommandHandler.MapToDto and logged.
 */
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Maintenance;
using NorraTia.Domain.Enums.Maintenance;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Maintenance;

/// <summary>
/// Update the status of a restoration project.
/// </summary>
public class UpdateRestorationProjectStatusCommand : ICommand<Result<RestorationProjectDto>>
{
    /// <summary>
    /// Restoration project ID
    /// </summary>
    public Guid ProjectId { get; init; }

    /// <summary>
    /// New status (Planned, InProgress, Completed, Cancelled)
    /// </summary>
    public string Status { get; init; } = string.Empty;
}

/// <summary>
/// Handler for updating restoration project status.
/// </summary>
public class UpdateRestorationProjectStatusCommandHandler : ICommandHandler<UpdateRestorationProjectStatusCommand, Result<RestorationProjectDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<UpdateRestorationProjectStatusCommandHandler> _logger;

    public UpdateRestorationProjectStatusCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<UpdateRestorationProjectStatusCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<Result<RestorationProjectDto>> HandleAsync(
        UpdateRestorationProjectStatusCommand command,
        CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.GetCurrentTenantId();
        // An empty tenant ID ends the call here, so no project of any organization can be read or
        // changed without an organization context.
        if (organizationId == Guid.Empty)
        {
            return Result<RestorationProjectDto>.Failure(
                "No organization context available");
        }

        // Case is ignored, so "inprogress" and "InProgress" give the same value. Text that matches
        // no member fails here, before the database is queried. Numeric text such as "1" is also
        // accepted by Enum.TryParse.
        if (!Enum.TryParse<RestorationProjectStatus>(command.Status, true, out var status))
        {
            return Result<RestorationProjectDto>.Failure(
                $"Invalid restoration project status: {command.Status}");
        }

        // The equipment and photos collections are loaded with the project so they are in memory
        // when the entity is mapped after saving. A missing ID, a project from another
        // organization and a soft-deleted project all give the same not-found failure.
        var project = await _context.RestorationProjects
            .Include(p => p.Equipment)
            .Include(p => p.Photos)
            .FirstOrDefaultAsync(p =>
                p.Id == command.ProjectId &&
                p.OrganizationId == organizationId &&
                p.DeletedAt == null,
                cancellationToken);

        if (project == null)
        {
            return Result<RestorationProjectDto>.Failure(
                $"Restoration project {command.ProjectId} not found");
        }

        // Any rules about which status changes are allowed would live in UpdateStatus, since none
        // are checked in this handler.
        project.UpdateStatus(status);

        await _context.SaveChangesAsync(cancellationToken);

        var dto = CreateRestorationProjectCommandHandler.MapToDto(project);

        // The parsed enum is logged rather than the raw text, so an input of "completed" is logged
        // under its member name.
        _logger.LogInformation(
            "Updated restoration project {ProjectId} status to {Status} in organization {OrganizationId}",
            command.ProjectId,
            status,
            organizationId);

        return Result<RestorationProjectDto>.Success(dto);
    }
}
