using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Common.Security;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Layouts;

/// <summary>
/// Query to get layouts shared to the public gallery with filtering and pagination.
/// </summary>
public class GetGalleryLayoutsQuery : IQuery<GalleryLayoutsResult>
{
    /// <summary>
    /// Text filter for name, description, or share tags.
    /// </summary>
    public string? SearchText { get; set; }

    /// <summary>
    /// Filter by scale (e.g., "HO", "N", "O").
    /// </summary>
    public string? Scale { get; set; }

    /// <summary>
    /// Filter by layout type ("Home", "Club", "Public").
    /// </summary>
    public string? LayoutType { get; set; }

    /// <summary>
    /// Minimum complexity level (1-5).
    /// </summary>
    public int? MinComplexity { get; set; }

    /// <summary>
    /// Maximum complexity level (1-5).
    /// </summary>
    public int? MaxComplexity { get; set; }

    /// <summary>
    /// Only show featured layouts.
    /// </summary>
    public bool? FeaturedOnly { get; set; }

    /// <summary>
    /// Sort order: "newest", "mostforked", "complexity", "name".
    /// </summary>
    public string SortBy { get; set; } = "newest";

    /// <summary>
    /// Page number (1-based).
    /// </summary>
    public int Page { get; set; } = 1;

    /// <summary>
    /// Number of items per page.
    /// </summary>
    public int PageSize { get; set; } = 12;
}

/// <summary>
/// Paginated result from gallery query.
/// </summary>
public class GalleryLayoutsResult
{
    /// <summary>
    /// One page of gallery layouts plus the unpaged total.
    /// </summary>
    public List<GalleryLayoutDto> Layouts { get; set; } = new();
    public int TotalCount { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }

    /// <summary>
    /// Whether there are more pages available.
    /// </summary>
    public bool HasMore => Page * PageSize < TotalCount;
}

/// <summary>
/// Simplified DTO for gallery listing.
/// </summary>
public class GalleryLayoutDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? ShareDescription { get; set; }
    public string Scale { get; set; } = string.Empty;
    public string LayoutType { get; set; } = "Home";
    public int? ComplexityLevel { get; set; }
    public int ForkCount { get; set; }
    public bool IsFeatured { get; set; }
    public string? ThumbnailSvg { get; set; }
    public string? ShareTags { get; set; }
    public DateTime SharedAt { get; set; }
    public string AuthorOrganizationName { get; set; } = string.Empty;

    // Multi-Railroad Support - Era & Prototype
    /// <summary>
    /// Primary railroad era for this layout.
    /// </summary>
    public RailroadEra? PrimaryEra { get; set; }

    /// <summary>
    /// The prototype railroad this layout models.
    /// </summary>
    public string? PrototypeRailroad { get; set; }

    // Operations Support
    /// <summary>
    /// Whether this layout supports operations sessions.
    /// </summary>
    public bool SupportsOperations { get; set; }
}

/// <summary>
/// Handler for GetGalleryLayoutsQuery.
/// </summary>
public class GetGalleryLayoutsQueryHandler : IQueryHandler<GetGalleryLayoutsQuery, GalleryLayoutsResult>
{
    private readonly IApplicationDbContext _context;
    private readonly IExternalContentSanitizer _sanitizer;

    public GetGalleryLayoutsQueryHandler(
        IApplicationDbContext context,
        IExternalContentSanitizer sanitizer)
    {
        _context = context;
        _sanitizer = sanitizer;
    }

    public async Task<GalleryLayoutsResult> HandleAsync(GetGalleryLayoutsQuery query, CancellationToken cancellationToken = default)
    {
        // The gallery only ever shows layouts that are not deleted, have been shared and are
        // public.
        var queryable = _context.Layouts
            .Where(l => l.DeletedAt == null && l.SharedAt != null && l.IsPublic)
            .AsNoTracking();

        // Apply text filter
        if (!string.IsNullOrWhiteSpace(query.SearchText))
        {
            // The trimmed text is matched as a substring of name, share description, description
            // or tags; case handling depends on the database collation.
            var search = query.SearchText.Trim();
            queryable = queryable.Where(l =>
                l.Name.Contains(search) ||
                (l.ShareDescription != null && l.ShareDescription.Contains(search)) ||
                (l.Description != null && l.Description.Contains(search)) ||
                (l.ShareTags != null && l.ShareTags.Contains(search)));
        }

        // Apply scale filter
        if (!string.IsNullOrWhiteSpace(query.Scale))
        {
            // Scale and type must match exactly; blank values mean no filter.
            queryable = queryable.Where(l => l.Scale == query.Scale);
        }

        // Apply layout type filter
        if (!string.IsNullOrWhiteSpace(query.LayoutType))
        {
            queryable = queryable.Where(l => l.LayoutType == query.LayoutType);
        }

        // Apply complexity range
        if (query.MinComplexity.HasValue)
        {
            // Layouts with no complexity level fail both range comparisons, so either bound drops
            // them.
            queryable = queryable.Where(l => l.ComplexityLevel >= query.MinComplexity.Value);
        }

        if (query.MaxComplexity.HasValue)
        {
            queryable = queryable.Where(l => l.ComplexityLevel <= query.MaxComplexity.Value);
        }

        // Apply featured filter
        if (query.FeaturedOnly == true)
        {
            queryable = queryable.Where(l => l.IsFeatured);
        }

        // Get total count before pagination
        var totalCount = await queryable.CountAsync(cancellationToken);

        // Apply sorting
        queryable = query.SortBy?.ToLower() switch
        {
            "mostforked" => queryable.OrderByDescending(l => l.ForkCount),
            "name" => queryable.OrderBy(l => l.Name),
            "complexity" => queryable.OrderBy(l => l.ComplexityLevel),
            _ => queryable.OrderByDescending(l => l.SharedAt) // newest is default
        };

        // Apply pagination
        var skip = (query.Page - 1) * query.PageSize;
        var layouts = await queryable
            .Skip(skip)
            .Take(query.PageSize)
            .Select(l => new GalleryLayoutDto
            {
                Id = l.Id,
                Name = l.Name,
                ShareDescription = l.ShareDescription ?? l.Description,
                Scale = l.Scale,
                LayoutType = l.LayoutType,
                ComplexityLevel = l.ComplexityLevel,
                ForkCount = l.ForkCount,
                IsFeatured = l.IsFeatured,
                ThumbnailSvg = l.ThumbnailSvg,
                ShareTags = l.ShareTags,
                SharedAt = l.SharedAt!.Value,
                AuthorOrganizationName = l.Organization != null ? l.Organization.Name : "Unknown",
                // Era & Prototype
                PrimaryEra = l.PrimaryEra,
                PrototypeRailroad = l.PrototypeRailroad,
                // Operations
                SupportsOperations = l.SupportsOperations
            })
            .ToListAsync(cancellationToken);

        // Stored SVG thumbnails pass through the HTML sanitizer before being returned; empty ones
        // are left as they are.
        foreach (var layout in layouts)
        {
            if (!string.IsNullOrEmpty(layout.ThumbnailSvg))
            {
                var sanitized = _sanitizer.SanitizeHtml(layout.ThumbnailSvg, SanitizationLevel.Standard);
                layout.ThumbnailSvg = sanitized.SanitizedContent;
            }
        }

        return new GalleryLayoutsResult
        {
            Layouts = layouts,
            TotalCount = totalCount,
            Page = query.Page,
            PageSize = query.PageSize
        };
    }
}
