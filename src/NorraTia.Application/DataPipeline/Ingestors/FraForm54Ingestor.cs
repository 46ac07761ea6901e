/*
 * Pulls railroad accident records from a Socrata JSON endpoint on data.transportation.gov and
 * turns each record into a PrototypeEquipment entity. IngestAllAsync pages through the dataset
 * with URLs built by BuildQueryUrl and deserializes each page into FraForm54Record objects. It
 * maps each record through MapToPrototypeEquipment, which relies on DetermineEquipmentType and
 * ParseYear, and gathers the entities plus case-insensitive sets of types, manufacturers and marks
 * into a FraForm54IngestResult. Three lookup methods each send one distinct-value query for a
 * single column and return its non-blank values as a case-insensitive set. All requests go through
 * the injected HttpClient, whose default headers the constructor changes.
 */
using Microsoft.Extensions.Logging;
using System.Net.Http;
using System.Text.Json;
using NorraTia.Domain.Entities;

namespace NorraTia.Application.DataPipeline.Ingestors;

/// <summary>
/// Ingestor for FRA Form 54 - Railroad Accident Reports.
/// Pull-based bulk ingestion of equipment data.
/// API: data.transportation.gov
/// </summary>
public class FraForm54Ingestor
{
    private readonly ILogger<FraForm54Ingestor> _logger;
    private readonly HttpClient _httpClient;
    
    private const string API_BASE_URL = "https://data.transportation.gov/resource/85tf-25kj.json";
    /// <summary>
    /// Serves both as the page size sent in $limit and as the step added to $offset after each
    /// page.
    /// </summary>
    private const int BATCH_SIZE = 1000; // Socrata API limit

    public FraForm54Ingestor(
        ILogger<FraForm54Ingestor> logger,
        HttpClient httpClient)
    {
        _logger = logger;
        _httpClient = httpClient;
        // The header is added to the client's default headers, so every later request from this
        // client carries it, including requests made outside this class.
        _httpClient.DefaultRequestHeaders.Add("User-Agent", "NorraTia/1.0 Data Pipeline");
    }

    /// <summary>
    /// Bulk ingest all FRA Form 54 records with pagination.
    /// </summary>
    public async Task<FraForm54IngestResult> IngestAllAsync(
        DateTime? startDate = null,
        DateTime? endDate = null,
        int? limit = null,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Starting FRA Form 54 ingestion");

        var result = new FraForm54IngestResult
        {
            StartTime = DateTime.UtcNow
        };

        try
        {
            // The loop ends when a page comes back null or empty, when the caller's limit is
            // reached, or when cancellation is seen at the top of an iteration. A short page does
            // not end it, so the request at the following offset must return an empty array.
            var offset = 0;
            var hasMore = true;
            var totalRecords = 0;

            while (hasMore && !cancellationToken.IsCancellationRequested)
            {
                var url = BuildQueryUrl(offset, BATCH_SIZE, startDate, endDate);
                
                _logger.LogInformation("Fetching batch at offset {Offset}", offset);
                
                var response = await _httpClient.GetAsync(url, cancellationToken);
                response.EnsureSuccessStatusCode();

                var json = await response.Content.ReadAsStringAsync(cancellationToken);
                // The snake_case policy maps properties such as RecordId and YearBuilt to
                // record_id and year_built. Because every property is a string, a JSON number or
                // object in any field fails the whole page, and the outer catch then turns the run
                // into a failure.
                var records = JsonSerializer.Deserialize<List<FraForm54Record>>(json, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                    PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
                });

                if (records == null || records.Count == 0)
                {
                    hasMore = false;
                    break;
                }

                // Process batch
                foreach (var record in records)
                {
                    // A record whose mapping throws is logged and counted but skipped, so one bad
                    // row does not stop the page. The three set additions come after
                    // Equipment.Add, so a failed record adds nothing to any collection.
                    try
                    {
                        var equipment = MapToPrototypeEquipment(record);
                        result.Equipment.Add(equipment);
                        // Null values become "Unknown", and the case-insensitive sets keep one
                        // entry per value, so "Boxcar" and "BOXCAR" count once.
                        result.EquipmentTypes.Add(record.EquipmentType ?? "Unknown");
                        result.Manufacturers.Add(record.Manufacturer ?? "Unknown");
                        result.ReportingMarks.Add(record.ReportingMark ?? "Unknown");
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Failed to process FRA record: {RecordId}", record.RecordId);
                        result.ErrorCount++;
                    }
                }

                totalRecords += records.Count;
                offset += BATCH_SIZE;

                // Check if we've hit the limit
                if (limit.HasValue && totalRecords >= limit.Value)
                {
                    hasMore = false;
                }

                // Rate limiting - be nice to the API
                await Task.Delay(100, cancellationToken);
            }

            result.TotalRecords = totalRecords;
            result.Success = true;
            result.EndTime = DateTime.UtcNow;

            _logger.LogInformation(
                "FRA Form 54 ingestion complete: {Records} records, {Equipment} equipment, {Duration}s",
                result.TotalRecords, result.Equipment.Count, result.DurationSeconds);
        }
        catch (Exception ex)
        {
            // Exceptions from HTTP status checks, deserialization and cancellation of the request
            // or the delay all land here. TotalRecords stays 0, but Equipment keeps every entity
            // mapped before the failure.
            result.Success = false;
            result.ErrorMessage = ex.Message;
            result.EndTime = DateTime.UtcNow;
            _logger.LogError(ex, "FRA Form 54 ingestion failed");
        }

