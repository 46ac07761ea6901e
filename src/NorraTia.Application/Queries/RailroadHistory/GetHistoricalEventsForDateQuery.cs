using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailroadHistory;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailroadHistory;

/// <summary>
/// Query to get historical events for a specific month-day
/// </summary>
public class GetHistoricalEventsForDateQuery : IQuery<GetHistoricalEventsForDateResult>
{
    /// <summary>
    /// Month-Day in MM-DD format (e.g., "07-04" for July 4th)
    /// </summary>
    public string MonthDay { get; set; } = string.Empty;

    /// <summary>
    /// Only return active events (default: true)
    /// </summary>
    public bool ActiveOnly { get; set; } = true;

    /// <summary>
    /// Prioritize milestone anniversaries (25th, 50th, 100th, etc.) (default: true)
    /// </summary>
    public bool PrioritizeMilestones { get; set; } = true;

    /// <summary>
    /// Maximum number of events to return (0 = no limit, default: 10)
    /// </summary>
    public int MaxResults { get; set; } = 10;
}

/// <summary>
/// Result for historical events query
/// </summary>
public class GetHistoricalEventsForDateResult
{
    public List<RailroadHistoricalEventDto> Events { get; set; } = new();
    public string MonthDay { get; set; } = string.Empty;
    public int TotalCount { get; set; }
}

/// <summary>
/// Handler for getting historical events by month-day
/// </summary>
public class GetHistoricalEventsForDateQueryHandler : IQueryHandler<GetHistoricalEventsForDateQuery, GetHistoricalEventsForDateResult>
{
    private readonly IApplicationDbContext _context;

    public GetHistoricalEventsForDateQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<GetHistoricalEventsForDateResult> HandleAsync(
        GetHistoricalEventsForDateQuery query,
        CancellationToken cancellationToken = default)
    {
        // MonthDay is required and compared exactly, so a value in another format matches nothing
        // rather than failing.
        if (string.IsNullOrWhiteSpace(query.MonthDay))
        {
            throw new ArgumentException("Month-Day is required", nameof(query.MonthDay));
        }

        // TotalCount counts every matching event before MaxResults is applied, so it can exceed
        // Events.Count.
        var dbQuery = _context.RailroadHistoricalEvents
            .Where(e => e.MonthDay == query.MonthDay && e.DeletedAt == null);

        if (query.ActiveOnly)
        {
            dbQuery = dbQuery.Where(e => e.IsActive);
        }

        // Get total count before applying the limit
        var totalCount = await dbQuery.CountAsync(cancellationToken);

        // Order by priority (if milestones are prioritized, they come first)
        if (query.PrioritizeMilestones)
        {
            // Order by: milestone status DESC, priority DESC, last used, use count
            dbQuery = dbQuery
                .OrderByDescending(e => (DateTime.UtcNow.Year - e.EventYear) % 25 == 0 || (DateTime.UtcNow.Year - e.EventYear) % 10 == 0)
                .ThenByDescending(e => e.Priority)
                .ThenBy(e => e.LastUsedAt ?? DateTime.MinValue)
                .ThenBy(e => e.UseCount);
        }
        else
        {
            // Within equal Priority, events never used come first (null LastUsedAt is treated as
            // MinValue), then the least recently used, then the lowest UseCount. This rotates
            // which events are shown.
            dbQuery = dbQuery
                .OrderByDescending(e => e.Priority)
                .ThenBy(e => e.LastUsedAt ?? DateTime.MinValue)
                .ThenBy(e => e.UseCount);
        }

        // Apply max results limit
        if (query.MaxResults > 0)
        {
            // A MaxResults of 0 or below applies no limit.
            dbQuery = dbQuery.Take(query.MaxResults);
        }

        var events = await dbQuery.ToListAsync(cancellationToken);

        var eventDtos = events.Select(e => new RailroadHistoricalEventDto
        {
            Id = e.Id,
            PublicId = e.PublicId,
            MonthDay = e.MonthDay,
            EventYear = e.EventYear,
            Title = e.Title,
            ShortDescription = e.ShortDescription,
            DetailedDescription = e.DetailedDescription,
            EventType = e.EventType,
            RailroadName = e.RailroadName,
            Location = e.Location,
            Country = e.Country,
            Keywords = e.Keywords,
            SourceUrls = e.SourceUrls,
            SourceUrl = e.SourceUrl,
            SourceAttribution = e.SourceAttribution,
            ImageUrl = e.ImageUrl,
            IsActive = e.IsActive,
            Priority = e.Priority,
            LastUsedAt = e.LastUsedAt,
            UseCount = e.UseCount,
            AnniversaryYears = e.GetAnniversaryYears(),
            IsMilestoneAnniversary = e.IsMilestoneAnniversary(),
            AnniversaryDisplayText = e.GetAnniversaryDisplayText(),
            CreatedAt = e.CreatedAt,
            UpdatedAt = e.UpdatedAt,
            // Content rating and sensitivity fields
            ContentRating = e.ContentRating,
            ContentWarnings = e.ContentWarnings,
            FatalityCount = e.FatalityCount,
            InjuryCount = e.InjuryCount
        }).ToList();

        return new GetHistoricalEventsForDateResult
        {
            Events = eventDtos,
            TotalCount = totalCount,
            MonthDay = query.MonthDay
        };
    }
}
