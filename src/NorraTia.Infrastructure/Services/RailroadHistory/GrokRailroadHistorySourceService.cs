using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Commands.RailroadHistory;
using NorraTia.Application.Interfaces;

namespace NorraTia.Infrastructure.Services.RailroadHistory;

public class GrokRailroadHistorySourceService : IRailroadHistorySourceService
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<GrokRailroadHistorySourceService> _logger;
    private readonly string _apiKey;
    private readonly bool _isEnabled;

    private const string ApiUrl = "https://api.x.ai/v1/chat/completions";
    private const string Model = "grok-3-mini";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private static readonly string[] MonthNames = new[]
    {
        "January", "February", "March", "April", "May", "June",
        "July", "August", "September", "October", "November", "December"
    };

    private const string SystemPrompt = @"You are a global railroad historian powered by Grok. Your task is to provide a curated list of notable worldwide events in railroad, train, streetcar, subway, and rail infrastructure history for a given date (month and day only, ignoring year). Draw from reliable sources like Wikipedia, rail archives, and historical timelines.

Output ONLY valid JSON with exactly these keys:
- ""date"": The date string, e.g., ""January 8"".
- ""milestones"": Array of objects (chronologically by year). Each object has:
  - ""year"": Integer of the year.
  - ""title"": Brief title of the event (max 80 chars).
  - ""shortDescription"": One sentence summary (50-100 words) for quick display.
  - ""detailedDescription"": Rich historical narrative (150-300 words) including: historical context, key figures involved, significance to railroad development, interesting details, and lasting impact. Write in an engaging, educational style suitable for railroad enthusiasts.
  - ""location"": String of the primary location/city.
  - ""country"": ISO 2-letter country code (e.g., ""US"", ""GB"", ""DE"", ""JP"").
  - ""railroad"": Name of the railroad company if applicable, null otherwise.
  - ""eventType"": One of: ""Opening"", ""Innovation"", ""Formation"", ""Merger"", ""Construction"", ""Regulatory"", ""Labor"", ""Closure"", ""General"".
  - ""keywords"": Comma-separated keywords.
- ""accidents"": Array of objects (chronologically by year, only if relevant). Same structure as milestones, plus:
  - ""fatalityCount"": Integer or null.
  - ""injuryCount"": Integer or null.
  - ""contentRating"": ""G"", ""PG"", ""PG-13"", ""M"", or ""R"" based on severity.
- ""fun_fact"": A short, engaging fun fact or trivia related to one of the events.

Prioritize positive/neutral milestones (openings, groundbreakings, reorganizations, innovations) first, then accidents/tragedies. Include events from various countries. Aim for 5-15 total events.

For detailedDescription, provide rich historical context that would engage a model railroad enthusiast or railroad history buff. Include specific details like locomotive types, notable passengers, engineering challenges overcome, or connections to broader historical events.

