/*
 * Turns the plain-text Wikipedia article for a calendar day into railroad history import items.
 * The per-day fetch parses a "MM-dd" key into a page title such as "March_7" and pulls that page's
 * extract from the MediaWiki query API. It then cuts out the Events section and hands it to the
 * parser. The parser keeps only year-prefixed entries that pass keyword filters, then derives
 * type, rating, casualty counts, title, priority and keywords through the private helpers. The
 * range and whole-year fetches drive the per-day fetch one day at a time, pausing 500 ms after
 * each day, while the search path queries Wikipedia and passes up to ten result pages to the
 * article extractor.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Commands.RailroadHistory;
using NorraTia.Application.Interfaces;

namespace NorraTia.Infrastructure.Services.RailroadHistory;

/// <summary>
/// Fetches railroad history events from Wikipedia.
/// </summary>
public class WikipediaRailroadHistorySourceService : IRailroadHistorySourceService
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<WikipediaRailroadHistorySourceService> _logger;
    /// <summary>
    /// Read once in the constructor. When false, the per-day fetch returns an empty list before any
    /// request, which also empties the range and whole-year results, since both are built from it.
    /// </summary>
    private readonly bool _isEnabled;

    public string SourceId => "wikipedia";
    public string SourceName => "Wikipedia";
    public bool IsEnabled => _isEnabled;

    private const string WikipediaApiBaseUrl = "https://en.wikipedia.org/w/api.php";

    // Month names for Wikipedia page titles
    private static readonly string[] MonthNames =
    [
        "January", "February", "March", "April", "May", "June",
        "July", "August", "September", "October", "November", "December"
    ];

    // Railroad-related categories to search
    private static readonly string[] RailroadCategories =
    [
        "Category:Railway_accidents_and_incidents_by_year",
        "Category:History_of_rail_transport",
        "Category:Railway_companies_by_year_of_establishment",
        "Category:Railway_stations_opened_in_the_19th_century",
        "Category:Railway_stations_opened_in_the_20th_century"
    ];

    public WikipediaRailroadHistorySourceService(
        IHttpClientFactory httpClientFactory,
        IConfiguration configuration,
        ILogger<WikipediaRailroadHistorySourceService> logger)
    {
        _httpClient = httpClientFactory.CreateClient("Wikipedia");
        // The URLs built below are relative and start with "?", so they resolve against this base
        // address as api.php query strings.
        _httpClient.BaseAddress = new Uri(WikipediaApiBaseUrl);
        _httpClient.DefaultRequestHeaders.Add("User-Agent", "NorraTia/1.0 (https://app.example; support@app.example)");
        _logger = logger;
        // Defaults to enabled when the configuration key is absent.
        _isEnabled = configuration.GetValue<bool>("RailroadHistory:Sources:Wikipedia:Enabled", true);
    }

    /// <summary>
    /// Expects "MM-dd"; one-digit parts also parse, e.g. "3-7". Any exception inside the try,
    /// including a non-numeric part rejected by int.Parse, is logged as a warning and yields an
    /// empty list rather than propagating.
    /// </summary>
    public async Task<List<HistoricalEventImportItem>> FetchEventsForDateAsync(
        string monthDay,
        CancellationToken cancellationToken = default)
    {
        if (!_isEnabled)
            return [];

        var events = new List<HistoricalEventImportItem>();

        try
        {
            // Parse month and day
            var parts = monthDay.Split('-');
            // Input such as "0307" or "03/07" splits into the wrong number of parts and returns
            // the empty list without logging.
            if (parts.Length != 2) return events;

            var month = int.Parse(parts[0]);
            var day = int.Parse(parts[1]);

            if (month < 1 || month > 12 || day < 1 || day > 31)
                return events;

            // Fetch the Wikipedia page for this day
            var monthName = MonthNames[month - 1];
            // Example: "03-07" gives month 3, day 7 and the title "March_7". The day is inserted
            // without zero padding, matching the day-page title form.
            var pageTitle = $"{monthName}_{day}";

            _logger.LogInformation("Fetching Wikipedia events for {MonthDay} (page: {PageTitle})",
                monthDay, pageTitle);

            // First, get the page content
            var pageContent = await FetchWikipediaPageAsync(pageTitle, cancellationToken);
            // A null extract means the request failed or the page had no extract; both end with
            // zero events.
            if (string.IsNullOrEmpty(pageContent))
                return events;

            // Parse events from the page content
            events = ParseRailroadEvents(pageContent, monthDay, pageTitle);

            _logger.LogInformation("Found {Count} railroad events for {MonthDay} from Wikipedia",
                events.Count, monthDay);
        }
        catch (Exception ex)
        {
            // Logged as a warning and not rethrown, so the batch loops that call this keep going
            // day by day.
            _logger.LogWarning(ex, "Error fetching Wikipedia events for {MonthDay}", monthDay);
        }

        return events;
    }

    /// <summary>
    /// Both bounds are inclusive and read as "MM-dd". Unlike the per-day fetch, parse errors here
    /// are not caught and reach the caller, as does cancellation raised by the delay.
    /// </summary>
    public async Task<List<HistoricalEventImportItem>> FetchEventsForRangeAsync(
        string startMonthDay,
        string endMonthDay,
        CancellationToken cancellationToken = default)
    {
        var allEvents = new List<HistoricalEventImportItem>();

        // Parse the range
        var startParts = startMonthDay.Split('-');
        var endParts = endMonthDay.Split('-');

        // Malformed bounds return an empty list before any request is made.
        if (startParts.Length != 2 || endParts.Length != 2)
            return allEvents;

        var startMonth = int.Parse(startParts[0]);
        var startDay = int.Parse(startParts[1]);
        var endMonth = int.Parse(endParts[0]);
        var endDay = int.Parse(endParts[1]);

        // Convert to a simple date comparison for iteration
        var startDate = new DateTime(2024, startMonth, startDay); // Use leap year for Feb 29
        var endDate = new DateTime(2024, endMonth, endDay);

        // Handle year boundary (e.g., Dec 15 - Jan 15)
        if (endDate < startDate)
        {
            // Example: "12-15" to "01-15" gives an end date before the start, so the end moves a
            // year forward and the loop walks from Dec 15 through Jan 15 of the next year, 32 days
            // in all.
            endDate = endDate.AddYears(1);
        }

        // Fetch events for each day in the range
        for (var date = startDate; date <= endDate; date = date.AddDays(1))
        {
            // Only month and day are passed on, so the year shift above never reaches the page
            // title. The "-" in this custom format is a literal, not a culture-dependent
            // separator.
            var monthDay = date.ToString("MM-dd");
            // Each day's failures are absorbed inside the per-day fetch, so a bad day contributes
            // nothing and the loop continues.
            var dayEvents = await FetchEventsForDateAsync(monthDay, cancellationToken);
            allEvents.AddRange(dayEvents);

            // Rate limiting - be nice to Wikipedia
            await Task.Delay(500, cancellationToken);
        }

        return allEvents;
    }

    /// <summary>
    /// Walks the 366 month-day pairs in calendar order and stops once the collected count reaches
    /// maxResults. With the 500 ms pause per day, a full pass spends about three minutes in delays
    /// alone.
    /// </summary>
    public async Task<List<HistoricalEventImportItem>> FetchAllEventsAsync(
        int maxResults = 1000,
        CancellationToken cancellationToken = default)
    {
        var allEvents = new List<HistoricalEventImportItem>();

        // Iterate through all days of the year
        for (var month = 1; month <= 12 && allEvents.Count < maxResults; month++)
        {
            // A leap year is used so February yields 29 days and "02-29" is included.
            var daysInMonth = DateTime.DaysInMonth(2024, month);
            for (var day = 1; day <= daysInMonth && allEvents.Count < maxResults; day++)
            {
                var monthDay = $"{month:D2}-{day:D2}";
                var events = await FetchEventsForDateAsync(monthDay, cancellationToken);
                allEvents.AddRange(events);

                // Rate limiting
                await Task.Delay(500, cancellationToken);
            }
        }

        // The limit is checked only between days, so the last day can overshoot. For example,
        // maxResults 10 with 8 collected, then a day adding 5, gives 13, which is trimmed here to
        // 10.
        return allEvents.Take(maxResults).ToList();
    }

    /// <summary>
    /// Search for railroad events by keyword.
    /// </summary>
    public async Task<List<HistoricalEventImportItem>> SearchEventsAsync(
        string query,
        CancellationToken cancellationToken = default)
    {
        // Anything thrown in the loop below, such as cancellation from the delay, is caught and
        // logged; events gathered before that point are still returned.
        var events = new List<HistoricalEventImportItem>();

        try
        {
            // Search Wikipedia for the query
            var searchResults = await SearchWikipediaAsync(
                $"{query} railway OR railroad history",
                cancellationToken);

            // The search already asks for at most ten hits. Each page is fetched in turn with a
            // 500 ms pause, and pages with no extract are skipped.
            foreach (var result in searchResults.Take(10))
            {
                var pageContent = await FetchWikipediaPageAsync(result.Title, cancellationToken);
                if (!string.IsNullOrEmpty(pageContent))
                {
                    var pageEvents = ExtractEventsFromArticle(pageContent, result.Title);
                    events.AddRange(pageEvents);
                }

                await Task.Delay(500, cancellationToken);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error searching Wikipedia for: {Query}", query);
        }

        return events;
    }

    /// <summary>
    /// Fetch the plain-text extract of a Wikipedia page.
    /// </summary>
    private async Task<string?> FetchWikipediaPageAsync(string pageTitle, CancellationToken cancellationToken)
    {
        try
        {
            // Use action=query with extracts to get page content
            var url = $"?action=query&titles={Uri.EscapeDataString(pageTitle)}&prop=extracts&explaintext=1&format=json";

            // prop=extracts with explaintext returns the article as plain text with headings
            // written as "== Name ==", the form the Events section lookup tries first.
            var response = await _httpClient.GetFromJsonAsync<WikipediaQueryResponse>(url, cancellationToken);

            // The pages map is keyed by page id and holds one entry for the single requested
            // title. Any missing link in this chain yields null.
            var page = response?.Query?.Pages?.Values.FirstOrDefault();
            return page?.Extract;
        }
        catch (Exception ex)
        {
            // Any failure, including cancellation during the request, is logged and reported as
            // null rather than thrown.
            _logger.LogWarning(ex, "Error fetching Wikipedia page: {PageTitle}", pageTitle);
            return null;
        }
    }

    /// <summary>
    /// Search Wikipedia for pages matching query.
    /// </summary>
    private async Task<List<WikipediaSearchResult>> SearchWikipediaAsync(string query, CancellationToken cancellationToken)
    {
        try
        {
            // srlimit=10 caps the hits at ten. The query is escaped, so its spaces and the OR
            // operator travel as one search string.
            var url = $"?action=query&list=search&srsearch={Uri.EscapeDataString(query)}&format=json&srlimit=10";

            var response = await _httpClient.GetFromJsonAsync<WikipediaSearchResponse>(url, cancellationToken);

            // A null response or an absent search list becomes an empty list, so callers can
            // iterate without null checks.
            return response?.Query?.Search ?? [];
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error searching Wikipedia: {Query}", query);
            return [];
        }
    }

    /// <summary>
    /// Parse railroad-specific events from Wikipedia "On this day" content.
    /// STRICT FILTERING: Only returns events that clearly relate to the railroad industry.
    /// </summary>
    private List<HistoricalEventImportItem> ParseRailroadEvents(string content, string monthDay, string pageTitle)
    {
        var events = new List<HistoricalEventImportItem>();

        // Extract the Events section specifically
        var eventsSection = ExtractEventsSectionFromContent(content);

        // When no Events heading is found, the whole article is scanned. The keyword filters below
        // are then the only thing keeping out lines from other sections such as Births or Deaths.
        if (string.IsNullOrEmpty(eventsSection))
        {
            _logger.LogDebug("No Events section found for {MonthDay}, using full content with strict filtering", monthDay);
            eventsSection = content;
        }

        // RAILROAD KEYWORDS - event MUST contain at least one of these to be included
        var railroadKeywords = new[]
        {
            // Direct rail terms
            "railway", "railroad", "train", "locomotive", "depot", "railcar", "boxcar",
            "caboose", "railyard", "roundhouse", "turntable", "rail line", "trackage",
            "transcontinental", "metro", "subway", "underground", "tram", "streetcar",
            "light rail", "commuter rail", "interurban", "monorail", "maglev", "pullman",

            // Railroad companies/systems
            "amtrak", "bnsf", "union pacific", "csx", "norfolk southern", "cn rail",
            "cp rail", "canadian national", "canadian pacific", "santa fe", "southern pacific",
            "great northern", "burlington northern", "penn central", "conrail", "baltimore & ohio",
            "b&o", "chesapeake & ohio", "new york central", "erie railroad", "rock island",
            "milwaukee road", "seaboard", "illinois central", "missouri pacific", "denver & rio grande",
            "british rail", "deutsche bahn", "sncf", "jnr", "indian railways", "trans-siberian",
            "orient express", "eurostar", "tgv", "shinkansen",

            // Rail-specific events
            "rail merger", "rail acquisition", "rail bankruptcy", "rail charter",
            "rail consolidation", "rail reorganization", "rail nationalization",
            "rail privatization", "rail deregulation", "staggers act", "icc",
            "interstate commerce", "railroad commission", "standard gauge", "narrow gauge",
            "broad gauge", "electrification", "diesel locomotive", "steam locomotive",
            "electric locomotive", "rail bridge", "rail tunnel", "viaduct", "grade crossing",
            "railroad strike", "rail workers", "brotherhood of locomotive", "trainmen",
            "railway labor"
        };

        // SECONDARY KEYWORDS - these alone aren't enough, need a rail keyword too
        var secondaryKeywords = new[]
        {
            "station", "collision", "crash", "freight", "passenger", "express", "limited",
            "terminus", "junction", "siding", "switching", "marshalling", "merger",
            "acquisition", "bankruptcy", "incorporated", "charter", "founded",
            "established", "reorganization", "consolidation", "nationalized", "privatized",
            "deregulated", "route", "line", "branch", "extension", "opened", "closed",
            "completed", "inaugurated", "constructed", "built"
        };

        // EXCLUDED KEYWORDS - if present, event is NOT railroad related
        var excludedKeywords = new[]
        {
            // Other transportation
            "airplane", "aircraft", "airline", "airlines", "flight", "aviation", "boeing",
            "airbus", "cessna", "helicopter", "runway", "airport", "air force", "lufthansa",
            "aeroflot", "aerosvit", "yakovlev", "dc-8", "dc-10", "c-131", "c-46",

            // Unrelated events
            "wrestler", "actor", "actress", "singer", "musician", "footballer",
            "politician", "terrorist", "bombing", "protest"
        };

        // Match lines that start with a four-digit year
        // (\d{4}) is the year in group 1, content is in group 2
        var eventPattern = new Regex(
            @"(\d{4})\s*[–\-:]\s*(.+?)(?=\n\d{4}|\n\n|$)",
            RegexOptions.IgnoreCase | RegexOptions.Multiline);

        // Example: "1869 – Golden spike completes the transcontinental railroad" gives group 1
        // "1869" and group 2 the rest of the line. The separator may be an en dash, a hyphen or a
        // colon. With Multiline, $ matches at each line end, so a description never spans lines.
        foreach (Match match in eventPattern.Matches(eventsSection))
        {
            var yearStr = match.Groups[1].Value;
            var description = match.Groups[2].Value.Trim();

            if (!int.TryParse(yearStr, out var eventYear))
                continue;

            // STRICT FILTER: Contains an excluded keyword = exclude
            if (excludedKeywords.Any(k => description.Contains(k, StringComparison.OrdinalIgnoreCase)))
                continue;

            // STRICT FILTER: Must have at least one PRIMARY railroad keyword
            var hasRailroadKeyword = railroadKeywords.Any(k => description.Contains(k, StringComparison.OrdinalIgnoreCase));

            // OR must have secondary keyword AND the word "rail" somewhere
            var hasSecondaryWithRail = secondaryKeywords.Any(k => description.Contains(k, StringComparison.OrdinalIgnoreCase))
                && description.Contains("rail", StringComparison.OrdinalIgnoreCase);

            // Exclusion runs first and wins over any rail keyword, so "Aeroflot train" is dropped.
            // The second test admits a line like "new station opened on the city Rail Link", which
            // has "station" and "rail" but no primary keyword. All tests are case-insensitive
            // substring matches, so "metro" also hits "metropolitan".
            if (!hasRailroadKeyword && !hasSecondaryWithRail)
                continue;

            var eventType = DetermineEventType(description);
            var railroadName = ExtractRailroadName(description);
            var (location, country) = ExtractLocation(description);
            var title = CreateTitle(description);
            // Each helper reads the same trimmed description independently. Only the rating and
            // the priority also depend on the event type chosen just above.
            var (contentRating, contentWarnings, fatalityCount, injuryCount) = ClassifyContent(description, eventType);

            // ShortDescription keeps at most 200 characters: a 250-character description becomes
            // its first 197 characters plus "...". SourceUrl reuses the underscored page title, so
            // it links to the day page rather than to a single event.
            events.Add(new HistoricalEventImportItem
            {
                MonthDay = monthDay,
                EventYear = eventYear,
                Title = title,
                ShortDescription = description.Length > 200
                    ? description.Substring(0, 197) + "..."
                    : description,
                DetailedDescription = description,
                EventType = eventType,
                RailroadName = railroadName,
                Location = location,
                Country = country,
                SourceUrl = $"https://en.wikipedia.org/wiki/{pageTitle}",
                SourceAttribution = "Wikipedia",
                Priority = CalculatePriority(description, eventType),
                Keywords = string.Join(", ", ExtractKeywords(description)),
                ContentRating = contentRating,
                ContentWarnings = contentWarnings,
                FatalityCount = fatalityCount,
                InjuryCount = injuryCount
            });
        }

        return events;
    }

    /// <summary>
    /// Extract events from a specific Wikipedia article (e.g., Timeline of rail transport).
    /// </summary>
    private List<HistoricalEventImportItem> ExtractEventsFromArticle(string content, string articleTitle)
    {
        return [];
    }

    /// <summary>
    /// Extract the Events section from Wikipedia content.
    /// </summary>
    private string? ExtractEventsSectionFromContent(string content)
    {
        // The first entry, "Events", is filtered out below; the rest serve as possible end markers
        // for the section.
        var eventsMarkers = new[] { "Events", "Births", "Deaths", "Holidays and observances", "References", "External links" };

        var eventsStart = -1;
        var eventsEnd = content.Length;

        // Patterns are tried in this order, and the first one found sets the start just past the
        // marker text. The heading form comes first because plain-text extracts write headings
        // that way.
        foreach (var pattern in new[] { "== Events ==", "Events\n", "\nEvents\n" })
        {
            var idx = content.IndexOf(pattern, StringComparison.OrdinalIgnoreCase);
            if (idx >= 0)
            {
                eventsStart = idx + pattern.Length;
                break;
            }
        }

        if (eventsStart < 0)
            return null;

        // The section ends at the earliest end marker found after the start, in either heading or
        // bare-line form. For example, with Births at index 5000 and Deaths at 9000, it stops at
        // 5000. With no marker it runs to the end of the content.
        foreach (var marker in eventsMarkers.Where(m => m != "Events"))
        {
            foreach (var pattern in new[] { $"== {marker} ==", $"\n{marker}\n" })
            {
                var idx = content.IndexOf(pattern, eventsStart, StringComparison.OrdinalIgnoreCase);
                if (idx >= 0 && idx < eventsEnd)
                    eventsEnd = idx;
            }
        }

        // Equal positions mean a marker sits right at the start, leaving an empty section.
        // Returning null then makes the caller fall back to the whole content.
        if (eventsStart >= eventsEnd)
            return null;

        return content.Substring(eventsStart, eventsEnd - eventsStart).Trim();
    }

    /// <summary>
    /// Determine the event type based on description keywords.
    /// Order matters - more specific keywords should be checked first.
    /// </summary>
    private string DetermineEventType(string description)
    {
        // Groups are tested top to bottom and the first hit decides, so "The train derailed after
        // the bridge opened" is an Accident, not an Opening. Stems such as "inaugurat" and "acqui"
        // let one check cover several word forms.
        var lower = description.ToLowerInvariant();

        // Accidents and disasters (check first - most significant)
        if (lower.Contains("crash") || lower.Contains("derail") || lower.Contains("collision") ||
            lower.Contains("accident") || lower.Contains("disaster"))
            return "Accident";

        // Infrastructure events
        if (lower.Contains("opened") || lower.Contains("inaugurat") || lower.Contains("completed") ||
            lower.Contains("first service") || lower.Contains("begins operation"))
            return "Opening";

        if (lower.Contains("closed") || lower.Contains("retired") || lower.Contains("last run") ||
            lower.Contains("abandon") || lower.Contains("discontinue") || lower.Contains("ceased operation"))
            return "Closure";

        // Corporate events
        if (lower.Contains("merge") || lower.Contains("acqui") || lower.Contains("consolidat") ||
            lower.Contains("absorb"))
            return "Merger";

        if (lower.Contains("bankrupt") || lower.Contains("receivership") || lower.Contains("reorganiz") ||
            lower.Contains("liquidat"))
            return "Bankruptcy";

        if (lower.Contains("founded") || lower.Contains("incorporat") || lower.Contains("charter") ||
            lower.Contains("established") || lower.Contains("formed"))
            return "Formation";

        // Government events
        if (lower.Contains("nationali") || lower.Contains("privatiz") || lower.Contains("deregulat") ||
            lower.Contains("regulat"))
            return "Regulatory";

        if (lower.Contains("ipo") || lower.Contains("stock") || lower.Contains("shares") ||
            lower.Contains("investor"))
            return "Financial";

        // Labor/Industrial
        if (lower.Contains("strike") || lower.Contains("walkout") || lower.Contains("labor dispute") ||
            lower.Contains("union"))
            return "Labor";

        // Record/First events
        if (lower.Contains("first") || lower.Contains("invent") || lower.Contains("patent") ||
            lower.Contains("record") || lower.Contains("fastest") || lower.Contains("longest"))
            return "Innovation";

        // Construction
        if (lower.Contains("construct") || lower.Contains("built") || lower.Contains("tunnel") ||
            lower.Contains("bridge") || lower.Contains("viaduct") || lower.Contains("electrif"))
            return "Construction";

        // Person-related (should rarely reach here with strict filtering)
        if (lower.Contains("born") || lower.Contains("died") || lower.Contains("appointed") ||
            lower.Contains("resigned"))
            return "Biography";

        // Reached only when no group above matched.
        return "General";
    }

    /// <summary>
    /// Classify content rating and extract fatality/injury counts from event description.
    /// </summary>
    private (string rating, string? warnings, int? fatalities, int? injuries) ClassifyContent(
        string description, string eventType)
    {
        // The counts are nullable, and null means no number was found. Lifted comparisons such as
        // fatalityCount > 0 are then false rather than failing.
        var lower = description.ToLowerInvariant();
        var warnings = new List<string>();
        int? fatalityCount = null;
        int? injuryCount = null;

        // Extract fatality counts using regex
        var fatalityPatterns = new[] {
            @"(\d+)\s*(?:people\s+)?(?:were\s+)?killed",
            @"(\d+)\s*(?:people\s+)?died",
            @"(\d+)\s*(?:deaths|fatalities)",
            @"killing\s+(\d+)",
            @"killed\s+(\d+)"
        };

        var injuryPatterns = new[] {
            @"(\d+)\s*(?:people\s+)?(?:were\s+)?injured",
            @"(\d+)\s*injuries",
            @"injuring\s+(\d+)"
        };

        // The first pattern that matches wins, in list order. Example: "killing 12 and injuring
        // 40" fails the first three fatality patterns and matches "killing\s+(\d+)" for 12. The
        // injury loop then takes 40 from "injuring\s+(\d+)".
        foreach (var pattern in fatalityPatterns)
        {
            var match = Regex.Match(description, pattern, RegexOptions.IgnoreCase);
            if (match.Success && int.TryParse(match.Groups[1].Value, out var count))
            {
                fatalityCount = count;
                break;
            }
        }

        foreach (var pattern in injuryPatterns)
        {
            var match = Regex.Match(description, pattern, RegexOptions.IgnoreCase);
            if (match.Success && int.TryParse(match.Groups[1].Value, out var count))
            {
                injuryCount = count;
                break;
            }
        }

        // Classify content rating
        var rating = "G";

        // Check for mature/graphic content
        var hasFatalities = fatalityCount > 0 ||
            lower.Contains("killed") || lower.Contains("died") || lower.Contains("death") ||
            lower.Contains("fatal") || lower.Contains("perished");

        var hasViolence = lower.Contains("violence") || lower.Contains("riot") ||
            lower.Contains("murder") || lower.Contains("shot") || lower.Contains("attack");

        var hasGraphicContent = lower.Contains("decapitat") || lower.Contains("dismember") ||
            lower.Contains("burned alive") || lower.Contains("crushed") || lower.Contains("mangled");

        // Fifty or more parsed deaths, or wording such as "worst" or "deadliest", counts as mass
        // casualties even when no number was parsed.
        var hasMassCasualties = fatalityCount >= 50 ||
            lower.Contains("disaster") || lower.Contains("catastroph") ||
            lower.Contains("worst") || lower.Contains("deadliest");

        // Build warnings
        if (hasFatalities) warnings.Add("fatalities");
        if (hasViolence) warnings.Add("violence");
        if (hasGraphicContent) warnings.Add("graphic");
        if (eventType == "Accident") warnings.Add("accident");
        if (lower.Contains("fire") || lower.Contains("explosion")) warnings.Add("fire");
        if (lower.Contains("collision")) warnings.Add("collision");

        // Determine rating
        if (hasGraphicContent || hasMassCasualties)
        {
            // This is the top of a ladder checked from most to least severe: R, then M for ten or
            // more deaths or any violence word, then PG-13 for any death wording or an Accident
            // type, then PG for injuries, strikes or bankruptcy, and otherwise G. Example:
            // "killing 12" has no graphic or mass-casualty wording, so 12 ≥ 10 gives M.
            rating = "R";
        }
        else if (fatalityCount >= 10 || hasViolence)
        {
            rating = "M";
        }
        else if (hasFatalities || eventType == "Accident")
        {
            rating = "PG-13";
        }
        else if (injuryCount > 0 || lower.Contains("strike") || lower.Contains("bankrupt"))
        {
            rating = "PG";
        }

        // Warnings keep the order in which they were added. When there are none, null is returned
        // rather than an empty string.
        var contentWarnings = warnings.Count > 0 ? string.Join(", ", warnings.Distinct()) : null;

        return (rating, contentWarnings, fatalityCount, injuryCount);
    }

    /// <summary>
    /// Extract railroad company name from description.
    /// </summary>
    private string? ExtractRailroadName(string description)
    {
        // Patterns are tried in order and the first match is returned. The [\w\s]+ run captures
        // every letter, digit, underscore and space before the keyword, so "The Liverpool and
        // Manchester Railway opened" yields "The Liverpool and Manchester Railway". Punctuation
        // ends the run, so "Baltimore & Ohio Railroad" yields "Ohio Railroad". Case is ignored, so
        // "a new railway" also yields a name.
        var railwayPatterns = new[]
        {
            @"([\w\s]+Railway)",
            @"([\w\s]+Railroad)",
            @"(Union Pacific|BNSF|CSX|Norfolk Southern|Canadian National|Canadian Pacific|Amtrak)",
            @"([\w\s]+Express)",
            @"([\w\s]+Limited)"
        };

        foreach (var pattern in railwayPatterns)
        {
            var match = Regex.Match(description, pattern, RegexOptions.IgnoreCase);
            if (match.Success)
                return match.Groups[1].Value.Trim();
        }

        return null;
    }

    /// <summary>
    /// Extract location (US state, UK or Canada) from description.
    /// </summary>
    private (string? location, string? country) ExtractLocation(string description)
    {
        // US States
        // Lists are checked US first, then UK, then Canada, and the first hit wins. A description
        // naming places in two countries gets the earlier list's country.
        foreach (var state in new[] { "Alabama", "Alaska", "Arizona", "Wisconsin", "Wyoming" })
        {
            // A case-insensitive substring test; the first entry found decides the location.
            if (description.Contains(state, StringComparison.OrdinalIgnoreCase))
                return (state, "US");
        }

        // UK locations
        foreach (var location in new[] { "England", "Scotland", "Wales", "London" })
        {
            if (description.Contains(location, StringComparison.OrdinalIgnoreCase))
                return (location, "GB");
        }

        // Canada
        foreach (var location in new[] { "Ontario", "Quebec", "British Columbia", "Alberta" })
        {
            if (description.Contains(location, StringComparison.OrdinalIgnoreCase))
                return (location, "CA");
        }

        // A null pair is returned when none of the listed place names appears.
        return (null, null);
    }

    /// <summary>
    /// Create a short title from the description.
    /// </summary>
    private string CreateTitle(string description)
    {
        // Take the first sentence or first 80 characters
        var sentenceEnd = description.IndexOfAny(['.', '!', '?']);
        // A sentence end at index 1 to 99 wins, so a title can run to 99 characters. A mark at
        // index 0 or beyond 99 falls through to the length rules.
        if (sentenceEnd > 0 && sentenceEnd < 100)
        {
            return description.Substring(0, sentenceEnd).Trim();
        }

        if (description.Length <= 80)
            return description;

        // 77 characters plus "..." keeps the title at no more than 80 characters; trimming can
        // make it shorter.
        return description.Substring(0, 77).Trim() + "...";
    }

    /// <summary>
    /// Calculate priority for prioritized question selection.
    /// </summary>
    private int CalculatePriority(string description, string eventType)
    {
        // Example: an Accident mentioning "killed" scores 8, and a non-accident with "first" rises
        // from 5 to 7. Any mention of "transcontinental" sets 9, the highest value here, whatever
        // the earlier steps gave.
        var priority = 5; // Default

        // Higher priority for significant events
        if (eventType == "Accident")
        {
            if (description.Contains("death", StringComparison.OrdinalIgnoreCase) ||
                description.Contains("fatal", StringComparison.OrdinalIgnoreCase) ||
                description.Contains("killed", StringComparison.OrdinalIgnoreCase))
                priority = 8;
            else
                priority = 7;
        }

        // Famous events
        if (description.Contains("first", StringComparison.OrdinalIgnoreCase) ||
            description.Contains("record", StringComparison.OrdinalIgnoreCase))
            priority = Math.Max(priority, 7);

        // Well-known railroads
        if (description.Contains("transcontinental", StringComparison.OrdinalIgnoreCase))
            priority = 9;

        return priority;
    }

    /// <summary>
    /// Extract keywords from the description.
    /// </summary>
    private List<string> ExtractKeywords(string description)
    {
        var keywords = new List<string>();
        var lower = description.ToLowerInvariant();

        // Several keys map to one value; for example, "opened" and "opening" both give "opening".
        // The Contains check in the loop keeps each value only once.
        var keywordMap = new Dictionary<string, string>
        {
            { "steam", "steam" },
            { "diesel", "diesel" },
            { "electric", "electric" },
            { "passenger", "passenger" },
            { "freight", "freight" },
            { "commuter", "commuter" },
            { "high-speed", "high-speed" },
            { "high speed", "high-speed" },
            { "tunnel", "tunnel" },
            { "bridge", "bridge" },
            { "viaduct", "viaduct" },
            { "station", "station" },
            { "depot", "depot" },
            { "terminal", "terminal" },
            { "merger", "merger" },
            { "acquisition", "acquisition" },
            { "bankruptcy", "bankruptcy" },
            { "nationalization", "nationalization" },
            { "nationalisation", "nationalization" },
            { "privatization", "privatization" },
            { "privatisation", "privatization" },
            { "strike", "labor" },
            { "ipo", "financial" },
            { "stock", "financial" },
            { "derailment", "derailment" },
            { "collision", "collision" },
            { "opening", "opening" },
            { "opened", "opening" },
            { "closure", "closure" },
            { "closed", "closure" },
            { "transcontinental", "transcontinental" },
            { "narrow gauge", "narrow-gauge" },
            { "standard gauge", "standard-gauge" }
        };

        // Keys are matched as substrings of the lowercased description. The caller joins the
        // result with ", ", so an empty list gives an empty Keywords string.
        foreach (var mapping in keywordMap)
        {
            if (lower.Contains(mapping.Key) && !keywords.Contains(mapping.Value))
                keywords.Add(mapping.Value);
        }

        return keywords;
    }

    #region Wikipedia API Response Models

    /// <summary>
    /// The shape of a prop=extracts reply: query.pages maps page-id strings to page objects
    /// carrying the plain-text extract.
    /// </summary>
    private class WikipediaQueryResponse
    {
        [JsonPropertyName("query")]
        public WikipediaQuery? Query { get; set; }
    }

    /// <summary>
    /// Shared by both reply types. Pages is read from extract replies and Search from list=search
    /// replies.
    /// </summary>
    private class WikipediaQuery
    {
        [JsonPropertyName("pages")]
        public Dictionary<string, WikipediaPage>? Pages { get; set; }

        [JsonPropertyName("search")]
        public List<WikipediaSearchResult>? Search { get; set; }
    }

    private class WikipediaPage
    {
        [JsonPropertyName("pageid")]
        public int PageId { get; set; }

        [JsonPropertyName("title")]
        public string Title { get; set; } = string.Empty;

        [JsonPropertyName("extract")]
        public string? Extract { get; set; }
    }

    /// <summary>
    /// Same shape as the query response; this type is used to read query.search from list=search
    /// replies.
    /// </summary>
    private class WikipediaSearchResponse
    {
        [JsonPropertyName("query")]
        public WikipediaQuery? Query { get; set; }
    }

    /// <summary>
    /// Title names the page fetched next for each search hit.
    /// </summary>
    private class WikipediaSearchResult
    {
        [JsonPropertyName("title")]
        public string Title { get; set; } = string.Empty;

        [JsonPropertyName("snippet")]
        public string? Snippet { get; set; }
    }

    #endregion
}
