/*
 * Pages through railroad historical events with optional filters and returns one page plus the
 * total match count. It starts from the full event set with EF Core global query filters removed,
 * then adds deleted, inactive, month-day and text-search conditions as requested. It counts the
 * filtered set, sorts it by month-day, then priority descending, then event year, and skips and
 * takes one page. The loaded entities are mapped to DTOs in memory, where the entity's anniversary
 * methods compute their derived values, and the handler logs the page position.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailroadHistory;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailroadHistory;

public class GetAllHistoricalEventsQueryHandler : IQueryHandler<GetAllHistoricalEventsQuery, GetAllHistoricalEventsResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<GetAllHistoricalEventsQueryHandler> _logger;

    public GetAllHistoricalEventsQueryHandler(
        IApplicationDbContext context,
        ILogger<GetAllHistoricalEventsQueryHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<GetAllHistoricalEventsResult> HandleAsync(
        GetAllHistoricalEventsQuery query,
        CancellationToken cancellationToken = default)
    {
        // Build base query - bypass global filters to allow Admin to see all events
        var dbQuery = _context.RailroadHistoricalEvents.IgnoreQueryFilters().AsQueryable();

        // Apply filters
        if (!query.IncludeDeleted)
        {
            // With global filters bypassed, soft-deleted rows come back only when IncludeDeleted
            // is set; both the count and the page see this condition.
            dbQuery = dbQuery.Where(e => e.DeletedAt == null);
        }

        if (!query.IncludeInactive)
        {
            dbQuery = dbQuery.Where(e => e.IsActive);
        }

        // Null and empty both mean no month-day filter. The match is exact string equality, so the
        // value must use the same format as the stored MonthDay.
        if (!string.IsNullOrEmpty(query.MonthDay))
        {
            dbQuery = dbQuery.Where(e => e.MonthDay == query.MonthDay);
        }

        if (!string.IsNullOrEmpty(query.SearchTerm))
        {
            // Both the term and each column are lowercased, so "Union" matches "union pacific".
            // RailroadName and Location are null-checked because they may be null.
            var searchTerm = query.SearchTerm.ToLower();
            dbQuery = dbQuery.Where(e =>
                e.Title.ToLower().Contains(searchTerm) ||
                e.ShortDescription.ToLower().Contains(searchTerm) ||
                e.DetailedDescription.ToLower().Contains(searchTerm) ||
                (e.RailroadName != null && e.RailroadName.ToLower().Contains(searchTerm)) ||
                (e.Location != null && e.Location.ToLower().Contains(searchTerm)));
        }

        // Get total count before pagination
        var totalCount = await dbQuery.CountAsync(cancellationToken);

        // Apply sorting (by month-day, then by priority, then by year)
        dbQuery = dbQuery
            .OrderBy(e => e.MonthDay)
            .ThenByDescending(e => e.Priority)
            .ThenBy(e => e.EventYear);

        // Apply pagination
        var skip = (query.PageNumber - 1) * query.PageSize;
        // The count above runs before ordering, which it does not need. Example: PageNumber 3 with
        // PageSize 20 gives skip 40, returning rows 41 to 60 of the sorted set.
        var events = await dbQuery
            .Skip(skip)
            .Take(query.PageSize)
            .ToListAsync(cancellationToken);

        // Map to DTOs
        var dtos = events.Select(e => new RailroadHistoricalEventDto
        {
            Id = e.Id,
            MonthDay = e.MonthDay,
            EventYear = e.EventYear,
            Title = e.Title,
            ShortDescription = e.ShortDescription,
            DetailedDescription = e.DetailedDescription,
            IsActive = e.IsActive,
            Priority = e.Priority,
            Location = e.Location,
            RailroadName = e.RailroadName,
            Country = e.Country,
            EventType = e.EventType,
            ImageUrl = e.ImageUrl,
            SourceUrls = e.SourceUrls,
            Keywords = e.Keywords,
            LastUsedAt = e.LastUsedAt,
            UseCount = e.UseCount,
            CreatedAt = e.CreatedAt,
            UpdatedAt = e.UpdatedAt,
            AnniversaryYears = e.GetAnniversaryYears(),
            IsMilestoneAnniversary = e.IsMilestoneAnniversary(),
            AnniversaryDisplayText = e.GetAnniversaryDisplayText()
        }).ToList();

        // Total pages is rounded up, so 45 matches at page size 20 gives ceil(2.25) = 3.
        _logger.LogInformation(
            "Retrieved {Count} of {TotalCount} historical events (Page {Page}/{TotalPages})",
            dtos.Count,
            totalCount,
            query.PageNumber,
            (int)Math.Ceiling(totalCount / (double)query.PageSize));

        return new GetAllHistoricalEventsResult
        {
            Events = dtos,
            TotalCount = totalCount,
            PageNumber = query.PageNumber,
            PageSize = query.PageSize
        };
    }
}
