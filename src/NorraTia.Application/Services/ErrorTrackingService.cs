/*
 * Collects application errors into an in-memory cache and reports on errors and other log records
 * read from the database. RecordErrorAsync adds entries to the cache. The recent-errors and
 * statistics methods query persisted ErrorLogs first, and use the cache only when the database
 * returns no rows in the requested window. The two sources are never combined.
 * GetFilteredLogsAsync builds one list from three tables: ErrorLogs, SecurityEvents and
 * LoginAudits. Each table gets the same window, severity filter and search term, adapted to its
 * own columns, and the merged list is cut to the requested limit.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using System.Collections.Concurrent;

namespace NorraTia.Application.Services;

public class ErrorTrackingService : IErrorTrackingService
{
    private readonly ILogger<ErrorTrackingService> _logger;
    private readonly IApplicationDbContext _dbContext;
    /// <summary>
    /// Keyed by ErrorId and owned by this instance, so its contents last only as long as the
    /// service object does. The concurrent dictionary lets several callers record and read at once
    /// without extra locking.
    /// </summary>
    private readonly ConcurrentDictionary<string, ErrorRecord> _errorCache;
    
    public ErrorTrackingService(
        ILogger<ErrorTrackingService> logger,
        IApplicationDbContext dbContext)
    {
        _logger = logger;
        _dbContext = dbContext;
        _errorCache = new ConcurrentDictionary<string, ErrorRecord>();
    }
    
    /// <summary>
    /// Stores the record under its ErrorId, so a record that reuses an existing id replaces the
    /// earlier entry. Returns the id, which may be newly generated.
    /// </summary>
    public async Task<string> RecordErrorAsync(ErrorRecord error)
    {
        // Generate unique ID if not provided
        if (string.IsNullOrEmpty(error.ErrorId))
        {
            error.ErrorId = GenerateErrorId(error.Source);
        }
        
        // Overwrites any timestamp the caller set, so cutoff checks in the query methods compare
        // against the time the error was recorded.
        error.Timestamp = DateTime.UtcNow;
        
        // Store in memory cache for dashboard display
        _errorCache[error.ErrorId] = error;
        
        // Log to application logs
        _logger.LogWarning("Error tracked: {@ErrorRecord}", error);
        
        await Task.CompletedTask;
        return error.ErrorId;
    }
    
    public async Task<ErrorRecord?> GetErrorByIdAsync(string errorId)
    {
        await Task.CompletedTask;
        return _errorCache.TryGetValue(errorId, out var error) ? error : null;
    }
    
    /// <summary>
    /// With the default hours = 24, the cutoff is the current UTC time minus one day. The database
    /// query keeps at most the 500 newest rows from that window before grouping, so Count can
    /// understate busy periods.
    /// </summary>
    public async Task<IEnumerable<ErrorSummary>> GetRecentErrorsAsync(int hours = 24)
    {
        var cutoff = DateTime.UtcNow.AddHours(-hours);
        
        // Try to load persisted errors from the database first
        var persistedErrors = await _dbContext.ErrorLogs
            .Where(e => e.Timestamp >= cutoff)
            .OrderByDescending(e => e.Timestamp)
            .Take(500)
            .ToListAsync();
        
        // Grouping happens in memory on the loaded rows because GetErrorLogType cannot run inside
        // the database query. Rows arrive newest-first, so each group's three sample ids are its
        // most recent ones.
        if (persistedErrors.Any())
        {
            // Return aggregated error summaries from the database
            return persistedErrors
                .GroupBy(el => new { Type = GetErrorLogType(el), Source = el.Source })
                .Select(g => new ErrorSummary
                {
                    ExceptionType = g.Key.Type,
                    Source = g.Key.Source,
                    Count = g.Count(),
                    FirstOccurrence = g.Min(el => el.Timestamp),
                    LastOccurrence = g.Max(el => el.Timestamp),
                    SampleErrorIds = g.Take(3).Select(el => el.Id.ToString()).ToList()
                })
                .OrderByDescending(s => s.Count)
                .ToList();
        }
        
        // Fallback to in-memory cache if no persisted errors
        return _errorCache.Values
            .Where(e => e.Timestamp >= cutoff)
            .GroupBy(e => new { e.ExceptionType, e.Source })
            .Select(g => new ErrorSummary
            {
                ExceptionType = g.Key.ExceptionType,
                Source = g.Key.Source,
                Count = g.Count(),
                FirstOccurrence = g.Min(e => e.Timestamp),
                LastOccurrence = g.Max(e => e.Timestamp),
                SampleErrorIds = g.Take(3).Select(e => e.ErrorId).ToList()
            })
            .OrderByDescending(s => s.Count)
            .ToList();
    }

    private static readonly string[] DashboardErrorLevels = ["Critical", "Error", "Warning"];

    /// <summary>
    /// Both bounds are inclusive. Unlike GetRecentErrorsAsync, there is no row cap here, so every
    /// matching ErrorLog row is loaded.
    /// </summary>
    public async Task<ErrorStatistics> GetErrorStatisticsAsync(DateTime from, DateTime to)
    {
        // Try persisted errors from the database first
        var persistedErrors = await _dbContext.ErrorLogs
            .Where(e => e.Timestamp >= from && e.Timestamp <= to)
            .ToListAsync();

        if (persistedErrors.Any())
        {
            // UniqueErrors counts distinct GetErrorLogType values. For rows with a non-blank
            // Source, that value is the source itself.
            var total = persistedErrors.Count;
            var uniqueCount = persistedErrors
                .GroupBy(e => GetErrorLogType(e))
                .Count();

            var byType = persistedErrors
                .GroupBy(e => e.Source ?? "Unknown")
                .ToDictionary(g => g.Key, g => g.Count());

            var bySource = persistedErrors
                .GroupBy(e => e.Source ?? "Unknown")
                .ToDictionary(g => g.Key, g => g.Count());

            var byLevel = persistedErrors
                .GroupBy(e => e.Level)
                .ToDictionary(g => g.Key, g => g.Count());

            // Keys are hours of day from 0 to 23, taken from the stored timestamps. Hours with no
            // errors are absent rather than zero. Errors on different days at the same hour share
            // one bucket.
            var hourlyDistribution = persistedErrors
                .GroupBy(e => e.Timestamp.Hour)
                .OrderBy(g => g.Key)
                .ToDictionary(g => g.Key, g => g.Count());

            return new ErrorStatistics
            {
                TotalErrors = total,
                UniqueErrors = uniqueCount,
                ErrorsByType = byType,
                ErrorsBySource = bySource,
                ErrorsByLevel = byLevel,
                ErrorsByHour = hourlyDistribution
            };
        }

        // Fallback to in-memory cache if no persisted errors
        var filteredErrors = _errorCache.Values
            .Where(e => e.Timestamp >= from && e.Timestamp <= to)
            .ToList();

        var totalErrors = filteredErrors.Count;
        // The anonymous type compares by value, so this counts distinct ExceptionType and Source
        // pairs.
        var uniqueErrors = filteredErrors.Select(e => new { e.ExceptionType, e.Source }).Distinct().Count();

        var byTypeFallback = filteredErrors
            .GroupBy(e => e.ExceptionType)
            .ToDictionary(g => g.Key, g => g.Count());

        var bySourceFallback = filteredErrors
            .GroupBy(e => e.Source)
            .ToDictionary(g => g.Key, g => g.Count());

        var byLevelFallback = filteredErrors
            .GroupBy(e => e.Severity)
            .ToDictionary(g => g.Key, g => g.Count());

        var hourlyDistributionFallback = filteredErrors
            .GroupBy(e => e.Timestamp.Hour)
            .OrderBy(g => g.Key)
            .ToDictionary(g => g.Key, g => g.Count());

        return new ErrorStatistics
        {
            TotalErrors = totalErrors,
            UniqueErrors = uniqueErrors,
            ErrorsByType = byTypeFallback,
            ErrorsBySource = bySourceFallback,
            ErrorsByLevel = byLevelFallback,
            ErrorsByHour = hourlyDistributionFallback
        };
    }

    /// <summary>
    /// Chooses a grouping label in order of precedence: a non-blank Source, otherwise the first
    /// non-empty line of the exception text, otherwise Level. For example, a blank Source with
    /// Exception "InvalidOperationException: x\n   at Foo()" yields "InvalidOperationException: x".
    /// </summary>
    private static string GetErrorLogType(Domain.Entities.ErrorLog errorLog)
    {
        if (!string.IsNullOrWhiteSpace(errorLog.Source))
            return errorLog.Source;

        if (!string.IsNullOrWhiteSpace(errorLog.Exception))
            return errorLog.Exception.Split('\n', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? errorLog.Level;

        return errorLog.Level;
    }

    private static Dictionary<TKey, int> MergeCounts<TKey>(params Dictionary<TKey, int>[] dictionaries) where TKey : notnull
    {
        return dictionaries
            .SelectMany(dictionary => dictionary)
            .GroupBy(kvp => kvp.Key)
            .ToDictionary(g => g.Key, g => g.Sum(kvp => kvp.Value));
    }
    
    /// <summary>
    /// Matching is exact and case-sensitive, so "api" or a null source falls to the "APP" prefix. A
    /// "Worker" source gives "WRK-", then a 14-digit UTC timestamp down to the second, then a
    /// 32-character hex GUID. The GUID provides uniqueness, and the timestamp lets ids sort by
    /// second.
    /// </summary>
    private string GenerateErrorId(string source)
    {
        var prefix = source switch
        {
            "API" => "API",
            "Web" => "WEB",
            "Worker" => "WRK",
            _ => "APP"
        };
        
        var timestamp = DateTime.UtcNow.ToString("yyyyMMddHHmmss");
        var unique = Guid.NewGuid().ToString("N");
        
        return $"{prefix}-{timestamp}-{unique}";
    }
    
    public async Task<IEnumerable<LogEntry>> GetFilteredLogsAsync(LogFilter filter)
    {
        // Without explicit bounds the window is the last seven days up to now.
        var startDate = filter.StartDate ?? DateTime.UtcNow.AddDays(-7);
        var endDate = filter.EndDate ?? DateTime.UtcNow;

        // Query persisted ErrorLogs from the database
        var errorLogsQuery = _dbContext.ErrorLogs
            .Where(el => el.Timestamp >= startDate && el.Timestamp <= endDate);

        // Severity must equal Level exactly. An empty value or "all" turns the filter off.
        if (!string.IsNullOrEmpty(filter.Severity) && filter.Severity != "all")
        {
            errorLogsQuery = errorLogsQuery.Where(el => el.Level == filter.Severity);
        }

        if (!string.IsNullOrEmpty(filter.SearchTerm))
        {
            // Both sides are lowercased so the match ignores case. The EF Core provider turns
            // these expressions into the database query.
            var term = filter.SearchTerm.ToLower();
            errorLogsQuery = errorLogsQuery.Where(el =>
                el.Message.ToLower().Contains(term) ||
                el.Source.ToLower().Contains(term) ||
                (el.Exception != null && el.Exception.ToLower().Contains(term)));
        }

        // Each source is limited to filter.Limit on its own. The final merge applies the limit
        // again, so a limit of 100 can fetch up to 300 rows and return the newest 100.
        var errorLogs = await errorLogsQuery
            .OrderByDescending(el => el.Timestamp)
            .Take(filter.Limit)
            .ToListAsync();

        // This projection runs in memory after loading. Nullable columns become empty strings so
        // every entry carries the same four attribute keys.
        var logEntries = errorLogs.Select(el => new LogEntry
        {
            Id = el.Id.ToString(),
            Timestamp = el.Timestamp,
            Severity = el.Level,
            Message = el.Message,
            Source = el.Source,
            Exception = el.Exception,
            TraceId = el.TraceId,
            SpanId = el.SpanId,
            Attributes = new Dictionary<string, string>
            {
                ["RequestPath"] = el.RequestPath ?? "",
                ["StatusCode"] = el.StatusCode?.ToString() ?? "",
                ["DurationMs"] = el.DurationMs?.ToString() ?? "",
                ["IpAddress"] = el.IpAddress ?? ""
            }
        }).ToList();

        // Also include SecurityEvents as log entries
        var securityEventsQuery = _dbContext.SecurityEvents
            .Where(se => se.CreatedAt >= startDate && se.CreatedAt <= endDate);

        if (!string.IsNullOrEmpty(filter.Severity) && filter.Severity != "all")
        {
            securityEventsQuery = securityEventsQuery.Where(se => se.Severity == filter.Severity);
        }

        if (!string.IsNullOrEmpty(filter.SearchTerm))
        {
            var term = filter.SearchTerm.ToLower();
            securityEventsQuery = securityEventsQuery.Where(se =>
                se.EventType.ToLower().Contains(term) ||
                se.Description.ToLower().Contains(term));
        }

        // Unlike ErrorLogs, this projection runs inside the query. Metadata is placed in the
        // Exception field so it is shown alongside the message.
        var securityEvents = await securityEventsQuery
            .OrderByDescending(se => se.CreatedAt)
            .Take(filter.Limit)
            .Select(se => new LogEntry
            {
                Id = se.Id.ToString(),
                Timestamp = se.CreatedAt,
                Severity = se.Severity,
                Message = se.Description,
                Source = se.EventType,
                Exception = se.Metadata,
                Attributes = new Dictionary<string, string>
                {
                    { "UserId", se.UserId.ToString() },
                    { "IpAddress", se.IpAddress ?? "" }
                }
            })
            .ToListAsync();

        // Also include LoginAudits as log entries
        var loginAuditsQuery = _dbContext.LoginAudits
            .Where(la => la.CreatedAt >= startDate && la.CreatedAt <= endDate);

        // Login audits have only a success flag. "Error" and "Warning" select failed logins,
        // "Information" selects successful ones, and any other severity leaves the audits
        // unfiltered.
        if (!string.IsNullOrEmpty(filter.Severity) && filter.Severity != "all")
        {
            // LoginAudits don't have severity, filter by success/failure
            if (filter.Severity == "Error" || filter.Severity == "Warning")
            {
                loginAuditsQuery = loginAuditsQuery.Where(la => !la.Success);
            }
            else if (filter.Severity == "Information")
            {
                loginAuditsQuery = loginAuditsQuery.Where(la => la.Success);
            }
        }

        if (!string.IsNullOrEmpty(filter.SearchTerm))
        {
            var term = filter.SearchTerm.ToLower();
            loginAuditsQuery = loginAuditsQuery.Where(la =>
                (la.Email ?? "").ToLower().Contains(term) ||
                (la.IpAddress ?? "").Contains(term));
        }

        // Failed logins are reported as "Warning" and never as "Error", so a filter of "Error"
        // returns entries labelled "Warning". Source is fixed to "Authentication" so these entries
        // can be told apart in the merged list.
        var loginAudits = await loginAuditsQuery
            .OrderByDescending(la => la.CreatedAt)
            .Take(filter.Limit)
            .Select(la => new LogEntry
            {
                Id = la.Id.ToString(),
                Timestamp = la.CreatedAt,
                Severity = la.Success ? "Information" : "Warning",
                Message = la.Success
                    ? $"Successful login from {la.IpAddress}"
                    : $"Failed login attempt for {la.Email} from {la.IpAddress}",
                Source = "Authentication",
                Attributes = new Dictionary<string, string>
                {
                    { "Email", la.Email ?? "" },
                    { "IpAddress", la.IpAddress ?? "" },
                    { "UserAgent", la.UserAgent ?? "" }
                }
            })
            .ToListAsync();

        // Combine all log sources, order by timestamp, and apply final limit
        return logEntries
            .Concat(securityEvents)
            .Concat(loginAudits)
            .OrderByDescending(l => l.Timestamp)
            .Take(filter.Limit)
            .ToList();
    }
    
    /// <summary>
    /// Covers the last 24 hours with no severity or search filter. The result still follows the
    /// per-source and final limit rules of GetFilteredLogsAsync.
    /// </summary>
    public async Task<IEnumerable<LogEntry>> GetRecentLogsAsync(int limit = 100)
    {
        return await GetFilteredLogsAsync(new LogFilter
        {
            StartDate = DateTime.UtcNow.AddHours(-24),
            EndDate = DateTime.UtcNow,
            Limit = limit
        });
    }
}
