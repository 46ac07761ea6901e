/*
 * Loads one exhibit of the current organization and returns it as a single detail DTO wrapped in a
 * Result. The DTO carries the museum name, the rolling stock the exhibit lists by id, and the
 * exhibit's photos. The handler reads the exhibit first, then runs the rolling-stock and photo
 * reads keyed off it. Every read is filtered to the tenant id taken from the context. Any
 * exception, including a missing tenant, is logged and turned into a Failure rather than
 * propagating.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Exhibits;
using NorraTia.Application.DTOs.Photos;
using NorraTia.Application.DTOs.RollingStock;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Queries.Exhibits;

/// <summary>
/// Request for a single exhibit by its Id; an absent or foreign exhibit comes back as a Failure,
/// never as a null value.
/// </summary>
public class GetExhibitQuery : IQuery<Result<ExhibitDetailDto>>
{
    public Guid Id { get; set; }
}

public class GetExhibitQueryHandler : IQueryHandler<GetExhibitQuery, Result<ExhibitDetailDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<GetExhibitQueryHandler> _logger;

    public GetExhibitQueryHandler(
        IApplicationDbContext context,
        ILogger<GetExhibitQueryHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<Result<ExhibitDetailDto>> HandleAsync(
        GetExhibitQuery query,
        CancellationToken cancellationToken)
    {
        try
        {
            // The throw lands in the catch below, so a request without a tenant gets the generic
            // error message rather than the not-found one.
            var orgId = _context.CurrentTenantId ?? throw new InvalidOperationException("No organization context available");

            // Filtering on OrganizationId in the same predicate makes an exhibit of another
            // organization look exactly like a missing one, which is why the failure message
            // covers both cases.
            var exhibit = await _context.Exhibits
                .Include(e => e.Museum)
                .FirstOrDefaultAsync(e => e.Id == query.Id && e.OrganizationId == orgId, cancellationToken);

            if (exhibit == null)
                return Result<ExhibitDetailDto>.Failure("Exhibit not found or access denied");

            // Load items (rolling stock)
            var items = await _context.RollingStocks
                .Where(rs => exhibit.ItemIds.Contains(rs.Id) && rs.OrganizationId == orgId)
                .Select(rs => new RollingStockDto
                {
                    Id = rs.Id,
                    OrganizationId = rs.OrganizationId,
                    RoadNumber = rs.RoadNumber,
                    RoadName = rs.RoadName,
                    Description = rs.Notes,
                    Type = rs.Type,
                    Scale = rs.Scale,
                    LocationId = rs.LocationId
                })
                .ToListAsync(cancellationToken);

            // Load exhibit photos
            var photos = await _context.Photos
                .Where(p => p.EntityId == exhibit.Id && p.EntityType == "Exhibit" && p.OrganizationId == orgId)
                .Select(p => new PhotoDto
                {
                    Id = p.Id,
                    FileName = p.FileName,
                    StorageUrl = p.StorageUrl,
                    ThumbnailUrl = p.ThumbnailUrl,
                    Caption = p.Caption,
                    DisplayOrder = p.DisplayOrder,
                    IsPrimary = p.IsPrimary
                })
                .OrderBy(p => p.DisplayOrder)
                .ToListAsync(cancellationToken);

            // Items holds only the rolling stock found for ItemIds within this organization, so it
            // can have fewer entries than ItemIds; Photos arrive sorted by DisplayOrder, and
            // MuseumName reads the Museum navigation loaded by the Include above.
            var dto = new ExhibitDetailDto
            {
                Id = exhibit.Id,
                OrganizationId = exhibit.OrganizationId,
                MuseumId = exhibit.MuseumId,
                Name = exhibit.Name,
                Description = exhibit.Description,
                Status = exhibit.Status,
                StartDate = exhibit.StartDate,
                EndDate = exhibit.EndDate,
                ItemIds = exhibit.ItemIds.ToList(),
                CuratorNotes = exhibit.CuratorNotes,
                PublicNotes = exhibit.PublicNotes,
                ThumbnailPhotoId = exhibit.ThumbnailPhotoId,
                CreatedAt = exhibit.CreatedAt,
                UpdatedAt = exhibit.UpdatedAt,
                DeletedAt = exhibit.DeletedAt,
                MuseumName = exhibit.Museum.Name,
                Items = items,
                Photos = photos
            };

            return Result<ExhibitDetailDto>.Success(dto);
        }
        catch (Exception ex)
        {
            // The exception details reach only the log; the caller sees just the fixed message
            // returned below.
            _logger.LogError(ex, "Error getting exhibit {ExhibitId}", query.Id);
            return Result<ExhibitDetailDto>.Failure("An error occurred while retrieving the exhibit");
        }
    }
}
