using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.LayoutTrackSegments;

/// <summary>
/// Command to update an existing layout track segment
/// </summary>
public class UpdateLayoutTrackSegmentCommand : ICommand<UpdateLayoutTrackSegmentResult>
{
    public Guid Id { get; set; }

    /// <summary>
    /// The handler never reads this. The tenant comes from the tenant service.
    /// </summary>
    public Guid OrganizationId { get; set; }

    /// <summary>
    /// Optional name for the track segment
    /// </summary>
    public string? Name { get; set; }

    /// <summary>
    /// Segment type: "Straight", "Curve", or "Bezier"
    /// </summary>
    public string SegmentType { get; set; } = "Straight";

    /// <summary>
    /// Start point X coordinate
    /// </summary>
    public decimal StartX { get; set; }

    /// <summary>
    /// Start point Y coordinate
    /// </summary>
    public decimal StartY { get; set; }

    /// <summary>
    /// End point X coordinate
    /// </summary>
    public decimal EndX { get; set; }

    /// <summary>
    /// End point Y coordinate
    /// </summary>
    public decimal EndY { get; set; }

    /// <summary>
    /// Arc center X (null for straight segments)
    /// </summary>
    public decimal? CenterX { get; set; }

    /// <summary>
    /// Arc center Y (null for straight segments)
    /// </summary>
    public decimal? CenterY { get; set; }

    /// <summary>
    /// Arc radius (null for straight segments)
    /// </summary>
    public decimal? Radius { get; set; }

    /// <summary>
    /// Bezier control points for Bezier segments
    /// </summary>
    public string? BezierControlPoints { get; set; }

    /// <summary>
    /// Whether this segment is part of the mainline
    /// </summary>
    public bool IsMainline { get; set; }

    /// <summary>
    /// Whether this segment is displayed as dashed
    /// </summary>
    public bool IsDashed { get; set; }

    /// <summary>
    /// Whether this segment is hidden on the map
    /// </summary>
    public bool IsHidden { get; set; }

    /// <summary>
    /// Which block this segment belongs to
    /// </summary>
    public Guid? BlockId { get; set; }

    /// <summary>
    /// Type of connection at start: "None", "TrackSegment", "Turnout", "BufferStop"
    /// </summary>
    public string? StartConnectionType { get; set; }

    /// <summary>
    /// ID of entity connected at start
    /// </summary>
    public Guid? StartConnectionId { get; set; }

    /// <summary>
    /// Type of connection at end: "None", "TrackSegment", "Turnout", "BufferStop"
    /// </summary>
    public string? EndConnectionType { get; set; }

    /// <summary>
    /// ID of entity connected at end
    /// </summary>
    public Guid? EndConnectionId { get; set; }

    /// <summary>
    /// Track width in pixels (null to keep current)
    /// </summary>
    public int? TrackWidth { get; set; }

    /// <summary>
    /// Rendering color hex (null to keep current)
    /// </summary>
    public string? Color { get; set; }

    /// <summary>
    /// Rendering layer order
    /// </summary>
    public int ZOrder { get; set; }
}

/// <summary>
/// Result of updating a layout track segment
/// </summary>
public class UpdateLayoutTrackSegmentResult
{
    public bool Success { get; set; }
    public Guid Id { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handler for UpdateLayoutTrackSegmentCommand
/// </summary>
public class UpdateLayoutTrackSegmentCommandHandler : ICommandHandler<UpdateLayoutTrackSegmentCommand, UpdateLayoutTrackSegmentResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<UpdateLayoutTrackSegmentCommandHandler> _logger;

    public UpdateLayoutTrackSegmentCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<UpdateLayoutTrackSegmentCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<UpdateLayoutTrackSegmentResult> HandleAsync(
        UpdateLayoutTrackSegmentCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new UpdateLayoutTrackSegmentResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // The segment must belong to the current tenant and must not be soft-deleted.
            // Otherwise the handler makes no change and returns "Track segment not found".
            var segment = await _context.LayoutTrackSegments
                .Where(s => s.Id == command.Id
                    && s.OrganizationId == tenantId.Value
                    && s.DeletedAt == null)
                .FirstOrDefaultAsync(cancellationToken);

            if (segment == null)
            {
                return new UpdateLayoutTrackSegmentResult
                {
                    Success = false,
                    ErrorMessage = "Track segment not found"
                };
            }

            _logger.LogInformation(
                "Updating layout track segment {SegmentId} '{Name}'",
                command.Id,
                command.Name ?? command.SegmentType);

            // Update core segment properties
            segment.Update(
                command.Name,
                command.SegmentType,
                command.StartX,
                command.StartY,
                command.EndX,
                command.EndY,
                command.IsMainline,
                command.IsDashed,
                command.IsHidden);

            // Update curve/arc data
            segment.ConfigureCurve(
                command.CenterX,
                command.CenterY,
                command.Radius,
                command.BezierControlPoints);

            // Update block assignment
            segment.AssignToBlock(command.BlockId);

            // Update connection points
            segment.SetConnections(
                command.StartConnectionType,
                command.StartConnectionId,
                command.EndConnectionType,
                command.EndConnectionId);

            // Update rendering properties
            segment.SetRendering(
                command.TrackWidth,
                command.Color,
                command.ZOrder);

            // All the changes above are saved together in one call. An exception from any domain
            // method skips the save and becomes a failed result holding the exception message.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Successfully updated layout track segment {SegmentId}", segment.Id);

            return new UpdateLayoutTrackSegmentResult
            {
                Success = true,
                Id = segment.Id
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating layout track segment {SegmentId}", command.Id);
            return new UpdateLayoutTrackSegmentResult
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
    }
}