        return result;
    }

    /// <summary>
    /// Get unique equipment types in the database.
    /// </summary>
    public async Task<HashSet<string>> GetEquipmentTypesAsync(CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Fetching unique equipment types from FRA data");
        
        // A single request with no paging, so any distinct values beyond the first 10000 are not
        // returned. Unlike IngestAllAsync, these lookup methods let HTTP and JSON errors propagate
        // to the caller.
        var url = $"{API_BASE_URL}?$select=distinct equipment_type&$limit=10000";
        var response = await _httpClient.GetAsync(url, cancellationToken);
        response.EnsureSuccessStatusCode();

        var json = await response.Content.ReadAsStringAsync(cancellationToken);
        // No naming options are passed, so the dictionary keys are the raw column names returned
        // by the query.
        var results = JsonSerializer.Deserialize<List<Dictionary<string, JsonElement>>>(json);

        var types = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (results != null)
        {
            foreach (var item in results)
            {
                if (item.TryGetValue("equipment_type", out var value))
                {
                    // GetString returns null for a JSON null, which the blank check then drops,
                    // and it throws for numbers or other non-string values.
                    var type = value.GetString();
                    if (!string.IsNullOrWhiteSpace(type))
                    {
                        types.Add(type);
                    }
                }
            }
        }

        _logger.LogInformation("Found {Count} unique equipment types", types.Count);
        return types;
    }

    /// <summary>
    /// Get unique manufacturers in the database.
    /// </summary>
    public async Task<HashSet<string>> GetManufacturersAsync(CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Fetching unique manufacturers from FRA data");
        
        var url = $"{API_BASE_URL}?$select=distinct manufacturer&$limit=10000";
        var response = await _httpClient.GetAsync(url, cancellationToken);
        response.EnsureSuccessStatusCode();

        var json = await response.Content.ReadAsStringAsync(cancellationToken);
        var results = JsonSerializer.Deserialize<List<Dictionary<string, JsonElement>>>(json);

        var manufacturers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (results != null)
        {
            foreach (var item in results)
            {
                if (item.TryGetValue("manufacturer", out var value))
                {
                    var mfg = value.GetString();
                    if (!string.IsNullOrWhiteSpace(mfg))
                    {
                        manufacturers.Add(mfg);
                    }
                }
            }
        }

        _logger.LogInformation("Found {Count} unique manufacturers", manufacturers.Count);
        return manufacturers;
    }

    /// <summary>
    /// Get unique reporting marks in the database.
    /// </summary>
    public async Task<HashSet<string>> GetReportingMarksAsync(CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Fetching unique reporting marks from FRA data");
        
        // Reporting marks are read from the railroad column, not from a column named after marks.
        var url = $"{API_BASE_URL}?$select=distinct railroad&$limit=10000";
        var response = await _httpClient.GetAsync(url, cancellationToken);
        response.EnsureSuccessStatusCode();

        var json = await response.Content.ReadAsStringAsync(cancellationToken);
        var results = JsonSerializer.Deserialize<List<Dictionary<string, JsonElement>>>(json);

        var marks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (results != null)
        {
            foreach (var item in results)
            {
                if (item.TryGetValue("railroad", out var value))
                {
                    var mark = value.GetString();
                    if (!string.IsNullOrWhiteSpace(mark))
                    {
                        marks.Add(mark);
                    }
                }
            }
        }

        _logger.LogInformation("Found {Count} unique reporting marks", marks.Count);
        return marks;
    }

    /// <summary>
    /// Build query URL with filters.
    /// </summary>
    private string BuildQueryUrl(
        int offset,
        int limit,
        DateTime? startDate,
        DateTime? endDate)
    {
        // Example: startDate 2020-01-01, endDate 2020-12-31 and offset 0 give
        // "?$limit=1000&$offset=0&$where=date>='2020-01-01' AND date<='2020-12-31'". With only
        // endDate, the end clause opens its own $where. Only the calendar date is used, so the
        // time of day and DateTime.Kind are ignored.
        var url = $"{API_BASE_URL}?$limit={limit}&$offset={offset}";

        if (startDate.HasValue)
        {
            url += $"&$where=date>='{startDate.Value:yyyy-MM-dd}'";
        }

        if (endDate.HasValue)
        {
            var connector = startDate.HasValue ? " AND " : "&$where=";
            url += $"{connector}date<='{endDate.Value:yyyy-MM-dd}'";
        }

        return url;
    }

    /// <summary>
    /// Map FRA record to PrototypeEquipment entity.
    /// </summary>
    private PrototypeEquipment MapToPrototypeEquipment(FraForm54Record record)
    {
        // Every entity is created under the AAR identification system, whatever the record
        // contains.
        var equipment = PrototypeEquipment.Create(
            Domain.Enums.IdentificationSystem.AAR,
            DetermineEquipmentType(record.EquipmentType));

        // When there is no reporting mark, no AAR identification is set at all, and a missing car
        // number alone never triggers it. When a mark is present without a car number, "UNKNOWN"
        // stands in for the number.
        if (!string.IsNullOrEmpty(record.ReportingMark))
        {
            equipment.SetAarIdentification(record.ReportingMark, record.CarNumber ?? "UNKNOWN");
        }

        equipment.SetEquipmentDetails(
            builder: record.Manufacturer,
            model: record.EquipmentType,
            yearBuilt: ParseYear(record.YearBuilt),
            specificationsJson: JsonSerializer.Serialize(new
            {
                record.RecordId,
                record.AccidentDate,
                record.AccidentType,
                record.Location,
                source = "FRA Form 54"
            })
        );

        return equipment;
    }

    /// <summary>
    /// Determine normalized equipment type from FRA text.
    /// </summary>
    private string? DetermineEquipmentType(string? type)
    {
        // Null or empty input returns null rather than a default category.
        if (string.IsNullOrEmpty(type)) return null;

        // Examples: "Diesel Engine" gives Locomotive, "Boxcar" gives Freight Car because it
        // contains "car", and "Hopper" matches nothing and comes back as "Hopper" with its
        // original casing.
        var normalized = type.ToLowerInvariant();

        // Order matters because matching is by substring: "car" also matches words like "passenger
        // car", so the freight check comes after the passenger and caboose checks, and "engine"
        // wins over everything else.
        if (normalized.Contains("locomotive") || normalized.Contains("engine"))
            return "Locomotive";
        if (normalized.Contains("passenger") || normalized.Contains("coach"))
            return "Passenger Car";
        if (normalized.Contains("caboose"))
            return "Caboose";
        if (normalized.Contains("freight") || normalized.Contains("car"))
            return "Freight Car";

        return type; // Return original if no match
    }

    /// <summary>
    /// Parse year from string.
    /// </summary>
    private int? ParseYear(string? year)
    {
        if (string.IsNullOrEmpty(year)) return null;
        // int.TryParse here accepts leading and trailing whitespace, so " 1990" gives 1990.
        // "1799", "2026" and "1990.0" all give null, and the bounds 1800 and 2025 are both
        // inclusive.
        if (int.TryParse(year, out var parsed) && parsed is >= 1800 and <= 2025)
            return parsed;
        return null;
    }
}

