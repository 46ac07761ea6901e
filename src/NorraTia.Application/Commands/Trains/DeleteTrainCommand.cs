/*
 * Soft-deletes a train within the caller's organization. The handler reads the current tenant id,
 * loads the matching train that is not yet deleted, stamps its DeletedAt with the current UTC time
 * and saves. A missing tenant, a missing train or any thrown exception comes back as a result with
 * Success false and a message, never as an exception.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Trains;

/// <summary>
/// Command to soft-delete a train.
/// </summary>
public class DeleteTrainCommand : ICommand<DeleteTrainResult>
{
    /// <summary>
    /// Id of the train to delete. It must belong to the current organization and not be deleted
    /// already, or the handler reports not found.
    /// </summary>
    public Guid Id { get; set; }
}

/// <summary>
/// Result of the delete train operation.
/// </summary>
public class DeleteTrainResult
{
    public bool Success { get; set; }
    /// <summary>
    /// Set only when Success is false. It is null on success.
    /// </summary>
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handler for DeleteTrainCommand.
/// </summary>
public class DeleteTrainCommandHandler : ICommandHandler<DeleteTrainCommand, DeleteTrainResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<DeleteTrainCommandHandler> _logger;

    public DeleteTrainCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<DeleteTrainCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<DeleteTrainResult> HandleAsync(DeleteTrainCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            // A null tenant id means there is no organization context, so the handler returns
            // before running any query.
            var tenantId = _tenantService.CurrentTenantId;

            if (tenantId == null)
            {
                return new DeleteTrainResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // The OrganizationId filter stops one tenant from deleting another's train. The
            // DeletedAt == null filter makes a second delete of the same Id report not found
            // instead of overwriting the first timestamp.
            var train = await _context.Trains
                .Where(t => t.Id == command.Id && t.OrganizationId == tenantId.Value && t.DeletedAt == null)
                .FirstOrDefaultAsync(cancellationToken);

            if (train == null)
            {
                // A train in another organization and a train that does not exist get the same
                // message.
                return new DeleteTrainResult
                {
                    Success = false,
                    ErrorMessage = "Train not found or access denied"
                };
            }

            _logger.LogInformation(
                "Soft deleting train {TrainId} for organization {OrganizationId}",
                command.Id, tenantId.Value);

            // The row stays in the table; only DeletedAt is set, in UTC, and the save below
            // persists it.
            train.DeletedAt = DateTime.UtcNow;
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Successfully deleted train {TrainId} for organization {OrganizationId}",
                command.Id, tenantId.Value);

            return new DeleteTrainResult { Success = true };
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation through the token, is logged and turned into a
            // generic failure result.
            _logger.LogError(ex, "Error deleting train {TrainId}", command.Id);
            return new DeleteTrainResult
            {
                Success = false,
                ErrorMessage = "An error occurred while deleting the train"
            };
        }
    }
}
