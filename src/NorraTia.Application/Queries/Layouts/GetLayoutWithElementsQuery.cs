/*
 * Gathers a tenant-owned layout and every live element on it into one editor DTO. After the layout
 * row passes the tenant and soft-delete check, seven further queries run one after another. They
 * load turnouts, signal heads, signal masts, sensors, lights, routes and track segments, each
 * filtered only by LayoutId and DeletedAt. All rows are materialized before mapping, so defaults,
 * renames and derived flags are computed in memory in C#. Null canvas settings and several element
 * fields fall back to fixed values in the DTO.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs;
using NorraTia.Application.DTOs.Layouts;
using NorraTia.SharedKernel;
using NorraTia.Domain.Entities;

namespace NorraTia.Application.Queries.Layouts;

/// <summary>
/// Query to get a layout with all its elements for the editor
/// </summary>
public class GetLayoutWithElementsQuery : IQuery<LayoutEditorDto?>
{
    public Guid LayoutId { get; set; }
}

/// <summary>
/// Depends only on the database context and the tenant service, and keeps no state between calls.
/// </summary>
public class GetLayoutWithElementsQueryHandler : IQueryHandler<GetLayoutWithElementsQuery, LayoutEditorDto?>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetLayoutWithElementsQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    /// <summary>
    /// Returns null when there is no tenant or the layout is not found. Otherwise it returns a DTO
    /// whose element lists are empty, not null, when a layout has no elements of that kind.
    /// </summary>
    public async Task<LayoutEditorDto?> HandleAsync(GetLayoutWithElementsQuery query, CancellationToken cancellationToken = default)
    {
        // Without a tenant the handler stops before querying, so no element query can run for an
        // unscoped request.
        var organizationId = _tenantService.CurrentTenantId;
        if (organizationId == null) return null;

        // Get the layout
        var layout = await _context.Layouts
            .FirstOrDefaultAsync(l => l.Id == query.LayoutId && l.OrganizationId == organizationId && l.DeletedAt == null, cancellationToken);

        // The element queries below check only LayoutId, so this tenant-scoped lookup must succeed
        // first; removing it would expose another organization's elements by id.
        if (layout == null) return null;

        // Get all related entities
        var turnouts = await _context.LayoutTurnouts
            .Where(t => t.LayoutId == query.LayoutId && t.DeletedAt == null)
            .ToListAsync(cancellationToken);

        var signalHeads = await _context.LayoutSignalHeads
            .Where(s => s.LayoutId == query.LayoutId && s.DeletedAt == null)
            .ToListAsync(cancellationToken);

        // When mapped, a mast with a null SignalSystem gets an empty string, DefaultAspect is
        // always the fixed text "Stop", and AllowedAspects is exposed as AvailableAspects.
        var signalMasts = await _context.LayoutSignalMasts
            .Where(s => s.LayoutId == query.LayoutId && s.DeletedAt == null)
            .ToListAsync(cancellationToken);

        // In the DTO, InvertedLogic becomes Inverted, DebounceMs becomes DebounceTime,
        // AssociatedBlockId becomes BlockId, and DefaultState is always "Inactive".
        var sensors = await _context.LayoutSensors
            .Where(s => s.LayoutId == query.LayoutId && s.DeletedAt == null)
            .ToListAsync(cancellationToken);

        // A light is marked IsControlled when either ControlSensorId or ControlTurnoutId is set;
        // only the sensor id is copied across. Intensity becomes CurrentIntensity, and
        // DefaultState is always "Off".
        var lights = await _context.LayoutLights
            .Where(l => l.LayoutId == query.LayoutId && l.DeletedAt == null)
            .ToListAsync(cancellationToken);

        // IsActive is true only when CurrentState is exactly "Active", compared ordinally in
        // memory, so a stored "active" maps to false. IsLocked, LockDuration, ActivationCount and
        // LastActivated get fixed values rather than data from the route, and SoundFile becomes
        // ActivationSound.
        var routes = await _context.LayoutRoutes
            .Where(r => r.LayoutId == query.LayoutId && r.DeletedAt == null)
            .ToListAsync(cancellationToken);

        // When mapped, a null segment Name becomes an empty string, SegmentType becomes TrackType,
        // Radius becomes CurveRadius, IsHidden becomes Hidden, and a null TrackWidth gives a
        // StrokeWidth of 4.
        var trackSegments = await _context.LayoutTrackSegments
            .Where(t => t.LayoutId == query.LayoutId && t.DeletedAt == null)
            .ToListAsync(cancellationToken);

        // Map to editor DTO
        return new LayoutEditorDto
        {
            Id = layout.Id,
            OrganizationId = layout.OrganizationId,
            Name = layout.Name,
            Description = layout.Description,
            Scale = layout.Scale,
            CanvasWidth = layout.CanvasWidth ?? 2000,
            CanvasHeight = layout.CanvasHeight ?? 1500,
            GridSize = layout.GridSize ?? 20,
            SnapToGrid = layout.SnapToGrid,
            HasJMRI = layout.HasJMRI,

            Turnouts = turnouts.Select(t => new LayoutTurnoutDto
            {
                Id = t.Id,
                OrganizationId = t.OrganizationId,
                LayoutId = t.LayoutId,
                Name = t.Name,
                TurnoutType = t.TurnoutType,
                CenterX = t.CenterX,
                CenterY = t.CenterY,
                Rotation = t.Rotation,
                ConnectionA_Id = t.ConnectionA_Id,
                ConnectionB_Id = t.ConnectionB_Id,
                ConnectionC_Id = t.ConnectionC_Id,
                ConnectionD_Id = t.ConnectionD_Id,
                DccAddress = t.DccAddress,
                DccSystem = t.DccSystem,
                CurrentState = t.CurrentState,
                BlockId = t.BlockId,
                CreatedAt = t.CreatedAt,
                UpdatedAt = t.UpdatedAt
            }).ToList(),

            SignalHeads = signalHeads.Select(s => new LayoutSignalHeadDto
            {
                Id = s.Id,
                OrganizationId = s.OrganizationId,
                LayoutId = s.LayoutId,
                SystemName = s.SystemName,
                UserName = s.UserName,
                Comment = s.Comment,
                SignalType = s.SignalType,
                CurrentAspect = s.CurrentAspect,
                DefaultAspect = s.DefaultAspect,
                GreenAddress = s.GreenAddress,
                YellowAddress = s.YellowAddress,
                RedAddress = s.RedAddress,
                FlashYellowAddress = s.FlashYellowAddress,
                FlashGreenAddress = s.FlashGreenAddress,
                DarkAddress = s.DarkAddress,
                LunarAddress = s.LunarAddress,
                X = s.X,
                Y = s.Y,
                Rotation = s.Rotation,
                JmriImportId = s.JmriImportId,
                CreatedAt = s.CreatedAt,
                UpdatedAt = s.UpdatedAt
            }).ToList(),

            SignalMasts = signalMasts.Select(s => new LayoutSignalMastDto
            {
                Id = s.Id,
                OrganizationId = s.OrganizationId,
                LayoutId = s.LayoutId,
                SystemName = s.SystemName,
                UserName = s.UserName,
                Comment = s.Comment,
                SignalingSystem = s.SignalSystem ?? string.Empty,
                MastType = s.MastType,
                CurrentAspect = s.CurrentAspect,
                DefaultAspect = "Stop",
                AvailableAspects = s.AllowedAspects,
                X = s.X,
                Y = s.Y,
                Rotation = s.Rotation,
                JmriImportId = s.JmriImportId,
                CreatedAt = s.CreatedAt,
                UpdatedAt = s.UpdatedAt
            }).ToList(),

            Sensors = sensors.Select(s => new LayoutSensorDto
            {
                Id = s.Id,
                OrganizationId = s.OrganizationId,
                LayoutId = s.LayoutId,
                SystemName = s.SystemName,
                UserName = s.UserName,
                Comment = s.Comment,
                SensorType = s.SensorType,
                CurrentState = s.CurrentState,
                DefaultState = "Inactive",
                Inverted = s.InvertedLogic,
                DebounceTime = s.DebounceMs,
                BlockId = s.AssociatedBlockId,
                X = s.X,
                Y = s.Y,
                JmriImportId = s.JmriImportId,
                CreatedAt = s.CreatedAt,
                UpdatedAt = s.UpdatedAt
            }).ToList(),

            Lights = lights.Select(l => new LayoutLightDto
            {
                Id = l.Id,
                OrganizationId = l.OrganizationId,
                LayoutId = l.LayoutId,
                SystemName = l.SystemName,
                UserName = l.UserName,
                Comment = l.Comment,
                LightType = l.LightType,
                CurrentState = l.CurrentState,
                DefaultState = "Off",
                CurrentIntensity = l.Intensity,
                MinIntensity = l.MinIntensity,
                MaxIntensity = l.MaxIntensity,
                TransitionTime = l.TransitionTime,
                IsControlled = l.ControlSensorId != null || l.ControlTurnoutId != null,
                ControlSensorId = l.ControlSensorId,
                X = l.X,
                Y = l.Y,
                JmriImportId = l.JmriImportId,
                CreatedAt = l.CreatedAt,
                UpdatedAt = l.UpdatedAt
            }).ToList(),

            Routes = routes.Select(r => new LayoutRouteDto
            {
                Id = r.Id,
                OrganizationId = r.OrganizationId,
                LayoutId = r.LayoutId,
                SystemName = r.SystemName,
                UserName = r.UserName,
                Comment = r.Comment,
                IsActive = r.CurrentState == "Active",
                IsLocked = false,
                TurnoutSettings = r.TurnoutSettings,
                SensorSettings = r.SensorSettings,
                SignalSettings = r.SignalSettings,
                ControlSensorId = r.ControlSensorId,
                ActivationSound = r.SoundFile,
                LockDuration = 0,
                ActivationCount = 0,
                LastActivated = null,
                JmriImportId = r.JmriImportId,
                CreatedAt = r.CreatedAt,
                UpdatedAt = r.UpdatedAt
            }).ToList(),

            TrackSegments = trackSegments.Select(t => new LayoutTrackSegmentDto
            {
                Id = t.Id,
                OrganizationId = t.OrganizationId,
                LayoutId = t.LayoutId,
                Name = t.Name ?? string.Empty,
                TrackType = t.SegmentType,
                StartX = t.StartX,
                StartY = t.StartY,
                EndX = t.EndX,
                EndY = t.EndY,
                CurveRadius = t.Radius,
                StartConnectionId = t.StartConnectionId,
                EndConnectionId = t.EndConnectionId,
                BlockId = t.BlockId,
                IsMainline = t.IsMainline,
                Color = t.Color,
                StrokeWidth = t.TrackWidth ?? 4,
                Hidden = t.IsHidden,
                CreatedAt = t.CreatedAt,
                UpdatedAt = t.UpdatedAt
            }).ToList(),

            CreatedAt = layout.CreatedAt,
            UpdatedAt = layout.UpdatedAt
        };
    }
}
