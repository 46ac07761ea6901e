/*
 * Declares asynchronous fetches for SQL, Redis, storage, App Service and Functions metrics, each
 * with its own result type, plus a bool availability check.
 */
namespace NorraTia.Application.Interfaces
{
    /// <summary>
    /// Service for fetching Azure infrastructure metrics
    /// </summary>
    public interface IAzureMetricsService
    {
        Task<SqlMetrics> GetSqlMetricsAsync(CancellationToken cancellationToken = default);

        Task<RedisMetrics> GetRedisMetricsAsync(CancellationToken cancellationToken = default);

        Task<StorageMetrics> GetStorageMetricsAsync(CancellationToken cancellationToken = default);

        Task<AppServiceMetrics> GetAppServiceMetricsAsync(CancellationToken cancellationToken = default);

        Task<FunctionsMetrics> GetFunctionsMetricsAsync(CancellationToken cancellationToken = default);

        Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default);
    }





}
