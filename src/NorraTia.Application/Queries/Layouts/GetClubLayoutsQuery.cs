/*
 * Returns the layouts belonging to one organization, newest first, as LayoutDto objects, leaving
 * out soft-deleted ones. The handler checks the ID, then runs one read-only EF Core query filtered
 * by organization and DeletedAt. It loads the full entities and maps each one to the DTO in
 * memory.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Layouts;

/// <summary>
/// Query to get layouts owned by a club organization.
/// </summary>
public class GetClubLayoutsQuery : IQuery<List<LayoutDto>>
{
    /// <summary>
    /// The club's organization ID to filter layouts by.
    /// </summary>
    public Guid ClubOrganizationId { get; set; }
}

/// <summary>
/// Handler for GetClubLayoutsQuery.
/// </summary>
public class GetClubLayoutsQueryHandler : IQueryHandler<GetClubLayoutsQuery, List<LayoutDto>>
{
    /// <summary>
    /// Data context used for the single layout query in HandleAsync.
    /// </summary>
    private readonly IApplicationDbContext _context;

    public GetClubLayoutsQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<List<LayoutDto>> HandleAsync(GetClubLayoutsQuery query, CancellationToken cancellationToken = default)
    {
        // An empty Guid returns an empty list straight away, with no database call and no
        // exception, so callers get the same shape of result as for a club with no layouts.
        if (query.ClubOrganizationId == Guid.Empty)
        {
            return new List<LayoutDto>();
        }

        // Rows with DeletedAt set are excluded. AsNoTracking suits the code because the entities
        // are only read and copied. ToListAsync loads the results before the mapping below, so the
        // Select that follows runs in memory over loaded objects and not as part of the SQL.
        var layouts = await _context.Layouts
            .Where(l => l.OrganizationId == query.ClubOrganizationId && l.DeletedAt == null)
            .OrderByDescending(l => l.CreatedAt)
            .AsNoTracking()
            .ToListAsync(cancellationToken);

        // Dimensions may be null. Its size and shape fields then become null through ?., while
        // Levels falls back to 1; a layout with no Dimensions comes out with LengthFeet null and
        // Levels 1. Features is copied into a new list with ToList, and IntegrationMode is turned
        // into a string with ToString.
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
            LayoutType = l.LayoutType,
            PrimaryEra = l.PrimaryEra,
            IsFreelanced = l.IsFreelanced,
            PrototypeRailroad = l.PrototypeRailroad,
            GeographicRegion = l.GeographicRegion,
            SupportsOperations = l.SupportsOperations,
            MaxTrains = l.MaxTrains,
            MaxOperators = l.MaxOperators,
            SessionDuration = l.SessionDuration,
            ComplexityLevel = l.ComplexityLevel,
            HasDCC = l.HasDCC,
            HasJMRI = l.HasJMRI,
            HasRFIDReaders = l.HasRFIDReaders,
            HasCameras = l.HasCameras,
            HasSignalSystem = l.HasSignalSystem,
            AllowVirtualOperations = l.AllowVirtualOperations,
            AllowRemoteControl = l.AllowRemoteControl,
            StreamingEnabled = l.StreamingEnabled,
            StreamUrl = l.StreamUrl,
            TotalOperationsSessions = l.TotalOperationsSessions,
            LastSessionDate = l.LastSessionDate,
            AverageSessionRating = l.AverageSessionRating,
            Features = l.Features.ToList(),
            IntegrationMode = l.IntegrationMode.ToString(),
            SessionThemePolicy = l.SessionThemePolicy,
            DefaultEraTheme = l.DefaultEraTheme,
            AllowOperatorThemeOverride = l.AllowOperatorThemeOverride,
            SharedAt = l.SharedAt,
            ShareDescription = l.ShareDescription,
            ForkCount = l.ForkCount,
            ForkSourceId = l.ForkSourceId,
            ShareTags = l.ShareTags,
            ThumbnailSvg = l.ThumbnailSvg,
            IsFeatured = l.IsFeatured,
            CreatedAt = l.CreatedAt,
            UpdatedAt = l.UpdatedAt
        }).ToList();
    }
}
