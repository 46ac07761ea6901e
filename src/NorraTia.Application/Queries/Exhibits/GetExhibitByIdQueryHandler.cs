/*
 * Returns one exhibit as a DTO, but only after confirming the requesting user holds a non-deleted
 * membership in the given organization. The membership check and the exhibit lookup are two
 * separate queries run in that order, and the lookup is skipped when the check fails. The exhibit
 * is projected straight into the DTO inside the query, including a thumbnail URL subquery and a
 * count of non-deleted photos. Every outcome, including exceptions caught here, comes back as a
 * Result rather than being thrown.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Exhibits;
using NorraTia.Application.DTOs.Museums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Exhibits;

/// <summary>
/// Handles fetching a single exhibit by ID.
/// Verifies organization membership before returning data.
/// </summary>
public class GetExhibitByIdQueryHandler : IQueryHandler<GetExhibitByIdQuery, Result<ExhibitDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<GetExhibitByIdQueryHandler> _logger;

    public GetExhibitByIdQueryHandler(
        IApplicationDbContext context,
        ILogger<GetExhibitByIdQueryHandler> logger)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<Result<ExhibitDto>> HandleAsync(GetExhibitByIdQuery query, CancellationToken cancellationToken)
    {
        try
        {
            // Memberships with DeletedAt set do not count, so a removed member is refused even if
            // the row still exists.
            var isMember = await _context.OrganizationMemberships
                .AnyAsync(
                    om => om.OrganizationId == query.OrganizationId &&
                          om.UserId == query.RequestingUserId &&
                          om.DeletedAt == null,
                    cancellationToken);

            if (!isMember)
                return Result<ExhibitDto>.Failure("You are not a member of this organization.");

            // Filtering on OrganizationId too means an exhibit from another organization reads as
            // not found, even for a member of the requested one; soft-deleted exhibits are
            // excluded the same way.
            var exhibitDto = await _context.Exhibits
                .Where(e => e.Id == query.ExhibitId &&
                            e.OrganizationId == query.OrganizationId &&
                            e.DeletedAt == null)
                .Select(e => new ExhibitDto
                {
                    Id = e.Id,
                    OrganizationId = e.OrganizationId,
                    MuseumId = e.MuseumId,
                    Name = e.Name,
                    Description = e.Description,
                    Status = e.Status,
                    StatusName = e.Status.ToString(),
                    StartDate = e.StartDate,
                    EndDate = e.EndDate,
                    DateRangeDisplay = FormatDateRange(e.StartDate, e.EndDate),
                    ItemIds = e.ItemIds,
                    ItemCount = e.ItemIds.Count,
                    CuratorNotes = e.CuratorNotes,
                    PublicNotes = e.PublicNotes,
                    ThumbnailPhotoId = e.ThumbnailPhotoId,
                    ThumbnailUrl = e.ThumbnailPhotoId.HasValue
                        ? _context.Photos
                            .Where(p => p.Id == e.ThumbnailPhotoId.Value)
                            .Select(p => p.StorageUrl)
                            .FirstOrDefault()
                        : null,
                    PhotoCount = e.Photos.Count(p => p.DeletedAt == null),
                    CreatedAt = e.CreatedAt,
                    UpdatedAt = e.UpdatedAt ?? e.CreatedAt
                })
                .FirstOrDefaultAsync(cancellationToken);

            // Null here covers a missing ID, an organization mismatch and a soft-deleted exhibit
            // alike, all with one message.
            if (exhibitDto == null)
                return Result<ExhibitDto>.Failure("Exhibit not found.");

            return Result<ExhibitDto>.Success(exhibitDto);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error fetching exhibit {ExhibitId}", query.ExhibitId);
            // The exception message is passed through to the caller in the failure text.
            return Result<ExhibitDto>.Failure($"Failed to fetch exhibit: {ex.Message}");
        }
    }

    /// <summary>
    /// Each missing end is spelled out: no dates gives "Permanent", only a start gives "start -
    /// Ongoing", only an end gives "Until end", with dates in the MMM d, yyyy pattern.
    /// </summary>
    private static string? FormatDateRange(DateTime? from, DateTime? to)
    {
        if (!from.HasValue && !to.HasValue) return "Permanent";
        if (from.HasValue && !to.HasValue) return $"{from.Value:MMM d, yyyy} - Ongoing";
        if (!from.HasValue && to.HasValue) return $"Until {to.Value:MMM d, yyyy}";
        if (from.HasValue && to.HasValue) return $"{from.Value:MMM d, yyyy} - {to.Value:MMM d, yyyy}";
        return "Permanent";
    }
}
