/*
 * Declares recording and lookup of error records, with time-windowed summaries, statistics and log
 * queries.
 */
namespace NorraTia.Application.Services;

public interface IErrorTrackingService
{
    /// <summary>
    /// Returns a string id.
    /// </summary>
    Task<string> RecordErrorAsync(ErrorRecord error);
    Task<ErrorRecord?> GetErrorByIdAsync(string errorId);
    /// <summary>
    /// Looks back 24 hours by default.
    /// </summary>
    Task<IEnumerable<ErrorSummary>> GetRecentErrorsAsync(int hours = 24);
    Task<ErrorStatistics> GetErrorStatisticsAsync(DateTime from, DateTime to);
    Task<IEnumerable<LogEntry>> GetFilteredLogsAsync(LogFilter filter);
    Task<IEnumerable<LogEntry>> GetRecentLogsAsync(int limit = 100);
}
