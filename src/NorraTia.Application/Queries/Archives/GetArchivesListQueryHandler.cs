/*
 * Returns one page of an organization's non-deleted archives, but only to a user who is a member
 * of that organization. HandleAsync checks membership, then builds an EF Core query by adding
 * optional filters and a search term, counts the matches, and sorts and pages them. Each row on
 * the page becomes a list DTO with photo and document counts, and FormatDateRange supplies its
 * year-range text. Any exception is logged and returned as a failed Result rather than thrown.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Museums;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Queries.Archives;

/// <summary>
/// Handler for GetArchivesListQuery.
/// Retrieves all archives for an organization with filtering, sorting, and pagination.
/// </summary>
public class GetArchivesListQueryHandler : IQueryHandler<GetArchivesListQuery, Result<GetArchivesListResult>>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<GetArchivesListQueryHandler> _logger;

    public GetArchivesListQueryHandler(
        IApplicationDbContext context,
        ILogger<GetArchivesListQueryHandler> logger)
    {
        // Null dependencies fail here when the handler is built, rather than later in the middle
        // of a query.
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Handles the GetArchivesListQuery.
    /// </summary>
    /// <param name="query">The query with filters and pagination.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Result with archives list and pagination info.</returns>
    public async Task<Result<GetArchivesListResult>> HandleAsync(
        GetArchivesListQuery query,
        CancellationToken cancellationToken)
    {
        // Everything inside the try, including database errors and cancellation, ends in a failed
        // Result instead of propagating to the caller.
        try
        {
            // STEP 1: Validate user is member of organization
            var isMember = await _context.OrganizationMemberships
                .AnyAsync(om => 
                    om.OrganizationId == query.OrganizationId && 
                    om.UserId == query.RequestingUserId &&
                    om.DeletedAt == null,
                    cancellationToken);

            // Membership ignores soft-deleted rows. A non-member gets a failure before any archive
            // is read.
            if (!isMember)
            {
                return Result<GetArchivesListResult>.Failure("You are not a member of this organization.");
            }

            // STEP 2: Build query with filters
            var archivesQuery = _context.Archives
                .Where(a => a.OrganizationId == query.OrganizationId && a.DeletedAt == null);

            // Apply filters
            if (query.ArchiveType.HasValue)
            {
                // Each Where is added to the same IQueryable, so the filters combine with AND.
                // Nothing runs against the database until CountAsync.
                archivesQuery = archivesQuery.Where(a => a.ArchiveType == query.ArchiveType.Value);
            }

            if (!string.IsNullOrEmpty(query.Railroad))
            {
                // This is a substring match, and archives with no railroad are excluded whenever
                // this filter is set.
                archivesQuery = archivesQuery.Where(a => a.Railroad != null && a.Railroad.Contains(query.Railroad));
            }

            if (query.DateFromStart.HasValue)
            {
                // Archives with a null DateFrom pass both date bounds, so undated archives stay in
                // every date-filtered result. For example, with DateFromStart at 1900, an undated
                // archive is kept while one dated 1899 is dropped.
                archivesQuery = archivesQuery.Where(a => a.DateFrom == null || a.DateFrom >= query.DateFromStart.Value);
            }

            if (query.DateFromEnd.HasValue)
            {
                archivesQuery = archivesQuery.Where(a => a.DateFrom == null || a.DateFrom <= query.DateFromEnd.Value);
            }

            if (query.IsPubliclyVisible.HasValue)
            {
                archivesQuery = archivesQuery.Where(a => a.IsPubliclyVisible == query.IsPubliclyVisible.Value);
            }

            if (query.IsDigitized.HasValue)
            {
                archivesQuery = archivesQuery.Where(a => a.IsDigitized == query.IsDigitized.Value);
            }

            // Search term (case-insensitive)
            if (!string.IsNullOrEmpty(query.SearchTerm))
            {
                // The term and every searched field are lowered, so matching ignores case. The
                // term is matched against name, description, catalog number and railroad with OR,
                // and null fields are skipped.
                var searchLower = query.SearchTerm.ToLower();
                archivesQuery = archivesQuery.Where(a =>
                    a.Name.ToLower().Contains(searchLower) ||
                    (a.Description != null && a.Description.ToLower().Contains(searchLower)) ||
                    (a.CatalogNumber != null && a.CatalogNumber.ToLower().Contains(searchLower)) ||
                    (a.Railroad != null && a.Railroad.ToLower().Contains(searchLower)));
            }

            // STEP 3: Get total count before pagination
            var totalCount = await archivesQuery.CountAsync(cancellationToken);

            // STEP 4: Apply sorting
            archivesQuery = query.SortBy.ToLower() switch
            {
                "name" => query.SortDescending
                    ? archivesQuery.OrderByDescending(a => a.Name)
                    : archivesQuery.OrderBy(a => a.Name),
                "catalognumber" => query.SortDescending
                    ? archivesQuery.OrderByDescending(a => a.CatalogNumber)
                    : archivesQuery.OrderBy(a => a.CatalogNumber),
                "archivetype" => query.SortDescending
                    ? archivesQuery.OrderByDescending(a => a.ArchiveType)
                    : archivesQuery.OrderBy(a => a.ArchiveType),
                "datefrom" => query.SortDescending
                    ? archivesQuery.OrderByDescending(a => a.DateFrom)
                    : archivesQuery.OrderBy(a => a.DateFrom),
                "createdat" => query.SortDescending
                    ? archivesQuery.OrderByDescending(a => a.CreatedAt)
                    : archivesQuery.OrderBy(a => a.CreatedAt),
                _ => archivesQuery.OrderBy(a => a.Name) // Default
            };

            // STEP 5: Apply pagination
            var skip = (query.PageNumber - 1) * query.PageSize;
            // The count was taken before Skip and Take, so it covers every match and not just this
            // page. For example, PageNumber 3 with PageSize 20 skips 40 rows and returns rows 41
            // to 60. The projection below gives each row its non-deleted photos and the
            // non-deleted documents whose LinkedEntityType is "Archive" and whose LinkedEntityId
            // equals the archive's Id. UpdatedAt falls back to CreatedAt when it is null.
            var pagedQuery = archivesQuery.Skip(skip).Take(query.PageSize);

            // STEP 6: Project to DTO with aggregates
            var archives = await pagedQuery.Select(a => new ArchiveListDto
            {
                Id = a.Id,
                Name = a.Name,
                CatalogNumber = a.CatalogNumber,
                ArchiveType = a.ArchiveType,
                ArchiveTypeName = a.ArchiveType.ToString(),
                DateFrom = a.DateFrom,
                DateTo = a.DateTo,
                DateRangeDisplay = FormatDateRange(a.DateFrom, a.DateTo),
                Railroad = a.Railroad,
                IsDigitized = a.IsDigitized,
                ThumbnailUrl = a.ThumbnailUrl,
                IsPubliclyVisible = a.IsPubliclyVisible,
                PhotoCount = a.Photos.Count(p => p.DeletedAt == null),
                DocumentCount = _context.Documents.Count(d => 
                    d.LinkedEntityId == a.Id && 
                    d.LinkedEntityType == "Archive" && 
                    d.DeletedAt == null),
                CreatedAt = a.CreatedAt,
                UpdatedAt = a.UpdatedAt ?? a.CreatedAt
            }).ToListAsync(cancellationToken);

            // Archives holds only the current page, while TotalCount lets callers work out the
            // page count. For example, 45 matches at size 20 gives 3 pages.
            return Result<GetArchivesListResult>.Success(new GetArchivesListResult
            {
                Archives = archives,
                TotalCount = totalCount,
                PageNumber = query.PageNumber,
                PageSize = query.PageSize
            });
        }
        catch (Exception ex)
        {
            // The organization id is logged with the exception, and the exception message is
            // passed back in the failure text.
            _logger.LogError(ex, "Error fetching archives list for organization {OrgId}", query.OrganizationId);
            return Result<GetArchivesListResult>.Failure($"Failed to fetch archives: {ex.Message}");
        }
    }

    /// <summary>
    /// Formats date range for display.
    /// </summary>
    private static string FormatDateRange(DateTime? from, DateTime? to)
    {
        // Only the year of each date is shown, and an open end is marked with a dash. For example,
        // 1890 and 1910 give "1890 - 1910", 1890 alone gives "1890 -", and 1910 alone gives "-
        // 1910".
        if (!from.HasValue && !to.HasValue)
            return "Unknown";

        if (from.HasValue && !to.HasValue)
            return $"{from.Value:yyyy} -";

        if (!from.HasValue && to.HasValue)
            return $"- {to.Value:yyyy}";

        if (from.HasValue && to.HasValue)
            return $"{from.Value:yyyy} - {to.Value:yyyy}";

        // The four checks above cover every combination of present and missing dates, so this
        // return is reached only because every path must return a value.
        return "Unknown";
    }
}
