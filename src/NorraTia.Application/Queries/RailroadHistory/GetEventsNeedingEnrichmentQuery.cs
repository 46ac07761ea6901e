using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailroadHistory;

/// <summary>
/// Query to find events that need enrichment (short descriptions, missing details).
/// </summary>
public class GetEventsNeedingEnrichmentQuery : IQuery<GetEventsNeedingEnrichmentResult>
{
    /// <summary>
    /// Minimum description length to be considered "complete".
    /// Events with shorter descriptions will be returned.
    /// </summary>
    public int MinDescriptionLength { get; set; } = 200;

    /// <summary>
    /// Maximum number of events to return.
    /// </summary>
    public int Limit { get; set; } = 10;

    /// <summary>
    /// Only return active events.
    /// </summary>
    public bool OnlyActive { get; set; } = true;

    /// <summary>
    /// Prioritize upcoming events (within next 7 days).
    /// </summary>
    public bool PrioritizeUpcoming { get; set; } = true;
}

public class GetEventsNeedingEnrichmentResult
{
    public List<EventNeedingEnrichmentDto> Events { get; set; } = new();
    public int TotalNeedingEnrichment { get; set; }
}

public class EventNeedingEnrichmentDto
{
    public Guid Id { get; set; }
    public string MonthDay { get; set; } = string.Empty;
    public int EventYear { get; set; }
    public string Title { get; set; } = string.Empty;
    public string? ShortDescription { get; set; }
    public int CurrentDescriptionLength { get; set; }
    public int Priority { get; set; }

    /// <summary>
    /// True if this event has an upcoming anniversary within 7 days.
    /// </summary>
    public bool HasUpcomingAnniversary { get; set; }
}

/// <summary>
/// Lists undeleted events whose DetailedDescription is null or shorter than MinDescriptionLength.
/// Short ones come first so they can be picked for enrichment.
/// </summary>
public class GetEventsNeedingEnrichmentQueryHandler : IQueryHandler<GetEventsNeedingEnrichmentQuery, GetEventsNeedingEnrichmentResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<GetEventsNeedingEnrichmentQueryHandler> _logger;

    public GetEventsNeedingEnrichmentQueryHandler(
        IApplicationDbContext context,
        ILogger<GetEventsNeedingEnrichmentQueryHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<GetEventsNeedingEnrichmentResult> HandleAsync(
        GetEventsNeedingEnrichmentQuery query,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Get upcoming dates for priority ordering
            var today = DateTime.UtcNow;
            // Upcoming dates use UTC and the same "MM-dd" form as MonthDay. Range(0, 7) covers
            // today plus the next six days. Across a year end this yields e.g. "12-29" through
            // "01-04".
            var todayMonthDay = today.ToString("MM-dd");
            var upcomingDates = Enumerable.Range(0, 7)
                .Select(i => today.AddDays(i).ToString("MM-dd"))
                .ToList();

            // Query events needing enrichment:
            // - DetailedDescription is null or shorter than minimum
            // - IsActive if specified
            var baseQuery = _context.RailroadHistoricalEvents
                .Where(e => e.DeletedAt == null);

            // Deleted rows are always excluded; inactive rows are excluded only when OnlyActive is
            // set.
            if (query.OnlyActive)
            {
                baseQuery = baseQuery.Where(e => e.IsActive);
            }

            // Filter for events needing enrichment
            baseQuery = baseQuery.Where(e =>
                e.DetailedDescription == null ||
                e.DetailedDescription.Length < query.MinDescriptionLength);

            // Get total count
            var totalCount = await baseQuery.CountAsync(cancellationToken);

            // Apply ordering
            IQueryable<Domain.Entities.RailroadHistoricalEvent> orderedQuery;

            // The bool key sorts true before false when descending, so events in the 7-day window
            // lead. Within that, higher Priority comes first, then shorter descriptions, with null
            // counted as length 0.
            if (query.PrioritizeUpcoming)
            {
                // Prioritize events with upcoming anniversaries
                orderedQuery = baseQuery
                    .OrderByDescending(e => upcomingDates.Contains(e.MonthDay))
                    .ThenByDescending(e => e.Priority)
                    .ThenBy(e => e.DetailedDescription == null ? 0 : e.DetailedDescription.Length);
            }
            else
            {
                // Just order by priority and shortest description
                orderedQuery = baseQuery
                    .OrderByDescending(e => e.Priority)
                    .ThenBy(e => e.DetailedDescription == null ? 0 : e.DetailedDescription.Length);
            }

            // Execute query with limit
            var events = await orderedQuery
                .Take(query.Limit)
                .Select(e => new EventNeedingEnrichmentDto
                {
                    Id = e.Id,
                    MonthDay = e.MonthDay,
                    EventYear = e.EventYear,
                    Title = e.Title,
                    ShortDescription = e.ShortDescription,
                    CurrentDescriptionLength = e.DetailedDescription == null ? 0 : e.DetailedDescription.Length,
                    Priority = e.Priority,
                    HasUpcomingAnniversary = upcomingDates.Contains(e.MonthDay)
                })
                .ToListAsync(cancellationToken);

            // The count is taken before Take, so Total can exceed Count when more events qualify
            // than Limit allows.
            _logger.LogInformation(
                "Found {Count} events needing enrichment (total in database: {Total})",
                events.Count, totalCount);

            return new GetEventsNeedingEnrichmentResult
            {
                Events = events,
                TotalNeedingEnrichment = totalCount
            };
        }
        catch (Exception ex)
        {
            // Any failure is logged and swallowed. Callers get an empty list with a total of 0,
            // which cannot be told apart from "nothing needs enrichment".
            _logger.LogError(ex, "Error querying events needing enrichment");
            return new GetEventsNeedingEnrichmentResult();
        }
    }
}
