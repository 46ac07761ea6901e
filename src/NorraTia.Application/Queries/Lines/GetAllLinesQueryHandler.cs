/*
 * Builds one filtered query over active, non-deleted lines, counts the matches, then sorts, pages
 * and projects each row to a list item. It finally marks which of those items the caller actively
 * belongs to. Membership line IDs are read into memory first and then used as Contains filters, so
 * one request can reach the database up to five times. Private lines appear only to their active
 * members. Any exception is logged and turned into an empty page rather than thrown.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Lines;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Lines;

public class GetAllLinesQueryHandler : IQueryHandler<GetAllLinesQuery, GetAllLinesResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<GetAllLinesQueryHandler> _logger;

    public GetAllLinesQueryHandler(
        IApplicationDbContext context,
        ILogger<GetAllLinesQueryHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// The total is counted after every filter but before sorting and paging, so TotalCount covers
    /// all matches while Lines holds one page. For example, page 3 at size 20 skips 40 rows. A
    /// SortBy value other than WireCount, Recent or Name falls back to descending member count.
    /// </summary>
    public async Task<GetAllLinesResult> HandleAsync(
        GetAllLinesQuery query,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The base set excludes soft-deleted and inactive lines, and every later condition is
            // added on top of it.
            var linesQuery = _context.Lines
                .Include(l => l.Owner)
                .Where(l => l.DeletedAt == null && l.IsActive)
                .AsQueryable();

            // Apply search filter
            if (!string.IsNullOrWhiteSpace(query.SearchTerm))
            {
                // Both sides are lowered, so matching ignores case. The term is a substring match
                // against name, description, category or region, and null optional fields are
                // skipped; for example "north" matches a Region of "Northern Hills".
                var searchLower = query.SearchTerm.ToLower();
                linesQuery = linesQuery.Where(l =>
                    l.Name.ToLower().Contains(searchLower) ||
                    (l.Description != null && l.Description.ToLower().Contains(searchLower)) ||
                    (l.Category != null && l.Category.ToLower().Contains(searchLower)) ||
                    (l.Region != null && l.Region.ToLower().Contains(searchLower)));
            }

            // Apply filters
            if (!string.IsNullOrWhiteSpace(query.LineType))
            {
                // Type, category and region are exact, case-sensitive comparisons, unlike the
                // search term.
                linesQuery = linesQuery.Where(l => l.LineType == query.LineType);
            }

            if (!string.IsNullOrWhiteSpace(query.Category))
            {
                linesQuery = linesQuery.Where(l => l.Category == query.Category);
            }

            if (!string.IsNullOrWhiteSpace(query.Region))
            {
                linesQuery = linesQuery.Where(l => l.Region == query.Region);
            }

            // Applied only when set, so null lists featured and unfeatured lines alike.
            if (query.IsFeatured.HasValue)
            {
                linesQuery = linesQuery.Where(l => l.IsFeatured == query.IsFeatured.Value);
            }

            // Filter by user membership
            if (query.MyLinesOnly == true && query.CurrentUserId.HasValue)
            {
                // Only the caller's non-deleted memberships with status Active count, so pending
                // ones are excluded. With MyLinesOnly true but no user ID, this branch is skipped
                // and every visible line is listed.
                var userLineIds = await _context.LineMemberships
                    .Where(lm => lm.DeletedAt == null && lm.UserId == query.CurrentUserId.Value && lm.Status == "Active")
                    .Select(lm => lm.LineId)
                    .ToListAsync(cancellationToken);

                linesQuery = linesQuery.Where(l => userLineIds.Contains(l.Id));
            }

            // Get public lines only (unless user is viewing their own lines)
            if (query.CurrentUserId.HasValue)
            {
                // Fetched whenever the caller is known, whether or not the MyLinesOnly branch
                // already ran.
                var userLineIds = await _context.LineMemberships
                    .Where(lm => lm.DeletedAt == null && lm.UserId == query.CurrentUserId.Value && lm.Status == "Active")
                    .Select(lm => lm.LineId)
                    .ToListAsync(cancellationToken);

                // A logged-in caller sees every public line plus private lines they actively
                // belong to.
                linesQuery = linesQuery.Where(l => !l.IsPrivate || userLineIds.Contains(l.Id));
            }
            else
            {
                // Anonymous callers see public lines only.
                linesQuery = linesQuery.Where(l => !l.IsPrivate);
            }

            // Get total count
            var totalCount = await linesQuery.CountAsync(cancellationToken);

            // Apply sorting
            linesQuery = query.SortBy switch
            {
                "WireCount" => linesQuery.OrderByDescending(l => l.WireCount),
                "Recent" => linesQuery.OrderByDescending(l => l.CreatedAt),
                "Name" => linesQuery.OrderBy(l => l.Name),
                _ => linesQuery.OrderByDescending(l => l.MemberCount) // Default to MemberCount
            };

            // Apply pagination and project to DTO
            var lines = await linesQuery
                .Skip((query.PageNumber - 1) * query.PageSize)
                .Take(query.PageSize)
                .Select(l => new LineListDto
                {
                    Id = l.Id,
                    PublicId = l.PublicId,
                    Name = l.Name,
                    Slug = l.Slug,
                    Description = l.Description,
                    CoverImageUrl = l.CoverImageUrl,
                    IconUrl = l.IconUrl,
                    LineType = l.LineType,
                    Category = l.Category,
                    Region = l.Region,
                    OwnerId = l.OwnerId,
                    OwnerName = l.Owner.UserName ?? "Unknown",
                    MemberCount = l.MemberCount,
                    WireCount = l.WireCount,
                    ActiveMemberCount = l.ActiveMemberCount,
                    IsPrivate = l.IsPrivate,
                    IsFeatured = l.IsFeatured,
                    IsVerified = l.IsVerified,
                    IsMember = false // Will be set below if user is logged in
                })
                .ToListAsync(cancellationToken);

            // Check membership for each line if user is logged in
            if (query.CurrentUserId.HasValue && lines.Any())
            {
                // Membership is checked only for the IDs on this page, so marking IsMember costs
                // one query however many lines matched.
                var lineIds = lines.Select(l => l.Id).ToList();
                var userMemberships = await _context.LineMemberships
                    .Where(lm => lm.DeletedAt == null && 
                                lm.UserId == query.CurrentUserId.Value && 
                                lineIds.Contains(lm.LineId) && 
                                lm.Status == "Active")
                    .Select(lm => lm.LineId)
                    .ToListAsync(cancellationToken);

                // Each item starts with IsMember false from the projection and becomes true when
                // its ID is among the caller's active memberships.
                foreach (var line in lines)
                {
                    line.IsMember = userMemberships.Contains(line.Id);
                }
            }

            // PageNumber and PageSize echo the request so that TotalPages can be derived from
            // TotalCount.
            return new GetAllLinesResult
            {
                Lines = lines,
                TotalCount = totalCount,
                PageNumber = query.PageNumber,
                PageSize = query.PageSize
            };
        }
        catch (Exception ex)
        {
            // The error is not rethrown. The caller gets an empty page with a zero total, which
            // looks the same as no matches apart from this log entry.
            _logger.LogError(ex, "Error getting all Lines. SearchTerm: {SearchTerm}", query.SearchTerm);
            return new GetAllLinesResult
            {
                Lines = new List<LineListDto>(),
                TotalCount = 0,
                PageNumber = query.PageNumber,
                PageSize = query.PageSize
            };
        }
    }
}
