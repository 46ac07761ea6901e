/*
 * Clears an existing bad-order overlay for the caller's organization and reports the outcome as a
 * result object instead of throwing. HandleAsync reads the current tenant and loads the overlay by
 * id, limited to that tenant and to rows without DeletedAt. It then calls the entity's Clear with
 * the command's notes and saves. A missing tenant, a missing or soft-deleted overlay, and any
 * exception all come back as Success = false with an ErrorMessage.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand.Paperwork;

public class ClearBadOrderOverlayCommandHandler : ICommandHandler<ClearBadOrderOverlayCommand, BadOrderOverlayCommandResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<ClearBadOrderOverlayCommandHandler> _logger;

    public ClearBadOrderOverlayCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<ClearBadOrderOverlayCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<BadOrderOverlayCommandResult> HandleAsync(ClearBadOrderOverlayCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            // Checked before any query, so a request with no organization context never reaches
            // the database.
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new BadOrderOverlayCommandResult { Success = false, ErrorMessage = "Organization context not found" };
            }

            // Because of the organization filter, an id from another organization yields null and
            // is reported the same as an id that does not exist.
            var overlay = await _context.BadOrderOverlays
                .FirstOrDefaultAsync(o => o.Id == command.Id
                                          && o.OrganizationId == tenantId.Value
                                          && o.DeletedAt == null,
                    cancellationToken);

            if (overlay == null)
            {
                return new BadOrderOverlayCommandResult { Success = false, ErrorMessage = "Bad-order overlay not found" };
            }

            // Clear only changes the tracked entity; nothing is written until SaveChangesAsync on
            // the next line runs.
            overlay.Clear(command.ClearingNotes);
            await _context.SaveChangesAsync(cancellationToken);

            return new BadOrderOverlayCommandResult { Success = true, Id = overlay.Id };
        }
        catch (Exception ex)
        {
            // Any failure, including cancellation through the token, is logged with the command id
            // and returned as its message; Id stays Guid.Empty on every failure path.
            _logger.LogError(ex, "Error clearing BadOrderOverlay {Id}", command.Id);
            return new BadOrderOverlayCommandResult { Success = false, ErrorMessage = ex.Message };
        }
    }
}
