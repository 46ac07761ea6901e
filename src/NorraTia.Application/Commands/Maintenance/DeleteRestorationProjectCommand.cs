/*
 * Soft-deletes a restoration project for the current tenant by setting DeletedAt and saving. The
 * handler resolves the organization from the tenant service and looks up a project that matches
 * the Id and that organization and is not already deleted. It returns a failure Result for a
 * missing tenant or no match. Exceptions from the query or the save are not caught and propagate
 * to the caller.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Maintenance;

/// <summary>
/// Command to soft-delete a restoration project.
/// </summary>
public class DeleteRestorationProjectCommand : ICommand<Result<bool>>
{
    public Guid ProjectId { get; init; }
}

/// <summary>
/// Handler for DeleteRestorationProjectCommand.
/// </summary>
public class DeleteRestorationProjectCommandHandler : ICommandHandler<DeleteRestorationProjectCommand, Result<bool>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<DeleteRestorationProjectCommandHandler> _logger;

    public DeleteRestorationProjectCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<DeleteRestorationProjectCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<Result<bool>> HandleAsync(DeleteRestorationProjectCommand command, CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.GetCurrentTenantId();

        // An empty Guid from the tenant service is treated as no organization, so no query is run.
        if (organizationId == Guid.Empty)
        {
            return Result<bool>.Failure("No organization context available");
        }

        // Because the filter requires DeletedAt == null, deleting the same project twice returns
        // the not-found failure the second time.
        var project = await _context.RestorationProjects
            .FirstOrDefaultAsync(p => p.Id == command.ProjectId && p.OrganizationId == organizationId && p.DeletedAt == null, cancellationToken);

        if (project == null)
        {
            return Result<bool>.Failure($"Restoration project {command.ProjectId} not found");
        }

        project.DeletedAt = DateTime.UtcNow;

        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Soft deleted restoration project {ProjectId} in organization {OrganizationId}",
            command.ProjectId, organizationId);

        return Result<bool>.Success(true);
    }
}
