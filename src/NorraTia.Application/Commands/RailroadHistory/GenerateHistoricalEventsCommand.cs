/*
 * Generates railroad history events for a span of calendar days by prompting an Azure OpenAI chat
 * deployment and storing what it returns. The command carries the date span, the per-day count and
 * the prompt filters. The handler checks both MM-DD bounds and expands them into a list of day
 * strings. For each day it reads what is already stored, asks the model for new events, filters
 * them against stored years and titles, and saves that day's additions in one SaveChangesAsync
 * call. A single result object is shared across all days and accumulates counts, token usage,
 * estimated cost, per-region, per-era and per-type tallies, and error messages.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Azure.AI.OpenAI;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using OpenAI.Chat;
using ChatMessage = OpenAI.Chat.ChatMessage;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailroadHistory;

/// <summary>
/// Command to generate AI-powered historical railroad events.
/// Uses Azure OpenAI GPT-5 to generate historically accurate events.
/// </summary>
public class GenerateHistoricalEventsCommand : ICommand<GenerateHistoricalEventsResult>, ITrackedCommand
{
    /// <summary>
    /// Start month-day in MM-DD format.
    /// </summary>
    public string StartMonthDay { get; set; } = string.Empty;

    /// <summary>
    /// End month-day in MM-DD format (inclusive).
    /// </summary>
    public string EndMonthDay { get; set; } = string.Empty;

    /// <summary>
    /// Number of events to generate per date.
    /// </summary>
    public int EventsPerDay { get; set; } = 5;

    /// <summary>
    /// Focus on specific regions (optional).
    /// </summary>
    public List<string> Regions { get; set; } = new();

    /// <summary>
    /// Focus on specific eras (optional).
    /// </summary>
    public List<string> Eras { get; set; } = new();

    /// <summary>
    /// Focus on specific event types (optional).
    /// </summary>
    public List<string> EventTypes { get; set; } = new();

    /// <summary>
    /// Minimum priority level (1-10). Higher priority = more significant events.
    /// Default 4 to get quality events.
    /// </summary>
    public int MinimumPriority { get; set; } = 4;

    /// <summary>
    /// Skip dates that already have at least this many events.
    /// Default 10 to avoid regenerating fully processed days.
    /// </summary>
    public int SkipIfExistingEventsExceed { get; set; } = 10;

    /// <summary>
    /// Include enriched detailed descriptions (200-400 words).
    /// </summary>
    public bool IncludeDetailedDescriptions { get; set; } = true;

    // ITrackedCommand implementation
    public string OperationCode => "HIST_GENERATE";
}

/// <summary>
/// Result of the event generation.
/// </summary>
public class GenerateHistoricalEventsResult
{
    /// <summary>
    /// Set to false only when a bound fails the MM-DD check or an exception escapes the per-day
    /// loop; per-day failures still end with true and are listed in Errors.
    /// </summary>
    public bool Success { get; set; }
    /// <summary>
    /// Filled only on those two failure paths, and each of them returns a fresh result with no
    /// counts.
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Number of date slots processed.
    /// </summary>
    public int DaysProcessed { get; set; }

    /// <summary>
    /// Total number of events generated.
    /// </summary>
    public int EventsGenerated { get; set; }

    /// <summary>
    /// Number of duplicate events skipped.
    /// </summary>
    public int DuplicatesSkipped { get; set; }

    /// <summary>
    /// Number of dates skipped (already had enough events).
    /// </summary>
    public int DaysSkipped { get; set; }

    /// <summary>
    /// Estimated cost in USD.
    /// </summary>
    public decimal TotalCost { get; set; }

    /// <summary>
    /// Total tokens used.
    /// </summary>
    public int TotalTokens { get; set; }

    /// <summary>
    /// Generated events by region.
    /// </summary>
    public Dictionary<string, int> EventsByRegion { get; set; } = new();

    /// <summary>
    /// Generated events by era.
    /// </summary>
    public Dictionary<string, int> EventsByEra { get; set; } = new();

    /// <summary>
    /// Generated events by type.
    /// </summary>
    public Dictionary<string, int> EventsByType { get; set; } = new();

    /// <summary>
    /// Details of generated events (for review).
    /// </summary>
    public List<GeneratedEventSummary> GeneratedEvents { get; set; } = new();

    /// <summary>
    /// Errors that occurred during processing.
    /// </summary>
    public List<string> Errors { get; set; } = new();
}

/// <summary>
/// Summary of a generated event for review.
/// </summary>
public class GeneratedEventSummary
{
    /// <summary>
    /// Holds the Id of the stored entity, which lets a failed day's save remove exactly its own
    /// summaries again.
    /// </summary>
    public Guid Id { get; set; }
    public string MonthDay { get; set; } = string.Empty;
    public int EventYear { get; set; }
    public string Title { get; set; } = string.Empty;
    public string? RailroadName { get; set; }
    public string? Location { get; set; }
    public string? Country { get; set; }
    public string? EventType { get; set; }
    public int Priority { get; set; }
    public string? Region { get; set; }
    public string? Era { get; set; }
}

/// <summary>
/// Handler for generating AI-powered historical events.
/// </summary>
public class GenerateHistoricalEventsCommandHandler : ICommandHandler<GenerateHistoricalEventsCommand, GenerateHistoricalEventsResult>
{
    private readonly IApplicationDbContext _context;
    private readonly AzureOpenAIClient _azureOpenAIClient;
    private readonly IConfiguration _configuration;
    private readonly ILogger<GenerateHistoricalEventsCommandHandler> _logger;
    /// <summary>
    /// Resolved once in the constructor and used both to get the chat client and to build the
    /// per-call chat options.
    /// </summary>
    private readonly string _modelDeployment;

    // Cost per 1K tokens (GPT-5 pricing estimate)
    private static readonly decimal InputTokenCostPer1K = 0.0050m;
    private static readonly decimal OutputTokenCostPer1K = 0.0150m;

    public GenerateHistoricalEventsCommandHandler(
        IApplicationDbContext context,
        AzureOpenAIClient azureOpenAIClient,
        IConfiguration configuration,
        ILogger<GenerateHistoricalEventsCommandHandler> logger)
    {
        _context = context;
        _azureOpenAIClient = azureOpenAIClient;
        _configuration = configuration;
        _logger = logger;
        // If the configuration key is absent the deployment name falls back to "gpt-5", so the
        // handler always has a deployment name to request.
        _modelDeployment = configuration["RailroadHistory:ModelDeployment"] ?? "gpt-5";
    }

    /// <summary>
    /// Walks the days in order and awaits each one fully, model call and save included, before
    /// starting the next, so days never overlap.
    /// </summary>
    public async Task<GenerateHistoricalEventsResult> HandleAsync(
        GenerateHistoricalEventsCommand command,
        CancellationToken cancellationToken = default)
    {
        // This result is passed into GenerateEventsForDate, which adds cost, tokens and parse
        // errors to it directly.
        var result = new GenerateHistoricalEventsResult();

        // The outer catch covers failures outside the per-day try, such as GetDateRange throwing
        // on a day like 02-30, which passes IsValidMonthDay but is not a valid date in the
        // iteration year.
        try
        {
            // Validate input
            if (!IsValidMonthDay(command.StartMonthDay) || !IsValidMonthDay(command.EndMonthDay))
            {
                // An early return with no counts; no database or model call has happened yet.
                return new GenerateHistoricalEventsResult
                {
                    Success = false,
                    ErrorMessage = "Invalid date format. Use MM-DD (e.g., 01-15)"
                };
            }

            // Generate date range
            var dates = GetDateRange(command.StartMonthDay, command.EndMonthDay);

            _logger.LogInformation("Starting AI event generation for {DateCount} days, {EventsPerDay} events/day",
                dates.Count, command.EventsPerDay);

            // One chat client is created and reused for every day in the span.
            var chatClient = _azureOpenAIClient.GetChatClient(_modelDeployment);

            // Process each date
            foreach (var monthDay in dates)
            {
                // Each day has its own try, so an exception from the database, the model call or
                // the save is logged and added to Errors, and the loop goes on to the next day.
                try
                {
                    // Check if this date already has enough events
                    var existingCount = await _context.RailroadHistoricalEvents
                        .CountAsync(e => e.MonthDay == monthDay && e.DeletedAt == null, cancellationToken);

                    // A day counts as done once its stored, non-deleted events reach the
                    // threshold; with the default of 10, a day with 10 or more is skipped, and a
                    // threshold of 0 skips every day.
                    if (existingCount >= command.SkipIfExistingEventsExceed)
                    {
                        _logger.LogInformation("Skipping {MonthDay} - already has {Count} events", monthDay, existingCount);
                        result.DaysSkipped++;
                        continue;
                    }

                    // Get existing event titles for this date to avoid duplicates
                    var existingTitles = await _context.RailroadHistoricalEvents
                        .Where(e => e.MonthDay == monthDay && e.DeletedAt == null)
                        .Select(e => e.Title.ToLower())
                        .ToListAsync(cancellationToken);

                    // A HashSet of stored years for the day; at most one event per year is
                    // accepted for a given day.
                    var existingYears = await _context.RailroadHistoricalEvents
                        .Where(e => e.MonthDay == monthDay && e.DeletedAt == null)
                        .Select(e => e.EventYear)
                        .ToHashSetAsync(cancellationToken);

                    // The full EventsPerDay is requested whatever the existing count, so a day
                    // with 3 stored events and the default of 5 can end up with 8.
                    var eventsNeeded = command.EventsPerDay;

                    // Generate events using AI
                    var generatedForDay = await GenerateEventsForDate(
                        chatClient,
                        monthDay,
                        eventsNeeded,
                        existingTitles,
                        command,
                        result,
                        cancellationToken);

                    // Filter out duplicates and save new events
                    var addedForDay = new List<(RailroadHistoricalEvent Entity, GeneratedEvent Evt)>();
                    // Model output is filtered in order, so when two returned events share a year
                    // only the first is kept, because its year is added to existingYears below.
                    foreach (var evt in generatedForDay)
                    {
                        // Check for duplicate year
                        if (existingYears.Contains(evt.EventYear))
                        {
                            _logger.LogDebug("Skipping duplicate: {MonthDay} {Year} already exists", monthDay, evt.EventYear);
                            result.DuplicatesSkipped++;
                            continue;
                        }

                        // Title similarity check (simple)
                        var titleLower = evt.Title.ToLower();
                        // Matching is by substring in both directions on lower-cased titles. For
                        // example, a new "Golden Spike" matches a stored "golden spike ceremony"
                        // and is skipped. An empty title matches any stored title.
                        if (existingTitles.Any(t => t.Contains(titleLower) || titleLower.Contains(t)))
                        {
                            result.DuplicatesSkipped++;
                            continue;
                        }

                        // The year is recorded before the remaining checks on later events, so one
                        // response cannot add two events in the same year.
                        existingYears.Add(evt.EventYear);

                        // The loop's monthDay is stored, the same value the duplicate checks
                        // above use, whatever date the model reports.
                        var entity = RailroadHistoricalEvent.Create(
                            monthDay: monthDay,
                            eventYear: evt.EventYear,
                            title: evt.Title,
                            shortDescription: evt.ShortDescription,
                            detailedDescription: evt.DetailedDescription ?? string.Empty,
                            priority: evt.Priority,
                            eventType: evt.EventType,
                            railroadName: evt.RailroadName,
                            location: evt.Location,
                            country: evt.Country,
                            keywords: string.Join(", ", evt.Keywords ?? new List<string>()),
                            sourceAttribution: "AI Generated");

                        entity.Activate();
                        // The entity is only staged in the context; nothing reaches the database
                        // until the save after the loop.
                        await _context.RailroadHistoricalEvents.AddAsync(entity, cancellationToken);
                        addedForDay.Add((entity, evt));

                        // The summary carries Region and Era, which are not passed to the entity
                        // and appear only here and in the tallies.
                        result.GeneratedEvents.Add(new GeneratedEventSummary
                        {
                            Id = entity.Id,
                            MonthDay = monthDay,
                            EventYear = evt.EventYear,
                            Title = evt.Title,
                            RailroadName = evt.RailroadName,
                            Location = evt.Location,
                            Country = evt.Country,
                            EventType = evt.EventType,
                            Priority = evt.Priority,
                            Region = evt.Region,
                            Era = evt.Era
                        });

                        // Track by region
                        if (!string.IsNullOrEmpty(evt.Region))
                        {
                            // TryGetValue leaves regionCount at 0 for a new key, so the first
                            // event of a region stores 1.
                            result.EventsByRegion.TryGetValue(evt.Region, out var regionCount);
                            result.EventsByRegion[evt.Region] = regionCount + 1;
                        }

                        // Track by era
                        if (!string.IsNullOrEmpty(evt.Era))
                        {
                            result.EventsByEra.TryGetValue(evt.Era, out var eraCount);
                            result.EventsByEra[evt.Era] = eraCount + 1;
                        }

                        // Track by type
                        if (!string.IsNullOrEmpty(evt.EventType))
                        {
                            result.EventsByType.TryGetValue(evt.EventType, out var typeCount);
                            result.EventsByType[evt.EventType] = typeCount + 1;
                        }

                        // EventsGenerated counts only accepted events; the log line after the save
                        // reports the raw number the model returned, duplicates included.
                        result.EventsGenerated++;
                        // Adding the accepted title makes later events in the same response
                        // subject to the same substring check.
                        existingTitles.Add(titleLower);
                    }

                    // Incremented before the save, so a day whose save fails still counts as
                    // processed.
                    result.DaysProcessed++;

                    // Save after each date
                    try
                    {
                        // Saving once per day means one failing row rolls back that day's batch,
                        // while earlier days stay committed.
                        await _context.SaveChangesAsync(cancellationToken);
                    }
                    catch
                    {
                        // Removing each staged entity from the context keeps them from being saved
                        // again with the next day's SaveChangesAsync. The summaries,
                        // EventsGenerated and the tallies are also rolled back, while
                        // DuplicatesSkipped and the token and cost totals keep that day's values.
                        foreach (var (addedEntity, addedEvt) in addedForDay)
                        {
                            _context.RailroadHistoricalEvents.Remove(addedEntity);
                            result.GeneratedEvents.RemoveAll(g => g.Id == addedEntity.Id);
                            result.EventsGenerated--;
                            DecrementCount(result.EventsByRegion, addedEvt.Region);
                            DecrementCount(result.EventsByEra, addedEvt.Era);
                            DecrementCount(result.EventsByType, addedEvt.EventType);
                        }
                        // Rethrowing hands the error to the per-day catch, which logs it and
                        // records it in Errors.
                        throw;
                    }

                    // A one-second pause follows each day that reaches this point; skipped days
                    // and failed days continue without it.
                    _logger.LogInformation("Generated {Count} events for {MonthDay}", generatedForDay.Count, monthDay);

                    // Small delay to avoid rate limiting
                    await Task.Delay(1000, cancellationToken);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error generating events for {MonthDay}", monthDay);
                    result.Errors.Add($"{monthDay}: {ex.Message}");
                }
            }

            // Reached even if every day failed, so callers need to check Errors as well as
            // Success.
            result.Success = true;

            _logger.LogInformation(
                "AI event generation complete: {Generated} events, {Duplicates} duplicates, ${Cost:F4} cost",
                result.EventsGenerated, result.DuplicatesSkipped, result.TotalCost);

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fatal error in AI event generation");
            return new GenerateHistoricalEventsResult
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
    }

    /// <summary>
    /// Builds both prompts, makes one chat call, adds its usage to the shared result, and returns
    /// the parsed events or an empty list. An exception from the call itself is not caught here and
    /// is left to the per-day handler.
    /// </summary>
    private async Task<List<GeneratedEvent>> GenerateEventsForDate(
        ChatClient chatClient,
        string monthDay,
        int eventsNeeded,
        List<string> existingTitles,
        GenerateHistoricalEventsCommand command,
        GenerateHistoricalEventsResult result,
        CancellationToken cancellationToken)
    {
        var systemPrompt = BuildSystemPrompt(command);
        var userPrompt = BuildUserPrompt(monthDay, eventsNeeded, existingTitles, command);

        var messages = new List<ChatMessage>
        {
            new SystemChatMessage(systemPrompt),
            new UserChatMessage(userPrompt)
        };

        // Temperature and the output cap are set per call; 8000 output tokens bounds the size of
        // one day's response.
        var options = AzureOpenAIHelper.CreateJsonChatOptions(
            _modelDeployment,
            temperature: 0.7f,  // Some creativity but mostly factual
            maxOutputTokens: 8000);   // Enough for ~5-10 detailed events

        var response = await chatClient.CompleteChatAsync(messages, options, cancellationToken);
        // Only the text of the first content part is parsed.
        var content = response.Value.Content[0].Text;

        // Track costs
        var usage = response.Value.Usage;
        // Cost is computed before parsing, so calls whose reply fails to parse are still counted.
        // For example, 2,000 input and 3,000 output tokens give 2 × 0.005 + 3 × 0.015 = 0.055.
        var cost = (usage.InputTokenCount / 1000m * InputTokenCostPer1K) +
                   (usage.OutputTokenCount / 1000m * OutputTokenCostPer1K);
        result.TotalCost += cost;
        result.TotalTokens += usage.InputTokenCount + usage.OutputTokenCount;

        // Parse JSON response
        try
        {
            // Case-insensitive matching applies on top of the JsonPropertyName attributes on the
            // response models.
            var parsed = JsonSerializer.Deserialize<AiGenerationResponse>(content, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            // A JSON null or a missing "events" array yields an empty list, so the day is saved
            // with no new events.
            return parsed?.Events ?? new List<GeneratedEvent>();
        }
        catch (JsonException ex)
        {
            // Only JsonException is handled here; the parse error is logged and recorded, and the
            // day continues with no events.
            _logger.LogError(ex, "Failed to parse AI response for {MonthDay}", monthDay);
            result.Errors.Add($"{monthDay}: JSON parse error - {ex.Message}");
            return new List<GeneratedEvent>();
        }
    }

    private string BuildSystemPrompt(GenerateHistoricalEventsCommand command)
    {
        // Each filter falls back to a broad instruction when its list is empty, so empty lists
        // mean no restriction.
        var regionFilter = command.Regions.Any()
            ? $"Focus on these regions: {string.Join(", ", command.Regions)}"
            : "Cover global railroad history including North America, Europe, Asia, Oceania, South America, and Africa";

        var eraFilter = command.Eras.Any()
            ? $"Focus on these eras: {string.Join(", ", command.Eras)}"
            : "Cover all eras from the 1800s to present day";

        var typeFilter = command.EventTypes.Any()
            ? $"Focus on these event types: {string.Join(", ", command.EventTypes)}"
            : "Include various event types: openings, accidents, innovations, mergers, records, legislation, strikes, and notable figures";

        // The $$ prefix makes single braces literal, so the JSON template needs no escaping, and
        // only double-brace holes such as {{regionFilter}} are interpolated. MinimumPriority
        // reaches the model only through this text and the user prompt; returned priorities are
        // stored as given.
        return $$"""
                 You are a world-class railroad historian with encyclopedic knowledge of global railroad history from the 1800s to present day.

                 Your task is to generate historically accurate railroad events that occurred on specific dates throughout history.

                 COVERAGE REQUIREMENTS:
                 {{regionFilter}}
                 {{eraFilter}}
                 {{typeFilter}}

                 REGIONS AND KEY RAILROADS:
                 - North America: UP, BNSF, CSX, NS, CN, CP, Amtrak, VIA Rail, historic lines (PRR, NYC, SP, AT&SF)
                 - Europe: DB (Germany), SNCF (France), Network Rail (UK), FS (Italy), RENFE (Spain), SBB (Switzerland), ÖBB (Austria), NS (Netherlands)
                 - Asia: JR Group (Japan), China Railway, Indian Railways, KTX (Korea), Taiwan HSR
                 - Oceania: Sydney Trains, V/Line, Queensland Rail, KiwiRail
                 - South America: EFVM (Brazil), FCA (Argentina), EFE (Chile)
                 - Africa: Transnet (South Africa), Egyptian National Railways

                 EVENT TYPES:
                 - Opening: First trains, new lines, stations, services
                 - Accident: Crashes, derailments, disasters (be respectful but factual)
                 - Innovation: New locomotive types, signaling systems, technologies
                 - Merger: Railroad consolidations, acquisitions
                 - Record: Speed records, longest trains, engineering achievements
                 - Construction: Tunnels, bridges, major engineering projects
                 - Legislation: Railroad acts, nationalization, deregulation
                 - Biography: Birth/death of railroad pioneers, inventors
                 - Strike: Labor actions, significant work stoppages
                 - Closure: Line closures, last runs, end of services

                 ACCURACY REQUIREMENTS:
                 - Only include events you are confident actually occurred on the specified date
                 - Use the correct historical names of railroads for the time period
                 - Include specific details (locomotive numbers, casualty counts, distances) only when historically documented
                 - Note the country using ISO 2-letter codes (US, CA, GB, DE, FR, JP, CN, AU, IN, etc.)

                 PRIORITY SCALE (minimum {{command.MinimumPriority}}):
                 10: World-changing (Golden Spike, Shinkansen opening, major disasters 50+ deaths)
                 8-9: Nationally significant (transcontinental completions, major mergers, 20+ death accidents)
                 6-7: Regionally important (major station openings, speed records, notable innovations)
                 4-5: Historically interesting (smaller line openings, minor accidents, local milestones)

                 {{(command.IncludeDetailedDescriptions ? """
                   For each event provide:
                   - shortDescription: 1-2 sentences (50-100 words)
                   - detailedDescription: Full narrative (200-400 words) with historical context, significance, and interesting details
                   """ : """
                   For each event provide:
                   - shortDescription: 1-2 sentences (50-100 words)
                   - detailedDescription: null (will be enriched later)
                   """)}}

                 Return JSON in this exact format:
                 {
                   "events": [
                     {
                       "monthDay": "MM-DD",
                       "eventYear": YYYY,
                       "title": "Concise, descriptive title",
                       "shortDescription": "Brief summary...",
                       "detailedDescription": "Full narrative..." or null,
                       "eventType": "Opening|Accident|Innovation|Merger|Record|Construction|Legislation|Biography|Strike|Closure",
                       "railroadName": "Primary railroad involved",
                       "location": "City, State/Province",
                       "country": "XX",
                       "region": "NorthAmerica|Europe|Asia|Oceania|SouthAmerica|Africa",
                       "era": "SteamAge|DieselTransition|Modern|HighSpeed",
                       "priority": 1-10,
                       "keywords": ["keyword1", "keyword2", ...]
                     }
                   ]
                 }

                 Generate diverse, historically accurate events. Quality over quantity - only include events you're confident about.
                 """;
    }

    /// <summary>
    /// Turns the day into words and appends the stored titles so the model is told what to avoid.
    /// </summary>
    private string BuildUserPrompt(
        string monthDay,
        int eventsNeeded,
        List<string> existingTitles,
        GenerateHistoricalEventsCommand command)
    {
        var parts = monthDay.Split('-');
        // The invariant culture keeps month names in English, so "03-07" reads "March 7". The
        // parse cannot fail because the day string comes from GetDateRange.
        var monthName = CultureInfo.InvariantCulture.DateTimeFormat.GetMonthName(int.Parse(parts[0]));
        var day = int.Parse(parts[1]);

        // The listed titles are the lower-cased forms read from the database and those accepted
        // earlier in this run.
        var excludeList = existingTitles.Any()
            ? $"\n\nALREADY IN DATABASE (do not duplicate):\n{string.Join("\n", existingTitles.Select(t => $"- {t}"))}"
            : "";

        return $"""
                Generate {eventsNeeded} historically accurate railroad events that occurred on **{monthName} {day}** ({monthDay}) throughout history.

                Requirements:
                - Minimum priority: {command.MinimumPriority}
                - Events must have actually occurred on this date
                - Cover different years, regions, and event types for variety
                - Prioritize significant, well-documented events
                {excludeList}

                Return the events in the JSON format specified.
                """;
    }

    /// <summary>
    /// Checks only shape and ranges: each month allows days 1 to 31, so "02-30" passes here.
    /// </summary>
    private bool IsValidMonthDay(string monthDay)
    {
        // The length-5 check rejects forms such as "1-5" and "01-150" before splitting.
        if (string.IsNullOrWhiteSpace(monthDay) || monthDay.Length != 5)
            return false;

        var parts = monthDay.Split('-');
        if (parts.Length != 2)
            return false;

        if (!int.TryParse(parts[0], out var month) || !int.TryParse(parts[1], out var day))
            return false;

        // The pattern test covers both inclusive ranges, so month 00 or 13 and day 00 or 32 are
        // rejected.
        return month is >= 1 and <= 12 && day is >= 1 and <= 31;
    }

    /// <summary>
    /// Returns every day from start to end inclusive as "MM-dd" strings; equal bounds give a single
    /// day.
    /// </summary>
    private List<string> GetDateRange(string startMonthDay, string endMonthDay)
    {
        var dates = new List<string>();

        // Use 2023 as a non-leap year for iteration
        var year = 2023;
        var startParts = startMonthDay.Split('-');
        var endParts = endMonthDay.Split('-');

        // Throws for a day that does not exist in the iteration year, such as 02-29 or 04-31.
        var startDate = new DateTime(year, int.Parse(startParts[0]), int.Parse(startParts[1]));
        var endDate = new DateTime(year, int.Parse(endParts[0]), int.Parse(endParts[1]));

        // Handle year wraparound (e.g., 12-25 to 01-05)
        if (endDate < startDate)
        {
            // For 12-30 to 01-02, the end is moved one year ahead, so the loop yields 12-30,
            // 12-31, 01-01 and 01-02.
            endDate = endDate.AddYears(1);
        }

        for (var date = startDate; date <= endDate; date = date.AddDays(1))
        {
            // "MM-dd" zero-pads both parts, matching the form the MonthDay queries compare
            // against.
            dates.Add(date.ToString("MM-dd"));
        }

        return dates;
    }

    /// <summary>
    /// Reverses one increment in a tally; null, empty or unknown keys are ignored.
    /// </summary>
    private static void DecrementCount(Dictionary<string, int> counts, string? key)
    {
        if (string.IsNullOrEmpty(key) || !counts.TryGetValue(key, out var count))
            return;

        // A count that would reach zero removes the key, so tallies only ever list keys with at
        // least one event.
        if (count <= 1)
            counts.Remove(key);
        else
            counts[key] = count - 1;
    }

    #region AI Response Models

    /// <summary>
    /// Mirrors the top-level object the system prompt asks for, which has a single "events" array.
    /// </summary>
    private class AiGenerationResponse
    {
        [JsonPropertyName("events")]
        public List<GeneratedEvent>? Events { get; set; }
    }

    /// <summary>
    /// One event as the model returns it; the missing fields keep their defaults, so an absent
    /// title becomes an empty string and an absent year becomes 0.
    /// </summary>
    private class GeneratedEvent
    {
        /// <summary>
        /// Parsed from the reply but not used when storing or filtering.
        /// </summary>
        [JsonPropertyName("monthDay")]
        public string MonthDay { get; set; } = string.Empty;

        [JsonPropertyName("eventYear")]
        public int EventYear { get; set; }

        [JsonPropertyName("title")]
        public string Title { get; set; } = string.Empty;

        [JsonPropertyName("shortDescription")]
        public string ShortDescription { get; set; } = string.Empty;

        [JsonPropertyName("detailedDescription")]
        public string? DetailedDescription { get; set; }

        [JsonPropertyName("eventType")]
        public string? EventType { get; set; }

        [JsonPropertyName("railroadName")]
        public string? RailroadName { get; set; }

        [JsonPropertyName("location")]
        public string? Location { get; set; }

        [JsonPropertyName("country")]
        public string? Country { get; set; }

        [JsonPropertyName("region")]
        public string? Region { get; set; }

        [JsonPropertyName("era")]
        public string? Era { get; set; }

        /// <summary>
        /// A missing or unreadable priority becomes 0 and is stored as is; no range check is
        /// applied.
        /// </summary>
        [JsonPropertyName("priority")]
        public int Priority { get; set; }

        /// <summary>
        /// Joined with ", " into one keyword string when the entity is created, and a null list
        /// gives an empty string.
        /// </summary>
        [JsonPropertyName("keywords")]
        public List<string>? Keywords { get; set; }
    }

    #endregion
}
