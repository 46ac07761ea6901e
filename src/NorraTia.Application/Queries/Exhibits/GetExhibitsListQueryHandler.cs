/*
 * Returns one page of an organization's exhibits, but only after confirming that the requesting
 * user holds an active membership in it. HandleAsync builds a single EF Core query from the
 * organization's non-deleted exhibits. It narrows that query by optional status and search term,
 * counts the matches, sorts and pages them, and projects each row into a list DTO, with
 * FormatDateRange supplying the date label. Exceptions are logged and returned as a failed Result
 * instead of being thrown.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Museums;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Exhibits;

public class GetExhibitsListQueryHandler : IQueryHandler<GetExhibitsListQuery, Result<GetExhibitsListResult>>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<GetExhibitsListQueryHandler> _logger;

    public GetExhibitsListQueryHandler(
        IApplicationDbContext context,
        ILogger<GetExhibitsListQueryHandler> logger)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<Result<GetExhibitsListResult>> HandleAsync(GetExhibitsListQuery query, CancellationToken cancellationToken)
    {
        try
        {
            // Check if user is a member
            var isMember = await _context.OrganizationMemberships
                .AnyAsync(om => om.OrganizationId == query.OrganizationId
                             && om.UserId == query.RequestingUserId
                             && om.DeletedAt == null, cancellationToken);

            if (!isMember)
            {
                return Result<GetExhibitsListResult>.Failure("You are not a member of this organization.");
            }

            var exhibitsQuery = _context.Exhibits
                .Where(e => e.OrganizationId == query.OrganizationId
                         && e.DeletedAt == null);

            // Filter by status
            if (query.Status.HasValue)
            {
                exhibitsQuery = exhibitsQuery.Where(e => e.Status == query.Status.Value);
            }

            // Search term
            if (!string.IsNullOrEmpty(query.SearchTerm))
            {
                // Lowercasing both the term and each field makes the substring match ignore case.
                // Description and PublicNotes are null-checked because they are optional.
                var searchLower = query.SearchTerm.ToLower();
                exhibitsQuery = exhibitsQuery.Where(e =>
                    e.Name.ToLower().Contains(searchLower) ||
                    (e.Description != null && e.Description.ToLower().Contains(searchLower)) ||
                    (e.PublicNotes != null && e.PublicNotes.ToLower().Contains(searchLower)));
            }

            // The count runs before sorting and paging, so it covers every filtered exhibit and
            // lets callers work out how many pages exist.
            var totalCount = await exhibitsQuery.CountAsync(cancellationToken);

            // Sort
            exhibitsQuery = query.SortBy?.ToLower() switch
            {
                "name" => query.SortDescending
                    ? exhibitsQuery.OrderByDescending(e => e.Name)
                    : exhibitsQuery.OrderBy(e => e.Name),
                "status" => query.SortDescending
                    ? exhibitsQuery.OrderByDescending(e => e.Status)
                    : exhibitsQuery.OrderBy(e => e.Status),
                "startdate" => query.SortDescending
                    ? exhibitsQuery.OrderByDescending(e => e.StartDate)
                    : exhibitsQuery.OrderBy(e => e.StartDate),
                "createdat" => query.SortDescending
                    ? exhibitsQuery.OrderByDescending(e => e.CreatedAt)
                    : exhibitsQuery.OrderBy(e => e.CreatedAt),
                _ => exhibitsQuery.OrderBy(e => e.Name)
            };

            // Paginate
            var skip = (query.PageNumber - 1) * query.PageSize;
            // Page numbers start at 1, so PageNumber 3 with PageSize 20 skips 40 rows and returns
            // rows 41 through 60.
            var pagedExhibits = exhibitsQuery.Skip(skip).Take(query.PageSize);

            // PhotoCount counts only photos without DeletedAt. ThumbnailUrl stays null when there
            // is no ThumbnailPhotoId or no matching photo. UpdatedAt falls back to CreatedAt for
            // exhibits that were never updated.
            var exhibits = await pagedExhibits
                .Select(e => new ExhibitListDto
                {
                    Id = e.Id,
                    Name = e.Name,
                    Description = e.Description,
                    Status = e.Status,
                    StatusName = e.Status.ToString(),
                    StartDate = e.StartDate,
                    EndDate = e.EndDate,
                    DateRangeDisplay = FormatDateRange(e.StartDate, e.EndDate),
                    ItemCount = e.ItemIds.Count,
                    PhotoCount = e.Photos.Count(p => p.DeletedAt == null),
                    ThumbnailUrl = e.ThumbnailPhotoId.HasValue
                        ? _context.Photos
                            .Where(p => p.Id == e.ThumbnailPhotoId.Value)
                            .Select(p => p.StorageUrl)
                            .FirstOrDefault()
                        : null,
                    CreatedAt = e.CreatedAt,
                    UpdatedAt = e.UpdatedAt ?? e.CreatedAt
                })
                .ToListAsync(cancellationToken);

            return Result<GetExhibitsListResult>.Success(new GetExhibitsListResult
            {
                Exhibits = exhibits,
                TotalCount = totalCount,
                PageNumber = query.PageNumber,
                PageSize = query.PageSize
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error fetching exhibits list for organization {OrgId}", query.OrganizationId);
            // The exception message is copied into the failure text, and the organization id goes
            // into the log.
            return Result<GetExhibitsListResult>.Failure($"Failed to fetch exhibits: {ex.Message}");
        }
    }

    /// <summary>
    /// A start date alone gives "start - Ongoing", an end date alone gives "Until end", both give
    /// "start - end", and neither gives "Permanent". Dates use an abbreviated month, the day and a
    /// four-digit year.
    /// </summary>
    private static string FormatDateRange(DateTime? from, DateTime? to)
    {
        if (!from.HasValue && !to.HasValue)
        {
            return "Permanent";
        }

        if (from.HasValue && !to.HasValue)
        {
            return $"{from.Value:MMM d, yyyy} - Ongoing";
        }

        if (!from.HasValue && to.HasValue)
        {
            return $"Until {to.Value:MMM d, yyyy}";
        }

        if (from.HasValue && to.HasValue)
        {
            return $"{from.Value:MMM d, yyyy} - {to.Value:MMM d, yyyy}";
        }

        return "Permanent";
    }
}
