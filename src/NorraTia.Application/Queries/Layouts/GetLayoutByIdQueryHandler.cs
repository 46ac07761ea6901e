/*
 * Loads one layout belonging to the current tenant and flattens it into a LayoutDto. The tenant id
 * from ITenantService and the requested id both limit one database query, which also skips
 * soft-deleted rows. A missing tenant and a missing layout both produce null, so callers cannot
 * tell the two apart. The value-object dimensions are spread into separate nullable DTO fields.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs;
using NorraTia.SharedKernel;
using NorraTia.Domain.Entities;
using NorraTia.Domain.ValueObjects;

namespace NorraTia.Application.Queries.Layouts
{
    /// <summary>
    /// Handles the query to get a single layout by ID with full details
    /// </summary>
    public class GetLayoutByIdQueryHandler : IQueryHandler<GetLayoutByIdQuery, LayoutDto?>
    {
        private readonly IApplicationDbContext _context;
        private readonly ITenantService _tenantService;

        public GetLayoutByIdQueryHandler(IApplicationDbContext context, ITenantService tenantService)
        {
            _context = context;
            _tenantService = tenantService;
        }

        /// <summary>
        /// Returns null early on either failed lookup, and otherwise copies every scalar field one
        /// to one with no further database access.
        /// </summary>
        public async Task<LayoutDto?> HandleAsync(GetLayoutByIdQuery query, CancellationToken cancellationToken = default)
        {
            // The tenant check runs before any query, so a request with no tenant context never
            // touches the Layouts table.
            var organizationId = _tenantService.CurrentTenantId;
            if (organizationId == null)
                return null;

            // Matching id, owning organization and DeletedAt == null together mean a layout from
            // another tenant, or a soft-deleted one, reads as not found rather than as forbidden.
            var layout = await _context.Layouts
                .Where(l => l.Id == query.LayoutId && l.OrganizationId == organizationId && l.DeletedAt == null)
                .FirstOrDefaultAsync(cancellationToken);

            if (layout == null)
                return null;

            // When Dimensions is null, the four size fields and Shape stay null, but Levels falls
            // back to 1; for example, a layout saved without dimensions comes back as a single
            // level. Features is copied into a new list with ToList, so changes to the DTO list do
            // not touch the entity's collection. IntegrationMode is passed as its string form.
            return new LayoutDto
            {
                Id = layout.Id,
                OrganizationId = layout.OrganizationId,
                Name = layout.Name,
                Description = layout.Description,
                Scale = layout.Scale,
                Theme = layout.Theme,
                Location = layout.Location,
                Status = layout.Status,
                ConstructionStarted = layout.ConstructionStarted,
                ConstructionCompleted = layout.ConstructionCompleted,
                IsPublic = layout.IsPublic,
                LengthFeet = layout.Dimensions?.LengthFeet,
                WidthFeet = layout.Dimensions?.WidthFeet,
                HeightFeet = layout.Dimensions?.HeightFeet,
                SquareFeet = layout.Dimensions?.SquareFeet,
                Shape = layout.Dimensions?.Shape,
                Levels = layout.Dimensions?.Levels ?? 1,
                LayoutType = layout.LayoutType,
                PrimaryEra = layout.PrimaryEra,
                IsFreelanced = layout.IsFreelanced,
                PrototypeRailroad = layout.PrototypeRailroad,
                GeographicRegion = layout.GeographicRegion,
                SupportsOperations = layout.SupportsOperations,
                MaxTrains = layout.MaxTrains,
                MaxOperators = layout.MaxOperators,
                SessionDuration = layout.SessionDuration,
                ComplexityLevel = layout.ComplexityLevel,
                HasDCC = layout.HasDCC,
                HasJMRI = layout.HasJMRI,
                HasRFIDReaders = layout.HasRFIDReaders,
                HasCameras = layout.HasCameras,
                HasSignalSystem = layout.HasSignalSystem,
                AllowVirtualOperations = layout.AllowVirtualOperations,
                AllowRemoteControl = layout.AllowRemoteControl,
                StreamingEnabled = layout.StreamingEnabled,
                StreamUrl = layout.StreamUrl,
                TotalOperationsSessions = layout.TotalOperationsSessions,
                LastSessionDate = layout.LastSessionDate,
                AverageSessionRating = layout.AverageSessionRating,
                Features = layout.Features.ToList(),
                IntegrationMode = layout.IntegrationMode.ToString(),
                SessionThemePolicy = layout.SessionThemePolicy,
                DefaultEraTheme = layout.DefaultEraTheme,
                AllowOperatorThemeOverride = layout.AllowOperatorThemeOverride,
                DefaultSignalingSystemCode = layout.DefaultSignalingSystemCode,
                DefaultMeasurementSystem = layout.DefaultMeasurementSystem,
                DefaultLengthUnit = layout.DefaultLengthUnit,
                DispatcherLayout = layout.DispatcherLayout,
                CanvasWidth = layout.CanvasWidth,
                CanvasHeight = layout.CanvasHeight,
                GridSize = layout.GridSize,
                SnapToGrid = layout.SnapToGrid,
                SharedAt = layout.SharedAt,
                ShareDescription = layout.ShareDescription,
                ForkCount = layout.ForkCount,
                ForkSourceId = layout.ForkSourceId,
                ShareTags = layout.ShareTags,
                ThumbnailSvg = layout.ThumbnailSvg,
                IsFeatured = layout.IsFeatured,
                CtcBreakPointNodeId = layout.CtcBreakPointNodeId,
                CreatedAt = layout.CreatedAt,
                UpdatedAt = layout.UpdatedAt
            };
        }
    }
}