/// <summary>
/// FRA Form 54 API record.
/// </summary>
public class FraForm54Record
{
    /// <summary>
    /// Each property is filled from its snake_case JSON name, for example CarNumber from
    /// car_number.
    /// </summary>
    public string? RecordId { get; set; }
    public string? AccidentDate { get; set; }
    public string? AccidentType { get; set; }
    public string? ReportingMark { get; set; }
    public string? CarNumber { get; set; }
    public string? EquipmentType { get; set; }
    public string? Manufacturer { get; set; }
    public string? YearBuilt { get; set; }
    public string? Location { get; set; }
}

/// <summary>
/// Result of FRA Form 54 ingestion.
/// </summary>
public class FraForm54IngestResult
{
    public bool Success { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    public int TotalRecords { get; set; }
    public int ErrorCount { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// The lookup sets below compare case-insensitively, so values differing only in case are
    /// stored once, keeping whichever casing arrived first.
    /// </summary>
    public List<PrototypeEquipment> Equipment { get; set; } = new();
    public HashSet<string> EquipmentTypes { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> Manufacturers { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> ReportingMarks { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Only meaningful after IngestAllAsync returns, since both timestamps are set on its success
    /// and failure paths. Before that, EndTime is default(DateTime) and the result is a large
    /// negative number.
    /// </summary>
    public double DurationSeconds => (EndTime - StartTime).TotalSeconds;
}
