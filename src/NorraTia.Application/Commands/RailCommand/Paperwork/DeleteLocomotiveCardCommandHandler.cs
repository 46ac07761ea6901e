/*
 * Soft-deletes a locomotive card owned by the caller's organization. The handler reads the current
 * tenant id, loads the card that matches the id and organization and is not yet deleted, stamps
 * DeletedAt with the UTC time, and saves. Every outcome comes back as a
 * LocomotiveCardCommandResult, including a missing tenant, an unknown card or a thrown exception.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand.Paperwork;

public class DeleteLocomotiveCardCommandHandler : ICommandHandler<DeleteLocomotiveCardCommand, LocomotiveCardCommandResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<DeleteLocomotiveCardCommandHandler> _logger;

    public DeleteLocomotiveCardCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<DeleteLocomotiveCardCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<LocomotiveCardCommandResult> HandleAsync(DeleteLocomotiveCardCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new LocomotiveCardCommandResult { Success = false, ErrorMessage = "Organization context not found" };
            }

            // Filtering on OrganizationId stops a caller from deleting another tenant's card by
            // guessing its id. The DeletedAt check makes a second delete of the same card return
            // not found instead of moving the timestamp.
            var card = await _context.LocomotiveCards
                .FirstOrDefaultAsync(l => l.Id == command.Id && l.OrganizationId == tenantId.Value && l.DeletedAt == null, cancellationToken);

            if (card == null)
            {
                return new LocomotiveCardCommandResult { Success = false, ErrorMessage = "Locomotive card not found" };
            }

            // The row stays in the table and only DeletedAt is set, so lookups that filter on
            // DeletedAt == null, like the one above, stop seeing it.
            card.DeletedAt = DateTime.UtcNow;
            await _context.SaveChangesAsync(cancellationToken);

            return new LocomotiveCardCommandResult { Success = true, Id = card.Id };
        }
        catch (Exception ex)
        {
            // Any exception is logged with the card id and returned as a failed result carrying
            // the exception message, including a failed save or a cancelled token.
            _logger.LogError(ex, "Error deleting LocomotiveCard {Id}", command.Id);
            return new LocomotiveCardCommandResult { Success = false, ErrorMessage = ex.Message };
        }
    }
}
