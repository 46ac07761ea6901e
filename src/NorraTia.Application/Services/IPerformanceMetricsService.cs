/*
 * Records the timing of each request, with optional user, organization, user agent and IP address,
 * and reads it back as overall or ranged averages, ranged stats, and the slowest endpoints.
 */
namespace NorraTia.Application.Services;

public interface IPerformanceMetricsService
{
    Task RecordRequestAsync(string path, string method, int statusCode, long durationMs, string? userId = null, Guid? organizationId = null, string? userAgent = null, string? ipAddress = null, CancellationToken cancellationToken = default);

    Task<double> GetAverageResponseTimeAsync(CancellationToken cancellationToken = default);

    Task<double> GetAverageResponseTimeAsync(DateTime from, DateTime to, CancellationToken cancellationToken = default);

    Task<PerformanceStats> GetStatsAsync(DateTime from, DateTime to, CancellationToken cancellationToken = default);

    /// <summary>
    /// limit defaults to ten, and since is optional.
    /// </summary>
    Task<List<EndpointPerformance>> GetSlowestEndpointsAsync(int limit = 10, DateTime? since = null, CancellationToken cancellationToken = default);
}
