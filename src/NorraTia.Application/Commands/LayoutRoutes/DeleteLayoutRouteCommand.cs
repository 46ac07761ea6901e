/*
 * Deletes a layout route of the current organization by calling the entity's Delete method and
 * saving. The route is looked up by Id, tenant and a null DeletedAt. An unknown Id, a route of
 * another organization, or one with DeletedAt already set all end in the same "Route not found"
 * failure. Failures and exceptions come back in the result instead of being thrown.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.LayoutRoutes;

public class DeleteLayoutRouteCommand : ICommand<DeleteLayoutRouteResult>
{
    public Guid Id { get; set; }
    /// <summary>
    /// Not read by the handler; the tenant service decides the organization.
    /// </summary>
    public Guid OrganizationId { get; set; }
}

public class DeleteLayoutRouteResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

public class DeleteLayoutRouteCommandHandler : ICommandHandler<DeleteLayoutRouteCommand, DeleteLayoutRouteResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly Microsoft.Extensions.Logging.ILogger<DeleteLayoutRouteCommandHandler> _logger;

    public DeleteLayoutRouteCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        Microsoft.Extensions.Logging.ILogger<DeleteLayoutRouteCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<DeleteLayoutRouteResult> HandleAsync(DeleteLayoutRouteCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new DeleteLayoutRouteResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // Filtering on OrganizationId keeps one organization from reaching another's routes,
            // and rows with DeletedAt set are treated as absent.
            var route = await _context.LayoutRoutes
                .FirstOrDefaultAsync(r =>
                    r.Id == command.Id &&
                    r.OrganizationId == tenantId.Value &&
                    r.DeletedAt == null, cancellationToken);

            if (route == null)
            {
                return new DeleteLayoutRouteResult
                {
                    Success = false,
                    ErrorMessage = "Route not found"
                };
            }

            _logger.LogInformation(
                "Deleting layout route {RouteId} '{SystemName}'",
                route.Id, route.SystemName);

            // Delete changes the loaded entity; the change is written only by the SaveChangesAsync
            // that follows.
            route.Delete();

            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Successfully deleted layout route {RouteId}",
                route.Id);

            return new DeleteLayoutRouteResult
            {
                Success = true
            };
        }
        catch (Exception ex)
        {
            // Logs command.Id rather than the route's name, since the exception may come before
            // the route was loaded.
            _logger.LogError(ex,
                "Error deleting layout route {RouteId}",
                command.Id);

            return new DeleteLayoutRouteResult
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
    }
}
