/*
 * Contract for reading exceptions, traces by severity, and requests filtered by a minimum status
 * code within a time window, each capped by limit (default 100), plus error statistics for a
 * window.
 */
using NorraTia.Application.Services;

namespace NorraTia.Infrastructure.Services;

public interface IApplicationInsightsService
{
    Task<IEnumerable<LogEntry>> QueryExceptionsAsync(DateTime from, DateTime to, int limit = 100, CancellationToken ct = default);
    Task<IEnumerable<LogEntry>> QueryTracesAsync(string severity, DateTime from, DateTime to, int limit = 100, CancellationToken ct = default);
    Task<IEnumerable<LogEntry>> QueryRequestsAsync(int minStatusCode, DateTime from, DateTime to, int limit = 100, CancellationToken ct = default);
    Task<AppInsightsErrorStats> GetErrorStatsAsync(DateTime from, DateTime to, CancellationToken ct = default);
}