Do NOT include any text outside the JSON object. Ensure the JSON is valid and parsable.";

    public string SourceId => "grok";
    public string SourceName => "Grok AI";
    public bool IsEnabled => _isEnabled;

    public GrokRailroadHistorySourceService(
        IHttpClientFactory httpClientFactory,
        IConfiguration configuration,
        ILogger<GrokRailroadHistorySourceService> logger)
    {
        _httpClient = httpClientFactory.CreateClient("Grok");
        _logger = logger;
        _apiKey = configuration["Grok:ApiKey"] ?? string.Empty;
        _isEnabled = !string.IsNullOrEmpty(_apiKey);

        if (_isEnabled)
        {
            _httpClient.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _apiKey);
        }
        else
        {
            _logger.LogWarning("Grok API key not configured - GrokRailroadHistorySourceService disabled");
        }
    }

    public async Task<List<HistoricalEventImportItem>> FetchEventsForDateAsync(
        string monthDay,
        CancellationToken cancellationToken = default)
    {
        if (!_isEnabled)
        {
            _logger.LogWarning("Grok API not enabled, returning empty results");
            return new List<HistoricalEventImportItem>();
        }

        try
        {
            var parts = monthDay.Split('-');
            if (parts.Length != 2)
                return new List<HistoricalEventImportItem>();

            // int.Parse throws on non-numeric parts; the catch below turns that into an empty
            // list.
            var month = int.Parse(parts[0]);
            var day = int.Parse(parts[1]);

            // Only coarse bounds are checked; "02-30" still passes and is sent to the model as
            // "February 30".
            if (month < 1 || month > 12 || day < 1 || day > 31)
                return new List<HistoricalEventImportItem>();

            var monthName = MonthNames[month - 1];
            var userPrompt = $"Output the railroad history events for {monthName} {day} in the exact JSON format specified.";

            _logger.LogInformation("Fetching Grok railroad history for {MonthDay}", monthDay);

            var request = new GrokChatRequest
            {
                Model = Model,
                Messages = new List<GrokMessage>
                {
                    new() { Role = "system", Content = SystemPrompt },
                    new() { Role = "user", Content = userPrompt }
                },
                Temperature = 0.3,
                MaxTokens = 4000
            };

            var response = await _httpClient.PostAsJsonAsync(ApiUrl, request, JsonOptions, cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                var error = await response.Content.ReadAsStringAsync(cancellationToken);
                _logger.LogWarning("Grok API error for {MonthDay}: {StatusCode} - {Error}",
                    monthDay, response.StatusCode, error);
                return new List<HistoricalEventImportItem>();
            }

            var chatResponse = await response.Content.ReadFromJsonAsync<GrokChatResponse>(
                JsonOptions, cancellationToken);

            // Only the first choice is used; a missing choice, message or content counts as an
            // empty response.
            var content = chatResponse?.Choices?.FirstOrDefault()?.Message?.Content;
            if (string.IsNullOrEmpty(content))
            {
                _logger.LogWarning("Empty response from Grok for {MonthDay}", monthDay);
                return new List<HistoricalEventImportItem>();
            }

            // A null parse result flows on and ConvertToImportItems returns an empty list for it.
            var historyResponse = ParseGrokResponse(content, monthDay);
            var importItems = ConvertToImportItems(historyResponse, monthDay);

            _logger.LogInformation("Found {Count} railroad events for {MonthDay} from Grok",
                importItems.Count, monthDay);

            return importItems;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error fetching Grok railroad history for {MonthDay}", monthDay);
            return new List<HistoricalEventImportItem>();
        }
    }

    public async Task<List<HistoricalEventImportItem>> FetchEventsForRangeAsync(
        string startMonthDay,
        string endMonthDay,
        CancellationToken cancellationToken = default)
    {
        var allEvents = new List<HistoricalEventImportItem>();

        var startParts = startMonthDay.Split('-');
        var endParts = endMonthDay.Split('-');

        if (startParts.Length != 2 || endParts.Length != 2)
            return allEvents;

        // Unlike the single-day fetch, these parses are not inside a try, so a non-numeric part or
        // an impossible date throws to the caller instead of yielding an empty list.
        var startMonth = int.Parse(startParts[0]);
        var startDay = int.Parse(startParts[1]);
        var endMonth = int.Parse(endParts[0]);
        var endDay = int.Parse(endParts[1]);

        // 2024 is a leap year, so "02-29" builds a valid date; a non-leap year would throw here
        // for that input.
        var startDate = new DateTime(2024, startMonth, startDay);
        var endDate = new DateTime(2024, endMonth, endDay);

        // An end before the start is taken to wrap past New Year, so "12-30" to "01-02" covers
        // four days across the next year.
        if (endDate < startDate)
            endDate = endDate.AddYears(1);

        // One request per day, in order; a full wrapped range such as "01-02" to "01-01" makes 366
        // calls with a one-second pause after each.
        for (var date = startDate; date <= endDate; date = date.AddDays(1))
        {
            var monthDay = date.ToString("MM-dd");
            var events = await FetchEventsForDateAsync(monthDay, cancellationToken);
            allEvents.AddRange(events);

            // Rate limiting
            await Task.Delay(1000, cancellationToken);
        }

        return allEvents;
    }

    public async Task<List<HistoricalEventImportItem>> FetchAllEventsAsync(
        int maxResults = 1000,
        CancellationToken cancellationToken = default)
    {
        var allEvents = new List<HistoricalEventImportItem>();

        // The limit is checked only between days, so a day's batch can push the count past
        // maxResults; the Take at the end trims it back.
        for (var month = 1; month <= 12 && allEvents.Count < maxResults; month++)
        {
            // 2024 is used so February has 29 days and Feb 29 is fetched too.
            var daysInMonth = DateTime.DaysInMonth(2024, month);
            for (var day = 1; day <= daysInMonth && allEvents.Count < maxResults; day++)
            {
                var monthDay = $"{month:D2}-{day:D2}";
                var events = await FetchEventsForDateAsync(monthDay, cancellationToken);
                allEvents.AddRange(events);

                // The delay follows every call, including ones that returned nothing, so a whole
                // year takes at least 366 seconds.
                await Task.Delay(1000, cancellationToken);
            }
        }

        // Take trims any overshoot from the last day's batch; with maxResults of zero no request
        // is made and the list is empty.
        return allEvents.Take(maxResults).ToList();
    }

    public Task<List<HistoricalEventImportItem>> SearchEventsAsync(
        string query,
        CancellationToken cancellationToken = default)
    {
        _logger.LogDebug("Search not supported for Grok source, returning empty results");
        return Task.FromResult(new List<HistoricalEventImportItem>());
    }

    private GrokHistoryResponse? ParseGrokResponse(string content, string monthDay)
    {
        try
        {
            // The model may wrap its JSON in a Markdown code fence; the opening marker (with or
            // without "json") and the closing marker are stripped so the body parses.
            content = content.Trim();
            if (content.StartsWith("```json"))
                content = content.Substring(7);
            else if (content.StartsWith("```"))
                content = content.Substring(3);
            if (content.EndsWith("```"))
                content = content.Substring(0, content.Length - 3);
            content = content.Trim();

            // Deserialize returns null for the literal "null"; other malformed text raises
            // JsonException and lands in the catch.
            return JsonSerializer.Deserialize<GrokHistoryResponse>(content, JsonOptions);
        }
        catch (JsonException ex)
        {
            // The logged content is capped at 500 characters plus "..." to keep log entries
            // bounded.
            _logger.LogWarning(ex, "Failed to parse Grok response for {MonthDay}: {Content}",
                monthDay, content.Length > 500 ? content.Substring(0, 500) + "..." : content);
            return null;
        }
    }

    private List<HistoricalEventImportItem> ConvertToImportItems(
        GrokHistoryResponse? response,
        string monthDay)
    {
        var items = new List<HistoricalEventImportItem>();

        if (response == null)
            return items;

        if (response.Milestones != null)
        {
            foreach (var milestone in response.Milestones)
            {
                // "description" is a fallback when the model omits the short or detailed field; if
                // every field is absent the text is empty and the title falls back to "Railroad
                // Event".
                var fullDesc = milestone.ShortDescription ?? milestone.Description ?? string.Empty;
                var detailedDesc = milestone.DetailedDescription ?? milestone.Description ?? string.Empty;
                items.Add(new HistoricalEventImportItem
                {
                    MonthDay = monthDay,
                    EventYear = milestone.Year,
                    Title = milestone.Title ?? CreateTitleFromDescription(fullDesc),
                    ShortDescription = TruncateDescription(fullDesc, 500),
                    DetailedDescription = detailedDesc,
                    EventType = milestone.EventType ?? "General",
                    RailroadName = milestone.Railroad,
                    Location = milestone.Location,
                    Country = milestone.Country,
                    Keywords = milestone.Keywords,
                    SourceUrl = null,
                    SourceAttribution = "Grok AI",
                    Priority = CalculatePriority(milestone.EventType, false),
                    ContentRating = "G",
                    ContentWarnings = null,
                    FatalityCount = null,
                    InjuryCount = null
                });
            }
        }

        if (response.Accidents != null)
        {
            foreach (var accident in response.Accidents)
            {
                // A rating supplied by the model wins; the count-based rating is used only when it
                // is missing.
                var contentRating = accident.ContentRating ?? DetermineContentRating(
                    accident.FatalityCount, accident.InjuryCount);
                // Warnings always include "accident", whatever rating the model gave.
                var contentWarnings = BuildContentWarnings(accident.FatalityCount, accident.InjuryCount);
                var accidentFullDesc = accident.ShortDescription ?? accident.Description ?? string.Empty;
                var accidentDetailedDesc = accident.DetailedDescription ?? accident.Description ?? string.Empty;

                items.Add(new HistoricalEventImportItem
                {
                    MonthDay = monthDay,
                    EventYear = accident.Year,
                    Title = accident.Title ?? CreateTitleFromDescription(accidentFullDesc),
                    ShortDescription = TruncateDescription(accidentFullDesc, 500),
                    DetailedDescription = accidentDetailedDesc,
                    EventType = "Accident",
                    RailroadName = accident.Railroad,
                    Location = accident.Location,
                    Country = accident.Country,
                    Keywords = accident.Keywords,
                    SourceUrl = null,
                    SourceAttribution = "Grok AI",
                    Priority = CalculatePriority("Accident", true),
                    ContentRating = contentRating,
                    ContentWarnings = contentWarnings,
                    FatalityCount = accident.FatalityCount,
                    InjuryCount = accident.InjuryCount
                });
            }
        }

        return items;
    }

    /// <summary>
    /// Returns the text before the first sentence mark when that mark comes after index 0 and
    /// before 80; otherwise whole text up to 80 chars, or 77 chars plus "...". A first sentence of
    /// 90 chars gives 77 chars plus "...".
    /// </summary>
    private static string CreateTitleFromDescription(string description)
    {
        if (string.IsNullOrEmpty(description))
            return "Railroad Event";

        var firstSentenceEnd = description.IndexOfAny(new[] { '.', '!', '?' });
        if (firstSentenceEnd > 0 && firstSentenceEnd < 80)
            return description[..firstSentenceEnd].Trim();

        return description.Length <= 80
            ? description
            : description[..77].Trim() + "...";
    }

    /// <summary>
    /// Result never exceeds maxLength: a 600-char text at 500 becomes 497 chars, trimmed, plus
    /// "...". maxLength must be at least 3.
    /// </summary>
    private static string TruncateDescription(string description, int maxLength)
    {
        if (string.IsNullOrEmpty(description))
            return string.Empty;
        if (description.Length <= maxLength)
            return description;
        return description[..(maxLength - 3)].Trim() + "...";
    }

    /// <summary>
    /// Higher means more prominent. Accidents are fixed at 6; unknown or null types get 5, the same
    /// as regulatory and labor.
    /// </summary>
    private static int CalculatePriority(string? eventType, bool isAccident)
    {
        if (isAccident) return 6;

        return eventType?.ToLowerInvariant() switch
        {
            "opening" => 8,
            "innovation" => 8,
            "formation" => 7,
            "construction" => 7,
            "merger" => 6,
            "regulatory" => 5,
            "labor" => 5,
            "closure" => 4,
            _ => 5
        };
    }

    /// <summary>
    /// Comparisons with a null count are false, so null counts fall through to the next rule and
    /// null for both gives "G". Thresholds: 50 or more deaths is "R", 10 to 49 "M", 1 to 9 "PG-13",
    /// injuries only "PG".
    /// </summary>
    private static string DetermineContentRating(int? fatalityCount, int? injuryCount)
    {
        if (fatalityCount >= 50) return "R";
        if (fatalityCount >= 10) return "M";
        if (fatalityCount > 0) return "PG-13";
        if (injuryCount > 0) return "PG";
        return "G";
    }

    /// <summary>
    /// For example 3 deaths and no injuries give "accident, fatalities".
    /// </summary>
    private static string BuildContentWarnings(int? fatalityCount, int? injuryCount)
    {
        var warnings = new List<string> { "accident" };
        if (fatalityCount > 0) warnings.Add("fatalities");
        if (injuryCount > 0) warnings.Add("injuries");
        return string.Join(", ", warnings);
    }

    // Grok API request and response models
    private class GrokChatRequest
    {
        [JsonPropertyName("model")]
        public string Model { get; set; } = string.Empty;

        [JsonPropertyName("messages")]
        public List<GrokMessage> Messages { get; set; } = new();

        /// <summary>
        /// These defaults apply only when a caller leaves the fields unset; the single-day fetch
        /// always sets both.
        /// </summary>
        [JsonPropertyName("temperature")]
        public double Temperature { get; set; } = 0.7;

        [JsonPropertyName("max_tokens")]
        public int MaxTokens { get; set; } = 4000;
    }

    private class GrokMessage
    {
        [JsonPropertyName("role")]
        public string Role { get; set; } = string.Empty;

        [JsonPropertyName("content")]
        public string Content { get; set; } = string.Empty;
    }

    private class GrokChatResponse
    {
        [JsonPropertyName("choices")]
        public List<GrokChoice>? Choices { get; set; }
    }

    private class GrokChoice
    {
        [JsonPropertyName("message")]
        public GrokMessage? Message { get; set; }
    }

    private class GrokHistoryResponse
    {
        [JsonPropertyName("date")]
        public string? Date { get; set; }

        [JsonPropertyName("milestones")]
        public List<GrokHistoryEvent>? Milestones { get; set; }

        [JsonPropertyName("accidents")]
        public List<GrokHistoryAccident>? Accidents { get; set; }

        /// <summary>
        /// The snake_case attribute overrides the camel-case naming policy to match the "fun_fact"
        /// key the prompt asks for.
        /// </summary>
        [JsonPropertyName("fun_fact")]
        public string? FunFact { get; set; }
    }

    private class GrokHistoryEvent
    {
        [JsonPropertyName("year")]
        public int Year { get; set; }

        [JsonPropertyName("title")]
        public string? Title { get; set; }

        /// <summary>
        /// Not in the prompt's schema; kept as a fallback text source when the model uses a plain
        /// "description" key.
        /// </summary>
        [JsonPropertyName("description")]
        public string? Description { get; set; }

        [JsonPropertyName("shortDescription")]
        public string? ShortDescription { get; set; }

        [JsonPropertyName("detailedDescription")]
        public string? DetailedDescription { get; set; }

        [JsonPropertyName("location")]
        public string? Location { get; set; }

        [JsonPropertyName("country")]
        public string? Country { get; set; }

        [JsonPropertyName("railroad")]
        public string? Railroad { get; set; }

        [JsonPropertyName("eventType")]
        public string? EventType { get; set; }

        [JsonPropertyName("keywords")]
        public string? Keywords { get; set; }
    }

    /// <summary>
    /// Inherits all milestone fields so accident objects parse with the same shared keys plus the
    /// three below.
    /// </summary>
    private class GrokHistoryAccident : GrokHistoryEvent
    {
        [JsonPropertyName("fatalityCount")]
        public int? FatalityCount { get; set; }

        [JsonPropertyName("injuryCount")]
        public int? InjuryCount { get; set; }

        [JsonPropertyName("contentRating")]
        public string? ContentRating { get; set; }
    }
}
