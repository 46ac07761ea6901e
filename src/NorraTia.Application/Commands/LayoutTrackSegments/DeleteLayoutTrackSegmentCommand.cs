/*
 * Soft-deletes one track segment of the current tenant and reports success or a message instead of
 * throwing. The handler resolves the tenant, loads the segment only if it belongs to that tenant
 * and has no DeletedAt value, calls the entity's Delete, and saves. Any exception is logged with
 * the requested id and returned as its message.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.LayoutTrackSegments;

/// <summary>
/// Command to soft-delete a layout track segment
/// </summary>
public class DeleteLayoutTrackSegmentCommand : ICommand<DeleteLayoutTrackSegmentResult>
{
    public Guid Id { get; set; }

    public Guid OrganizationId { get; set; }
}

/// <summary>
/// Result of deleting a layout track segment
/// </summary>
public class DeleteLayoutTrackSegmentResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handler for DeleteLayoutTrackSegmentCommand
/// </summary>
public class DeleteLayoutTrackSegmentCommandHandler : ICommandHandler<DeleteLayoutTrackSegmentCommand, DeleteLayoutTrackSegmentResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<DeleteLayoutTrackSegmentCommandHandler> _logger;

    public DeleteLayoutTrackSegmentCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<DeleteLayoutTrackSegmentCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<DeleteLayoutTrackSegmentResult> HandleAsync(
        DeleteLayoutTrackSegmentCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new DeleteLayoutTrackSegmentResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // The tenant and DeletedAt filters are part of the query, so an unknown id, another
            // organization's segment and a segment that already has DeletedAt set all get the same
            // "Track segment not found" reply.
            var segment = await _context.LayoutTrackSegments
                .Where(s => s.Id == command.Id
                    && s.OrganizationId == tenantId.Value
                    && s.DeletedAt == null)
                .FirstOrDefaultAsync(cancellationToken);

            if (segment == null)
            {
                return new DeleteLayoutTrackSegmentResult
                {
                    Success = false,
                    ErrorMessage = "Track segment not found"
                };
            }

            // Name may be null, so the log falls back to SegmentType.
            _logger.LogInformation(
                "Deleting layout track segment {SegmentId} '{Name}'",
                segment.Id,
                segment.Name ?? segment.SegmentType);

            // The entity's own Delete is called instead of removing it from the set; its change is
            // written only by the SaveChangesAsync that follows.
            segment.Delete();
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Successfully deleted layout track segment {SegmentId}", segment.Id);

            return new DeleteLayoutTrackSegmentResult
            {
                Success = true
            };
        }
        catch (Exception ex)
        {
            // The log uses command.Id because segment may not have been loaded when the failure
            // occurred; cancellation through the token also ends up here.
            _logger.LogError(ex, "Error deleting layout track segment {SegmentId}", command.Id);
            return new DeleteLayoutTrackSegmentResult
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
    }
}
