/*
 * Searches active, non-deleted railroad history events for a public caller and returns one page of
 * results with filter choices. The handler narrows a single database query by content rating, free
 * text, exact fields, year range, era and milestone age, then counts, sorts and pages it before
 * mapping each row to a DTO. Separately, it loads every active event into memory to build the
 * lists of event types, countries and railroad names offered as filter choices. The static helpers
 * each take and return the query, so they compose with the inline filters in any order.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailroadHistory;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailroadHistory;

/// <summary>
/// Handler for SearchHistoricalEventsQuery - public search with COPPA filtering
/// </summary>
public class SearchHistoricalEventsQueryHandler : IQueryHandler<SearchHistoricalEventsQuery, SearchHistoricalEventsResult>
{
    /// <summary>
    /// Used both for the filtered search and for the unfiltered load that feeds the filter choices.
    /// </summary>
    private readonly IApplicationDbContext _context;

    public SearchHistoricalEventsQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Filters pile up on one IQueryable and nothing runs until the option load, CountAsync and the
    /// final ToListAsync, so TotalCount covers every matching row, not just the page.
    /// </summary>
    public async Task<SearchHistoricalEventsResult> HandleAsync(SearchHistoricalEventsQuery query, CancellationToken cancellationToken = default)
    {
        // The same active, non-deleted condition is repeated for the option load below, so the two
        // must be changed together.
        var dbQuery = _context.RailroadHistoricalEvents
            .Where(e => e.DeletedAt == null && e.IsActive);

        // Apply content rating filter (COPPA compliance)
        dbQuery = ApplyContentRatingFilter(dbQuery, query.MaxContentRating);

        // Apply search term
        if (!string.IsNullOrWhiteSpace(query.SearchTerm))
        {
            // Both sides are lowercased to match without regard to case, and a hit in any one of
            // the five fields is enough; the optional fields are null-checked first.
            var searchLower = query.SearchTerm.ToLower();
            dbQuery = dbQuery.Where(e =>
                e.Title.ToLower().Contains(searchLower) ||
                e.ShortDescription.ToLower().Contains(searchLower) ||
                (e.RailroadName != null && e.RailroadName.ToLower().Contains(searchLower)) ||
                (e.Location != null && e.Location.ToLower().Contains(searchLower)) ||
                (e.Keywords != null && e.Keywords.ToLower().Contains(searchLower)));
        }

        // Apply filters
        if (!string.IsNullOrWhiteSpace(query.EventType))
        {
            // Event type and country must equal the given value exactly, unlike the railroad
            // filter, which matches a substring.
            dbQuery = dbQuery.Where(e => e.EventType == query.EventType);
        }

        if (!string.IsNullOrWhiteSpace(query.Country))
        {
            dbQuery = dbQuery.Where(e => e.Country == query.Country);
        }

        if (!string.IsNullOrWhiteSpace(query.RailroadName))
        {
            // Events with no railroad name are dropped whenever this filter is given.
            var railroadLower = query.RailroadName.ToLower();
            dbQuery = dbQuery.Where(e => e.RailroadName != null && e.RailroadName.ToLower().Contains(railroadLower));
        }

        // Both year bounds are inclusive, and they apply together with any era, so only the
        // overlap survives.
        if (query.FromYear.HasValue)
        {
            dbQuery = dbQuery.Where(e => e.EventYear >= query.FromYear.Value);
        }

        if (query.ToYear.HasValue)
        {
            dbQuery = dbQuery.Where(e => e.EventYear <= query.ToYear.Value);
        }

        if (!string.IsNullOrWhiteSpace(query.Era))
        {
            // An era string that ApplyEraFilter does not recognise leaves the query unchanged.
            dbQuery = ApplyEraFilter(dbQuery, query.Era);
        }

        if (query.MilestonesOnly)
        {
            // Age is the whole-year difference from the current UTC year, ignoring MonthDay: an
            // event exactly 100 years back matches, one 101 years back does not, and future events
            // give negative ages and never match.
            var currentYear = DateTime.UtcNow.Year;
            dbQuery = dbQuery.Where(e => 
                (currentYear - e.EventYear) == 25 ||
                (currentYear - e.EventYear) == 50 ||
                (currentYear - e.EventYear) == 75 ||
                (currentYear - e.EventYear) == 100 ||
                (currentYear - e.EventYear) == 125 ||
                (currentYear - e.EventYear) == 150 ||
                (currentYear - e.EventYear) == 175 ||
                (currentYear - e.EventYear) == 200);
        }

        // Get filter options before pagination
        var allEvents = await _context.RailroadHistoricalEvents
            .Where(e => e.DeletedAt == null && e.IsActive)
            .ToListAsync(cancellationToken);

        // The choice lists are drawn from all active events, whatever the caller's rating or other
        // filters.
        var availableEventTypes = allEvents
            .Where(e => !string.IsNullOrEmpty(e.EventType))
            .Select(e => e.EventType!)
            .Distinct()
            .OrderBy(t => t)
            .ToList();

        var availableCountries = allEvents
            .Where(e => !string.IsNullOrEmpty(e.Country))
            .Select(e => e.Country!)
            .Distinct()
            .OrderBy(c => c)
            .ToList();

        // After removing duplicates and sorting, only the first 100 railroad names are kept.
        var availableRailroads = allEvents
            .Where(e => !string.IsNullOrEmpty(e.RailroadName))
            .Select(e => e.RailroadName!)
            .Distinct()
            .OrderBy(r => r)
            .Take(100)
            .ToList();

        // Count total
        var totalCount = await dbQuery.CountAsync(cancellationToken);

        // Apply sorting
        dbQuery = ApplySorting(dbQuery, query.SortBy, query.SortDescending);

        // Apply pagination
        var skip = (query.Page - 1) * query.PageSize;
        // Page is 1-based: page 1 with size 20 skips 0 rows, and page 3 skips 40.
        dbQuery = dbQuery.Skip(skip).Take(query.PageSize);

        // Get results
        var events = await dbQuery.ToListAsync(cancellationToken);

        // Map to DTOs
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
            ContentRating = e.ContentRating,
            ContentWarnings = e.ContentWarnings,
            FatalityCount = e.FatalityCount,
            InjuryCount = e.InjuryCount
        }).ToList();

        // Page and PageSize are returned as the caller sent them, and TotalCount is the count from
        // before paging.
        return new SearchHistoricalEventsResult
        {
            Events = eventDtos,
            TotalCount = totalCount,
            Page = query.Page,
            PageSize = query.PageSize,
            AvailableEventTypes = availableEventTypes,
            AvailableCountries = availableCountries,
            AvailableRailroads = availableRailroads
        };
    }

    /// <summary>
    /// Filter by content rating based on user's max rating
    /// </summary>
    private static IQueryable<RailroadHistoricalEvent> ApplyContentRatingFilter(
        IQueryable<RailroadHistoricalEvent> query, 
        string maxRating)
    {
        // Ratings form a ladder where each level also admits every lower one, so "PG" returns G
        // and PG events. The match is on the exact string, so any other value, including a
        // different case such as "pg", returns only G, while "R" applies no filter at all.
        return maxRating switch
        {
            "G" => query.Where(e => e.ContentRating == "G"),
            "PG" => query.Where(e => e.ContentRating == "G" || e.ContentRating == "PG"),
            "PG-13" => query.Where(e => e.ContentRating == "G" || e.ContentRating == "PG" || e.ContentRating == "PG-13"),
            "M" => query.Where(e => e.ContentRating == "G" || e.ContentRating == "PG" || e.ContentRating == "PG-13" || e.ContentRating == "M"),
            "R" => query, // All content
            _ => query.Where(e => e.ContentRating == "G") // Default to most restrictive
        };
    }

    /// <summary>
    /// Filter by era
    /// </summary>
    private static IQueryable<RailroadHistoricalEvent> ApplyEraFilter(
        IQueryable<RailroadHistoricalEvent> query,
        string era)
    {
        // Each range includes its lower year and excludes its upper one, so 1950 falls under
        // "1950-2000", not "1900-1950". No era covers years before 1800.
        return era switch
        {
            "1800s" => query.Where(e => e.EventYear >= 1800 && e.EventYear < 1900),
            "1900-1950" => query.Where(e => e.EventYear >= 1900 && e.EventYear < 1950),
            "1950-2000" => query.Where(e => e.EventYear >= 1950 && e.EventYear < 2000),
            "2000+" => query.Where(e => e.EventYear >= 2000),
            _ => query
        };
    }

    /// <summary>
    /// Apply sorting to query
    /// </summary>
    private static IQueryable<RailroadHistoricalEvent> ApplySorting(
        IQueryable<RailroadHistoricalEvent> query,
        SearchHistoricalEventsSortBy sortBy,
        bool descending)
    {
        // Date orders by year and then MonthDay in the same direction. Null text keys sort as
        // empty strings, so they come first when ascending. AnniversaryYears sorts by age, so
        // descending puts the oldest events first. The fallback ignores the descending flag,
        // ordering year descending and then MonthDay ascending.
        return sortBy switch
        {
            SearchHistoricalEventsSortBy.Date => descending 
                ? query.OrderByDescending(e => e.EventYear).ThenByDescending(e => e.MonthDay)
                : query.OrderBy(e => e.EventYear).ThenBy(e => e.MonthDay),
            SearchHistoricalEventsSortBy.Title => descending
                ? query.OrderByDescending(e => e.Title)
                : query.OrderBy(e => e.Title),
            SearchHistoricalEventsSortBy.Railroad => descending
                ? query.OrderByDescending(e => e.RailroadName ?? "")
                : query.OrderBy(e => e.RailroadName ?? ""),
            SearchHistoricalEventsSortBy.Country => descending
                ? query.OrderByDescending(e => e.Country ?? "")
                : query.OrderBy(e => e.Country ?? ""),
            SearchHistoricalEventsSortBy.EventType => descending
                ? query.OrderByDescending(e => e.EventType ?? "")
                : query.OrderBy(e => e.EventType ?? ""),
            SearchHistoricalEventsSortBy.AnniversaryYears => descending
                ? query.OrderByDescending(e => DateTime.UtcNow.Year - e.EventYear)
                : query.OrderBy(e => DateTime.UtcNow.Year - e.EventYear),
            _ => query.OrderByDescending(e => e.EventYear).ThenBy(e => e.MonthDay)
        };
    }
}
