/*
 * Runs Kusto queries against an Azure Application Insights resource through the Azure Management
 * query endpoint, and turns the rows into log entries or error statistics. Each public query
 * method writes a query over a timestamp window and passes it to ExecuteQueryAsync. That method
 * checks the Azure settings, gets a bearer token, posts the query and flattens every returned
 * table into column-name-to-value dictionaries. GetString, GetInt and GetDateTime then read those
 * dictionaries, with defaults for missing or unparseable cells. Settings are read from
 * configuration on each access, so no query state is kept between calls.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Azure.Identity;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Services;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Service for querying Azure Application Insights through the Azure Management API
/// </summary>
public class ApplicationInsightsService : IApplicationInsightsService
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<ApplicationInsightsService> _logger;
    private readonly IConfiguration _configuration;

    // Azure Application Insights resource settings (from appsettings.json)
    private string SubscriptionId => _configuration["Azure:SubscriptionId"] ?? "";
    private string ResourceGroup => _configuration["Azure:ResourceGroup"] ?? "";
    /// <summary>
    /// The nested key Azure:AppInsights:Name wins over the flat Azure:AppInsightsName; when neither
    /// is set the empty string makes ExecuteQueryAsync skip the query.
    /// </summary>
    private string AppInsightsName => _configuration["Azure:AppInsights:Name"] ?? _configuration["Azure:AppInsightsName"] ?? "";

    public ApplicationInsightsService(IHttpClientFactory httpClientFactory, ILogger<ApplicationInsightsService> logger, IConfiguration configuration)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
        _configuration = configuration;
    }

    public async Task<IEnumerable<LogEntry>> QueryExceptionsAsync(
        DateTime from,
        DateTime to,
        int limit = 100,
        CancellationToken ct = default)
    {
        // The bounds are formatted as written, with a literal Z appended, so the query reads the
        // caller's DateTime values as UTC without converting them; limit goes straight into take.
        var query = $@"
            exceptions
            | where timestamp >= datetime('{from:yyyy-MM-ddTHH:mm:ssZ}') and timestamp <= datetime('{to:yyyy-MM-ddTHH:mm:ssZ}')
            | project timestamp, type, outerMessage, details, operation_Id, operation_ParentId, cloud_RoleName
            | order by timestamp desc
            | take {limit}";

        var results = await ExecuteQueryAsync(query, ct);

        // Select is lazy, so each enumeration of the returned sequence creates new Guid Ids for
        // the same rows.
        return results.Select(row => new LogEntry
        {
            Id = Guid.NewGuid().ToString(),
            Timestamp = GetDateTime(row, "timestamp"),
            Severity = "Error",
            Message = GetString(row, "outerMessage"),
            Source = GetString(row, "type"),
            Exception = GetString(row, "details"),
            TraceId = GetString(row, "operation_Id"),
            Attributes = new Dictionary<string, string>
            {
                { "CloudRole", GetString(row, "cloud_RoleName") }
            }
        });
    }

    public async Task<IEnumerable<LogEntry>> QueryTracesAsync(
        string severity,
        DateTime from,
        DateTime to,
        int limit = 100,
        CancellationToken ct = default)
    {
        // "error" uses >= 3, so Critical (4) rows are included; any unrecognised severity uses >=
        // 1, which leaves out Verbose (0).
        var severityFilter = severity.ToLower() switch
        {
            "error" => "severityLevel >= 3",
            "warning" => "severityLevel == 2",
            "information" => "severityLevel == 1",
            _ => "severityLevel >= 1"
        };

        var query = $@"
            traces
            | where timestamp >= datetime('{from:yyyy-MM-ddTHH:mm:ssZ}') and timestamp <= datetime('{to:yyyy-MM-ddTHH:mm:ssZ}')
            | where {severityFilter}
            | project timestamp, message, severityLevel, operation_Id, operation_ParentId, cloud_RoleName
            | order by timestamp desc
            | take {limit}";

        var results = await ExecuteQueryAsync(query, ct);

        return results.Select(row => new LogEntry
        {
            Id = Guid.NewGuid().ToString(),
            Timestamp = GetDateTime(row, "timestamp"),
            Severity = MapSeverityLevel(GetInt(row, "severityLevel")),
            Message = GetString(row, "message"),
            Source = "Trace",
            TraceId = GetString(row, "operation_Id"),
            Attributes = new Dictionary<string, string>
            {
                { "CloudRole", GetString(row, "cloud_RoleName") }
            }
        });
    }

    public async Task<IEnumerable<LogEntry>> QueryRequestsAsync(
        int minStatusCode,
        DateTime from,
        DateTime to,
        int limit = 100,
        CancellationToken ct = default)
    {
        var query = $@"
            requests
            | where timestamp >= datetime('{from:yyyy-MM-ddTHH:mm:ssZ}') and timestamp <= datetime('{to:yyyy-MM-ddTHH:mm:ssZ}')
            | where toint(resultCode) >= {minStatusCode}
            | project timestamp, name, url, resultCode, duration, operation_Id, cloud_RoleName
            | order by timestamp desc
            | take {limit}";

        var results = await ExecuteQueryAsync(query, ct);

        return results.Select(row => new LogEntry
        {
            Id = Guid.NewGuid().ToString(),
            Timestamp = GetDateTime(row, "timestamp"),
            Severity = GetInt(row, "resultCode") >= 500 ? "Error" : "Warning",
            Message = $"HTTP {GetString(row, "resultCode")}: {GetString(row, "name")}",
            Source = "HTTP",
            TraceId = GetString(row, "operation_Id"),
            Attributes = new Dictionary<string, string>
            {
                { "Url", GetString(row, "url") },
                { "StatusCode", GetString(row, "resultCode") },
                { "DurationMs", GetString(row, "duration") },
                { "CloudRole", GetString(row, "cloud_RoleName") }
            }
        });
    }

    public async Task<AppInsightsErrorStats> GetErrorStatsAsync(DateTime from, DateTime to, CancellationToken ct = default)
    {
        var query = $@"
            exceptions
            | where timestamp >= datetime('{from:yyyy-MM-ddTHH:mm:ssZ}') and timestamp <= datetime('{to:yyyy-MM-ddTHH:mm:ssZ}')
            | summarize TotalExceptions = count(), UniqueTypes = dcount(type) by bin(timestamp, 1h)
            | order by timestamp asc";

        var results = await ExecuteQueryAsync(query, ct);

        return new AppInsightsErrorStats
        {
            TotalErrors = results.Sum(r => GetInt(r, "TotalExceptions")),
            UniqueErrorTypes = results.Count > 0 ? results.Max(r => GetInt(r, "UniqueTypes")) : 0,
            ErrorsByHour = results
                .GroupBy(r => GetDateTime(r, "timestamp").Hour)
                .ToDictionary(
                    g => g.Key,
                    g => g.Sum(r => GetInt(r, "TotalExceptions")))
        };
    }

    /// <summary>
    /// Every failure path returns an empty list and logs instead of throwing, so callers cannot
    /// tell missing configuration, a failed token, an HTTP error or cancellation apart from a
    /// window with no data.
    /// </summary>
    private async Task<List<Dictionary<string, JsonElement>>> ExecuteQueryAsync(
        string query,
        CancellationToken ct)
    {
        try
        {
            // Check if Azure is configured
            if (string.IsNullOrEmpty(SubscriptionId) ||
                string.IsNullOrEmpty(ResourceGroup) ||
                string.IsNullOrEmpty(AppInsightsName))
            {
                _logger.LogWarning("Application Insights not configured - missing Azure configuration");
                return new List<Dictionary<string, JsonElement>>();
            }

            // Get Azure token using DefaultAzureCredential (works with Managed Identity)
            var token = await GetAzureTokenAsync(ct);

            if (string.IsNullOrEmpty(token))
            {
                _logger.LogWarning("Could not acquire Azure token for Application Insights");
                return new List<Dictionary<string, JsonElement>>();
            }

            var client = _httpClientFactory.CreateClient();
            // The header is set on a fresh client from the factory, so the token applies only to
            // this request.
            client.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", token);

            // Use Azure Management API for Application Insights queries
            var url = $"https://management.azure.com/subscriptions/{SubscriptionId}/resourceGroups/{ResourceGroup}/providers/Microsoft.Insights/components/{AppInsightsName}/query?api-version=2018-04-20";

            // The body is a JSON object with a single "query" property holding the Kusto text.
            var content = new StringContent(
                JsonSerializer.Serialize(new { query }),
                Encoding.UTF8,
                "application/json");

            var response = await client.PostAsync(url, content, ct);

            if (!response.IsSuccessStatusCode)
            {
                var errorContent = await response.Content.ReadAsStringAsync(ct);
                // The response body is logged so the error the service reports can be read without
                // reproducing the call.
                _logger.LogWarning("App Insights query failed: {Status} {Error}", response.StatusCode, errorContent);
                return new List<Dictionary<string, JsonElement>>();
            }

            var responseContent = await response.Content.ReadAsStringAsync(ct);
            using var document = JsonDocument.Parse(responseContent);

            var results = new List<Dictionary<string, JsonElement>>();

            // The response holds a "tables" array; rows from all tables are appended to one list,
            // and a response without "tables" yields an empty list.
            if (document.RootElement.TryGetProperty("tables", out var tables))
            {
                foreach (var table in tables.EnumerateArray())
                {
                    if (table.TryGetProperty("columns", out var columns) &&
                        table.TryGetProperty("rows", out var rows))
                    {
                        // Column names are read once per table so each row's values can be paired
                        // with them by position; a column without a name becomes the empty string.
                        var columnNames = columns.EnumerateArray()
                            .Select(c => c.GetProperty("name").GetString() ?? "")
                            .ToList();

                        foreach (var row in rows.EnumerateArray())
                        {
                            var dict = new Dictionary<string, JsonElement>();
                            var values = row.EnumerateArray().ToList();

                            // Pairing stops at the shorter of the two lists, so extra values or
                            // extra columns are dropped rather than raising an error.
                            for (int i = 0; i < Math.Min(columnNames.Count, values.Count); i++)
                            {
                                // The JsonElement values point into the document, which is
                                // disposed on return, so they are cloned to remain usable
                                // after this method.
                                dict[columnNames[i]] = values[i].Clone();
                            }

                            results.Add(dict);
                        }
                    }
                }
            }

            return results;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error executing App Insights query");
            return new List<Dictionary<string, JsonElement>>();
        }
    }

    /// <summary>
    /// A new DefaultAzureCredential is built on every query, and the token is requested for the
    /// management scope that the query URL needs.
    /// </summary>
    private async Task<string?> GetAzureTokenAsync(CancellationToken ct)
    {
        try
        {
            // Uses Managed Identity on Azure, or Azure CLI credentials locally
            var credential = new DefaultAzureCredential();
            var token = await credential.GetTokenAsync(
                new Azure.Core.TokenRequestContext(new[] { "https://management.azure.com/.default" }),
                ct);
            return token.Token;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get Azure token for App Insights");
            return null;
        }
    }

    private static string GetString(Dictionary<string, JsonElement> row, string key)
    {
        // String cells are returned as their text, while numbers, booleans and other kinds use the
        // element's ToString; a missing key gives "".
        return row.TryGetValue(key, out var val) ? (val.ValueKind == JsonValueKind.String ? val.GetString() ?? "" : val.ToString()) : "";
    }

    private static int GetInt(Dictionary<string, JsonElement> row, string key)
    {
        if (!row.TryGetValue(key, out var val)) return 0;
        // Number cells are read as 32-bit integers; string cells such as a resultCode of "404"
        // fall through to int.TryParse, and missing or unparseable values give 0.
        if (val.ValueKind == JsonValueKind.Number) return val.GetInt32();
        return int.TryParse(val.ToString(), out var result) ? result : 0;
    }

    private static DateTime GetDateTime(Dictionary<string, JsonElement> row, string key)
    {
        // Only string cells are parsed as timestamps; a missing, non-string or unparseable value
        // falls back to the current UTC time.
        if (row.TryGetValue(key, out var val) && val.ValueKind == JsonValueKind.String)
        {
            if (DateTime.TryParse(val.GetString(), out var result))
                return result;
        }
        return DateTime.UtcNow;
    }

    /// <summary>
    /// Levels 0 to 4 follow the order Verbose to Critical; any other value is reported as
    /// "Information".
    /// </summary>
    private static string MapSeverityLevel(int level) => level switch
    {
        0 => "Verbose",
        1 => "Information",
        2 => "Warning",
        3 => "Error",
        4 => "Critical",
        _ => "Information"
    };
}

/// <summary>
/// Error statistics from App Insights
/// </summary>
public class AppInsightsErrorStats
{
    public int TotalErrors { get; set; }
    /// <summary>
    /// Holds the largest distinct type count seen in any single hour bin, as computed in
    /// GetErrorStatsAsync.
    /// </summary>
    public int UniqueErrorTypes { get; set; }
    /// <summary>
    /// The keys are hours of day from 0 to 23, not dates, and each value is the exception total
    /// summed over every bin with that hour.
    /// </summary>
    public Dictionary<int, int> ErrorsByHour { get; set; } = new();
}
