/*
 * Returns the current organization's non-deleted layouts, filtered by optional search text, scale,
 * status and two operations flags, then sorted by a chosen key. Each filter is appended to one
 * IQueryable only when its input is present, so an empty query lists every layout of the tenant.
 * The rows are loaded as full entities and mapped to LayoutDto in memory afterwards. With no
 * tenant the handler returns an empty list instead of failing.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Queries.Layouts;

/// <summary>
/// Handler for ListLayoutsQuery
/// </summary>
public class ListLayoutsQueryHandler : IQueryHandler<ListLayoutsQuery, List<LayoutDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public ListLayoutsQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<List<LayoutDto>> HandleAsync(ListLayoutsQuery query, CancellationToken cancellationToken = default)
    {
        var currentTenantId = _tenantService.CurrentTenantId;
        if (currentTenantId == null)
        {
            return new List<LayoutDto>();
        }

        // AsQueryable gives the variable the IQueryable type so each filter below can reassign it.
        var layoutsQuery = _context.Layouts
            .Where(l => l.OrganizationId == currentTenantId.Value && l.DeletedAt == null)
            .AsQueryable();

        // Apply search filter
        if (!string.IsNullOrWhiteSpace(query.SearchTerm))
        {
            // Both sides are lowercased to make the match case-insensitive: a search of "Yard"
            // finds a layout named "Union Yard". A term found in Description or Location is also
            // enough, and the null checks skip layouts without those fields.
            var searchTerm = query.SearchTerm.ToLower();
            layoutsQuery = layoutsQuery.Where(l =>
                l.Name.ToLower().Contains(searchTerm) ||
                (l.Description != null && l.Description.ToLower().Contains(searchTerm)) ||
                (l.Location != null && l.Location.ToLower().Contains(searchTerm)));
        }

        // Apply scale filter
        if (!string.IsNullOrWhiteSpace(query.Scale))
        {
            // Scale, unlike the search, is compared by plain equality without lowercasing.
            layoutsQuery = layoutsQuery.Where(l => l.Scale == query.Scale);
        }

        // Apply status filter
        if (!string.IsNullOrWhiteSpace(query.Status))
        {
            // Enum.TryParse is case-sensitive here. A value that does not parse adds no status
            // filter at all rather than raising an error, so the whole unfiltered set comes back.
            if (Enum.TryParse<LayoutStatus>(query.Status, out var statusEnum))
            {
                layoutsQuery = layoutsQuery.Where(l => l.Status == statusEnum);
            }
        }

        // Apply operations filters
        if (query.SupportsOperations.HasValue)
        {
            // A null flag means no filter; false keeps only layouts with the flag off.
            layoutsQuery = layoutsQuery.Where(l => l.SupportsOperations == query.SupportsOperations.Value);
        }

        if (query.AllowVirtualOperations.HasValue)
        {
            layoutsQuery = layoutsQuery.Where(l => l.AllowVirtualOperations == query.AllowVirtualOperations.Value);
        }

        // Apply sorting
        layoutsQuery = query.SortBy?.ToLower() switch
        {
            "name" => query.SortDescending
                ? layoutsQuery.OrderByDescending(l => l.Name)
                : layoutsQuery.OrderBy(l => l.Name),
            "scale" => query.SortDescending
                ? layoutsQuery.OrderByDescending(l => l.Scale)
                : layoutsQuery.OrderBy(l => l.Scale),
            "status" => query.SortDescending
                ? layoutsQuery.OrderByDescending(l => l.Status)
                : layoutsQuery.OrderBy(l => l.Status),
            "lastsession" => query.SortDescending
                ? layoutsQuery.OrderByDescending(l => l.LastSessionDate)
                : layoutsQuery.OrderBy(l => l.LastSessionDate),
            "rating" => query.SortDescending
                ? layoutsQuery.OrderByDescending(l => l.AverageSessionRating)
                : layoutsQuery.OrderBy(l => l.AverageSessionRating),
            _ => query.SortDescending
                ? layoutsQuery.OrderByDescending(l => l.CreatedAt)
                : layoutsQuery.OrderBy(l => l.CreatedAt)
        };

        // Filtering and the sort from the switch above run in the database at this call. SortBy is
        // lowercased, so "Rating" and "rating" both sort by AverageSessionRating. Null or unknown
        // keys fall back to CreatedAt, and SortDescending applies to whichever key is chosen.
        // There is no second sort key, so rows with equal values have no fixed order.
        var layouts = await layoutsQuery
            .ToListAsync(cancellationToken);

        // Dimensions may be null, so its five size fields then come through as null and Levels
        // defaults to 1. Features is copied into a new list and IntegrationMode is sent as its
        // enum name.
        return layouts.Select(l => new LayoutDto
        {
            Id = l.Id,
            OrganizationId = l.OrganizationId,
            Name = l.Name,
            Description = l.Description,
            Scale = l.Scale,
            Theme = l.Theme,
            Location = l.Location,
            Status = l.Status,
            ConstructionStarted = l.ConstructionStarted,
            ConstructionCompleted = l.ConstructionCompleted,
            IsPublic = l.IsPublic,
            LengthFeet = l.Dimensions?.LengthFeet,
            WidthFeet = l.Dimensions?.WidthFeet,
            HeightFeet = l.Dimensions?.HeightFeet,
            SquareFeet = l.Dimensions?.SquareFeet,
            Shape = l.Dimensions?.Shape,
            Levels = l.Dimensions?.Levels ?? 1,

            // Era & Theme properties
            LayoutType = l.LayoutType,
            PrimaryEra = l.PrimaryEra,
            IsFreelanced = l.IsFreelanced,
            PrototypeRailroad = l.PrototypeRailroad,
            GeographicRegion = l.GeographicRegion,

            // Operations-focused properties
            SupportsOperations = l.SupportsOperations,
            MaxTrains = l.MaxTrains,
            MaxOperators = l.MaxOperators,
            SessionDuration = l.SessionDuration,
            ComplexityLevel = l.ComplexityLevel,

            // Technology Infrastructure
            HasDCC = l.HasDCC,
            HasJMRI = l.HasJMRI,
            HasRFIDReaders = l.HasRFIDReaders,
            HasCameras = l.HasCameras,
            HasSignalSystem = l.HasSignalSystem,

            // Virtual operations support
            AllowVirtualOperations = l.AllowVirtualOperations,
            AllowRemoteControl = l.AllowRemoteControl,
            StreamingEnabled = l.StreamingEnabled,
            StreamUrl = l.StreamUrl,

            // Analytics
            TotalOperationsSessions = l.TotalOperationsSessions,
            LastSessionDate = l.LastSessionDate,
            AverageSessionRating = l.AverageSessionRating,

            Features = l.Features.ToList(),
            IntegrationMode = l.IntegrationMode.ToString(),
            SessionThemePolicy = l.SessionThemePolicy,
            DefaultEraTheme = l.DefaultEraTheme,
            AllowOperatorThemeOverride = l.AllowOperatorThemeOverride,
            CreatedAt = l.CreatedAt,
            UpdatedAt = l.UpdatedAt
        }).ToList();
    }
}
