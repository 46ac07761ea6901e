/*
 * Lists a museum's exhibits within the current organization as summary DTOs, newest first. Filters
 * are stacked on one IQueryable, so they all run as a single database query. Museum and tenant are
 * always filtered, status only when one is given, and soft-deleted rows are dropped unless
 * IncludeDeleted is set. No match yields a successful empty list. Any exception, including a
 * missing tenant, is logged and returned as a Failure.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Exhibits;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Queries.Exhibits;

public class GetExhibitsByMuseumQuery : IQuery<Result<List<ExhibitDto>>>
{
    public Guid MuseumId { get; set; }
    /// <summary>
    /// Null means exhibits of every status are returned.
    /// </summary>
    public ExhibitStatus? Status { get; set; }
    /// <summary>
    /// Exhibits with a DeletedAt value are left out unless this is set to true.
    /// </summary>
    public bool IncludeDeleted { get; set; } = false;
}

public class GetExhibitsByMuseumQueryHandler : IQueryHandler<GetExhibitsByMuseumQuery, Result<List<ExhibitDto>>>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<GetExhibitsByMuseumQueryHandler> _logger;

    public GetExhibitsByMuseumQueryHandler(
        IApplicationDbContext context,
        ILogger<GetExhibitsByMuseumQueryHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<Result<List<ExhibitDto>>> HandleAsync(
        GetExhibitsByMuseumQuery query,
        CancellationToken cancellationToken)
    {
        try
        {
            // The throw happens inside the try, so a missing tenant ends as the generic Failure
            // below.
            var orgId = _context.CurrentTenantId ?? throw new InvalidOperationException("No organization context available");

            var exhibitsQuery = _context.Exhibits
                .Where(e => e.MuseumId == query.MuseumId && e.OrganizationId == orgId);

            if (query.Status.HasValue)
                exhibitsQuery = exhibitsQuery.Where(e => e.Status == query.Status.Value);

            if (!query.IncludeDeleted)
                exhibitsQuery = exhibitsQuery.Where(e => e.DeletedAt == null);

            // Descending CreatedAt puts the most recently created exhibit first; the projection
            // pulls only the listed exhibit columns and no museum data.
            var exhibits = await exhibitsQuery
                .OrderByDescending(e => e.CreatedAt)
                .Select(e => new ExhibitDto
                {
                    Id = e.Id,
                    OrganizationId = e.OrganizationId,
                    MuseumId = e.MuseumId,
                    Name = e.Name,
                    Description = e.Description,
                    Status = e.Status,
                    StartDate = e.StartDate,
                    EndDate = e.EndDate,
                    ItemIds = e.ItemIds,
                    CuratorNotes = e.CuratorNotes,
                    PublicNotes = e.PublicNotes,
                    ThumbnailPhotoId = e.ThumbnailPhotoId,
                    CreatedAt = e.CreatedAt,
                    UpdatedAt = e.UpdatedAt,
                    DeletedAt = e.DeletedAt
                })
                .ToListAsync(cancellationToken);

            return Result<List<ExhibitDto>>.Success(exhibits);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting exhibits for museum {MuseumId}", query.MuseumId);
            return Result<List<ExhibitDto>>.Failure("An error occurred while retrieving exhibits");
        }
    }
}
