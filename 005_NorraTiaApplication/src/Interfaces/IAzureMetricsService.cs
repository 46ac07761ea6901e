namespace NorraTia.Application.Interfaces
{
    /// <summary>
    /// Service for fetching Azure infrastructure metrics
    /// </summary>
    public interface IAzureMetricsService
    {
        /// <summary>
        /// Each resource has its own method and metrics type, so one failing source need not block
        /// the others.
        /// </summary>
        Task<SqlMetrics> GetSqlMetricsAsync(CancellationToken cancellationToken = default);

        Task<RedisMetrics> GetRedisMetricsAsync(CancellationToken cancellationToken = default);

        Task<StorageMetrics> GetStorageMetricsAsync(CancellationToken cancellationToken = default);

        Task<AppServiceMetrics> GetAppServiceMetricsAsync(CancellationToken cancellationToken = default);

        Task<FunctionsMetrics> GetFunctionsMetricsAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Callers can check availability before asking for metrics.
        /// </summary>
        Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// Azure SQL Database metrics
    /// </summary>
    public class SqlMetrics
    {
    }

    /// <summary>
    /// Azure Redis Cache metrics
    /// </summary>
    public class RedisMetrics
    {
    }

    /// <summary>
    /// Azure Blob Storage metrics
    /// </summary>
    public class StorageMetrics
    {
    }

    /// <summary>
    /// Azure App Service metrics
    /// </summary>
    public class AppServiceMetrics
    {
    }

    /// <summary>
    /// Azure Functions metrics
    /// </summary>
    public class FunctionsMetrics
    {
    }
}
