/*
 * Creates a layout track segment for the current tenant and returns the outcome as a result object
 * instead of throwing. The command carries geometry, curve, block, connection and rendering
 * values. The handler resolves the tenant, confirms the target layout belongs to that tenant, and
 * only then builds the entity. Building follows a fixed order: the factory call with type and
 * endpoints, Update with name and flags, the optional curve and block steps, then connections and
 * rendering, and finally one add and one save.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.LayoutTrackSegments;

/// <summary>
/// Command to create a new layout track segment
/// </summary>
public class CreateLayoutTrackSegmentCommand : ICommand<CreateLayoutTrackSegmentResult>
{
    public Guid LayoutId { get; set; }
    public Guid OrganizationId { get; set; }
    public string? Name { get; set; }
    /// <summary>
    /// Defaults to "Straight" when the caller omits it; the same value goes to both the factory
    /// call and Update, and it is logged in place of Name when Name is null.
    /// </summary>
    public string SegmentType { get; set; } = "Straight";
    public decimal StartX { get; set; }
    public decimal StartY { get; set; }
    public decimal EndX { get; set; }
    public decimal EndY { get; set; }
    public decimal? CenterX { get; set; }
    public decimal? CenterY { get; set; }
    public decimal? Radius { get; set; }
    public string? BezierControlPoints { get; set; }
    public bool IsMainline { get; set; }
    public bool IsDashed { get; set; }
    public bool IsHidden { get; set; }
    public Guid? BlockId { get; set; }
    public string? StartConnectionType { get; set; }
    public Guid? StartConnectionId { get; set; }
    public string? EndConnectionType { get; set; }
    public Guid? EndConnectionId { get; set; }
    /// <summary>
    /// Defaults to 2 when the caller omits it; an explicit null is passed to SetRendering
    /// unchanged.
    /// </summary>
    public int? TrackWidth { get; set; } = 2;
    public string? Color { get; set; }
    public int ZOrder { get; set; }
}

/// <summary>
/// Outcome returned to the caller: Id is set only on success, and ErrorMessage only on failure.
/// </summary>
public class CreateLayoutTrackSegmentResult
{
    public bool Success { get; set; }
    public Guid Id { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handler for CreateLayoutTrackSegmentCommand
/// </summary>
public class CreateLayoutTrackSegmentCommandHandler : ICommandHandler<CreateLayoutTrackSegmentCommand, CreateLayoutTrackSegmentResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<CreateLayoutTrackSegmentCommandHandler> _logger;

    public CreateLayoutTrackSegmentCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<CreateLayoutTrackSegmentCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<CreateLayoutTrackSegmentResult> HandleAsync(
        CreateLayoutTrackSegmentCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // CurrentTenantId is nullable; a null value ends the request before any query runs.
            var tenantId = _tenantService.CurrentTenantId;
            // The tenant ID, not command.OrganizationId, becomes the segment's organization.
            if (tenantId == null)
            {
                return new CreateLayoutTrackSegmentResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // The layout must belong to that tenant; a missing layout and another organization's
            // layout give the same message.
            var layoutExists = await _context.Layouts
                .AnyAsync(l => l.Id == command.LayoutId && l.OrganizationId == tenantId.Value, cancellationToken);

            if (!layoutExists)
            {
                return new CreateLayoutTrackSegmentResult
                {
                    Success = false,
                    ErrorMessage = "Layout not found or access denied"
                };
            }

            // With Name null and SegmentType "Curve", the log reads 'Curve'.
            _logger.LogInformation(
                "Creating layout track segment '{Name}' for layout {LayoutId}",
                command.Name ?? command.SegmentType,
                command.LayoutId
            );

            // Create receives the type and endpoints, and Update then receives the same values
            // again together with Name and the three flags, so both calls see identical
            // coordinates.
            var segment = LayoutTrackSegment.Create(
                command.LayoutId,
                tenantId.Value,
                command.SegmentType,
                command.StartX,
                command.StartY,
                command.EndX,
                command.EndY);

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

            // Curve data is applied only when at least one of CenterX, CenterY, Radius or
            // BezierControlPoints is given.
            if (command.CenterX.HasValue || command.CenterY.HasValue || command.Radius.HasValue
                || command.BezierControlPoints != null)
            {
                segment.ConfigureCurve(
                    command.CenterX,
                    command.CenterY,
                    command.Radius,
                    command.BezierControlPoints);
            }

            // Connections and rendering are always set, but the block call is made only for a
            // non-null BlockId.
            if (command.BlockId.HasValue)
            {
                segment.AssignToBlock(command.BlockId);
            }

            segment.SetConnections(
                command.StartConnectionType,
                command.StartConnectionId,
                command.EndConnectionType,
                command.EndConnectionId);

            segment.SetRendering(command.TrackWidth, command.Color, command.ZOrder);

            // AddAsync only tracks the new segment, and SaveChangesAsync writes it; segment.Id is
            // read after the save for the log and the result.
            await _context.LayoutTrackSegments.AddAsync(segment, cancellationToken);
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Successfully created layout track segment {SegmentId}", segment.Id);

            return new CreateLayoutTrackSegmentResult
            {
                Success = true,
                Id = segment.Id
            };
        }
        catch (Exception ex)
        {
            // Every exception, including cancellation through the token, becomes a failure result
            // that carries ex.Message, so callers must check Success rather than catch.
            _logger.LogError(ex, "Error creating layout track segment '{Name}'", command.Name ?? command.SegmentType);
            return new CreateLayoutTrackSegmentResult
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
    }
}
