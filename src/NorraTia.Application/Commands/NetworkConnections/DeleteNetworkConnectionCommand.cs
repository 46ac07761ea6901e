/*
 * Soft-deletes a network connection that belongs to the current tenant by stamping DeletedAt and
 * DeletedBy instead of removing the row. The handler reads the tenant from ITenantService and the
 * acting user from ICurrentUserService. It looks the connection up by Id within that tenant, sets
 * the two fields and saves. Failures, including any exception, come back as
 * DeleteNetworkConnectionResult with Success = false and a message.
 */
using NorraTia.Application.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.NetworkConnections;

/// <summary>
/// Command to delete a network connection (soft delete)
/// </summary>
public class DeleteNetworkConnectionCommand : ICommand<DeleteNetworkConnectionResult>
{
    public Guid Id { get; set; }
}

/// <summary>
/// Result of deleting a network connection
/// </summary>
public class DeleteNetworkConnectionResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handler for deleting network connections
/// </summary>
public class DeleteNetworkConnectionCommandHandler : ICommandHandler<DeleteNetworkConnectionCommand, DeleteNetworkConnectionResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<DeleteNetworkConnectionCommandHandler> _logger;

    public DeleteNetworkConnectionCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ICurrentUserService currentUserService,
        ILogger<DeleteNetworkConnectionCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<DeleteNetworkConnectionResult> HandleAsync(
        DeleteNetworkConnectionCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new DeleteNetworkConnectionResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // Filtering on OrganizationId means an Id from another tenant returns "Network
            // connection not found" instead of deleting that row.
            var connection = await _context.LayoutNetworkConnections
                .FirstOrDefaultAsync(c =>
                    c.Id == command.Id &&
                    c.OrganizationId == tenantId.Value,
                    cancellationToken);

            if (connection == null)
            {
                return new DeleteNetworkConnectionResult
                {
                    Success = false,
                    ErrorMessage = "Network connection not found"
                };
            }

            // Soft delete
            connection.DeletedAt = DateTime.UtcNow;
            // Both fields are set before the single SaveChangesAsync, so the timestamp and the
            // deleting user are stored together. DeletedAt is in UTC and DeletedBy holds the user
            // id in string form.
            connection.DeletedBy = _currentUserService.UserId.ToString();

            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Soft-deleted network connection {ConnectionId} for layout {LayoutId}",
                connection.Id,
                connection.LayoutId);

            return new DeleteNetworkConnectionResult { Success = true };
        }
        catch (Exception ex)
        {
            // Logged by command Id because the connection may not have been loaded when the
            // exception occurred.
            _logger.LogError(ex, "Error deleting network connection {ConnectionId}", command.Id);
            return new DeleteNetworkConnectionResult
            {
                Success = false,
                ErrorMessage = "An error occurred while deleting the network connection"
            };
        }
    }
}
