/*
 * Defines the command and handler that soft-delete a bad-order overlay within the caller's
 * organization. The command carries only the overlay id. The handler checks the tenant, looks up
 * the overlay by id, organization and DeletedAt == null, stamps DeletedAt with the current UTC
 * time and saves. Every failure, from a missing tenant to an exception during the save, is
 * returned as Success = false rather than thrown.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand.Paperwork;

public class DeleteBadOrderOverlayCommand : ICommand<BadOrderOverlayCommandResult>
{
    /// <summary>
    /// Id of the overlay to delete; it must belong to the current organization, or the handler
    /// reports it as not found.
    /// </summary>
    public Guid Id { get; set; }
}

public class DeleteBadOrderOverlayCommandHandler : ICommandHandler<DeleteBadOrderOverlayCommand, BadOrderOverlayCommandResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<DeleteBadOrderOverlayCommandHandler> _logger;

    public DeleteBadOrderOverlayCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<DeleteBadOrderOverlayCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<BadOrderOverlayCommandResult> HandleAsync(DeleteBadOrderOverlayCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new BadOrderOverlayCommandResult { Success = false, ErrorMessage = "Organization context not found" };
            }

            // Only rows with DeletedAt == null match, so deleting the same id twice succeeds the
            // first time and returns "Bad-order overlay not found" the second time.
            var overlay = await _context.BadOrderOverlays
                .FirstOrDefaultAsync(o => o.Id == command.Id
                                          && o.OrganizationId == tenantId.Value
                                          && o.DeletedAt == null,
                    cancellationToken);

            if (overlay == null)
            {
                return new BadOrderOverlayCommandResult { Success = false, ErrorMessage = "Bad-order overlay not found" };
            }

            // Soft delete
            overlay.DeletedAt = DateTime.UtcNow;
            // Persists the DeletedAt stamp; the row stays in the table and is excluded only by the
            // DeletedAt filters in these lookups.
            await _context.SaveChangesAsync(cancellationToken);

            return new BadOrderOverlayCommandResult { Success = true, Id = overlay.Id };
        }
        catch (Exception ex)
        {
            // Logs with the overlay id, then returns the exception message so callers see the
            // failure as a result rather than an exception.
            _logger.LogError(ex, "Error deleting BadOrderOverlay {Id}", command.Id);
            return new BadOrderOverlayCommandResult { Success = false, ErrorMessage = ex.Message };
        }
    }
}
