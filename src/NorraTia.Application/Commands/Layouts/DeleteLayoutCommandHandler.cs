/*
 * Soft-deletes a layout by stamping DeletedAt with the current UTC time instead of removing the
 * row. The lookup requires the id, the tenant's organization and a null DeletedAt to all match. A
 * layout of another organization, a missing id and an already deleted layout therefore all get the
 * same "not found or access denied" result. Every failure, including an exception, comes back as
 * Success false rather than being thrown.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Layouts;

/// <summary>
/// Handler for soft-deleting model railroad layouts with null-safe organization checks.
/// </summary>
public class DeleteLayoutCommandHandler : ICommandHandler<DeleteLayoutCommand, DeleteLayoutResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<DeleteLayoutCommandHandler> _logger;

    public DeleteLayoutCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<DeleteLayoutCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<DeleteLayoutResult> HandleAsync(
        DeleteLayoutCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new DeleteLayoutResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // The DeletedAt == null condition makes a second delete of the same id fail, instead
            // of overwriting the first timestamp.
            var layout = await _context.Layouts
                .Where(l => l.Id == command.Id
                    && l.OrganizationId == tenantId.Value
                    && l.DeletedAt == null)
                .FirstOrDefaultAsync(cancellationToken);

            if (layout == null)
            {
                return new DeleteLayoutResult
                {
                    Success = false,
                    ErrorMessage = "Layout not found or access denied"
                };
            }

            _logger.LogInformation(
                "Soft deleting layout {LayoutId} for organization {OrganizationId}",
                command.Id,
                tenantId.Value);

            // Setting the timestamp hides the layout from the share, unshare, fork and break-point
            // handlers, which all filter on DeletedAt == null.
            layout.DeletedAt = DateTime.UtcNow;
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Successfully deleted layout {LayoutId} for organization {OrganizationId}",
                command.Id,
                tenantId.Value);

            return new DeleteLayoutResult
            {
                Success = true
            };
        }
        catch (Exception ex)
        {
            // The tenant id is not logged here; only the requested layout id is.
            _logger.LogError(ex, "Error deleting layout {LayoutId}", command.Id);

            return new DeleteLayoutResult
            {
                Success = false,
                ErrorMessage = "An error occurred while deleting the layout"
            };
        }
    }
}
