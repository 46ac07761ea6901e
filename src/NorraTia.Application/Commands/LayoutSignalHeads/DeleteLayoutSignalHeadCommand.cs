/*
 * Marks a signal head as deleted for the caller's organization. The handler resolves the tenant
 * and loads the head only if its Id, its organization and a null DeletedAt all match. It then
 * calls the entity's Delete method and saves. Every failure path, including exceptions, returns a
 * result with Success false and a message.
 */
using CQRSHandler = NorraTia.SharedKernel.ICommandHandler<NorraTia.Application.Commands.LayoutSignalHeads.DeleteLayoutSignalHeadCommand, NorraTia.Application.Commands.LayoutSignalHeads.DeleteLayoutSignalHeadResult>;
using NorraTia.SharedKernel;
using NorraTia.Application.Common;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Commands.LayoutSignalHeads;

/// <summary>
/// Command to soft-delete a layout signal head
/// </summary>
public class DeleteLayoutSignalHeadCommand : ICommand<DeleteLayoutSignalHeadResult>
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
}

/// <summary>
/// Result of deleting a layout signal head
/// </summary>
public class DeleteLayoutSignalHeadResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handler for deleting layout signal heads
/// </summary>
public class DeleteLayoutSignalHeadCommandHandler : CQRSHandler
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<DeleteLayoutSignalHeadCommandHandler> _logger;

    public DeleteLayoutSignalHeadCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<DeleteLayoutSignalHeadCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<DeleteLayoutSignalHeadResult> HandleAsync(
        DeleteLayoutSignalHeadCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new DeleteLayoutSignalHeadResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // Requiring DeletedAt to be null means a second delete of the same Id returns "Signal
            // head not found" instead of running Delete again.
            var signalHead = await _context.LayoutSignalHeads
                .FirstOrDefaultAsync(s => s.Id == command.Id
                    && s.OrganizationId == tenantId.Value
                    && s.DeletedAt == null, cancellationToken);

            if (signalHead == null)
            {
                return new DeleteLayoutSignalHeadResult
                {
                    Success = false,
                    ErrorMessage = "Signal head not found"
                };
            }

            _logger.LogInformation("Deleting layout signal head {SignalHeadId} '{SystemName}'",
                signalHead.Id, signalHead.SystemName);

            // No Remove call is made on the context; whatever Delete changes on the tracked entity
            // is written by the SaveChangesAsync that follows.
            signalHead.Delete();
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Successfully deleted layout signal head {SignalHeadId}", signalHead.Id);

            // The result carries no Id, only the success flag.
            return new DeleteLayoutSignalHeadResult { Success = true };
        }
        catch (Exception ex)
        {
            // The log uses command.Id because signalHead may still be null when the exception
            // occurs.
            _logger.LogError(ex, "Error deleting layout signal head {SignalHeadId}", command.Id);
            return new DeleteLayoutSignalHeadResult
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
    }
}
