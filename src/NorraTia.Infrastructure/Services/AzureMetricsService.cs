/*
 * Reads Azure Monitor platform metrics for one SQL database, one Redis cache, one storage account
 * and two web sites, and reduces each to a small snapshot object for callers. The constructor
 * reads configuration once. It takes the subscription, the resource group and the resource names
 * (with fallbacks), checks whether the SQL and Redis connection strings point at Azure hosts, and
 * parses the server, database and cache names out of them. Each Get method builds an ARM resource
 * ID, queries a fixed list of metric names over a short window, and maps the newest populated
 * bucket (for Functions, the sum of all buckets) onto its result. Unconfigured, non-Azure,
 * unparsed and failed cases come back as an object with IsAvailable false and an ErrorMessage
 * rather than as an exception. All fields are readonly after construction, so the methods can be
 * called in any order.
 */
using Azure;
using Azure.Identity;
using Azure.Monitor.Query;
using Azure.Monitor.Query.Models;
using Azure.Core;
using NorraTia.Application.Interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Service to query Azure resource metrics from Azure Monitor.
/// Provides real metrics for SQL DTU, Redis, Storage, App Service, and Functions.
/// </summary>
public class AzureMetricsService : IAzureMetricsService
{
    /// <summary>
    /// Holds null (via null!) whenever _isConfigured is false. The Get methods therefore check
    /// _isConfigured before touching it, and IsAvailableAsync also checks it directly.
    /// </summary>
    private readonly MetricsQueryClient _metricsClient;
    private readonly IConfiguration _configuration;
    private readonly ILogger<AzureMetricsService> _logger;
    private readonly string _subscriptionId;
    private readonly string _resourceGroup;
    /// <summary>
    /// Starts as "a subscription ID is present" and is cleared again if building the client throws.
    /// Every query method gates on this single flag.
    /// </summary>
    private readonly bool _isConfigured;
    /// <summary>
    /// True only when the DefaultConnection string contains the Azure SQL host suffix. Otherwise
    /// GetSqlMetricsAsync returns unavailable before any query.
    /// </summary>
    private readonly bool _isUsingAzureSql;
    private readonly bool _isUsingAzureRedis;
    /// <summary>
    /// Empty when the connection string is missing or has no recognised key. GetSqlMetricsAsync
    /// refuses to query in that case.
    /// </summary>
    private readonly string _sqlServerName;
    private readonly string _sqlDatabaseName;
    /// <summary>
    /// Empty when the redis connection string is missing. For a non-Azure string it holds whatever
    /// precedes the first colon or dot, but it is only used when _isUsingAzureRedis is true.
    /// </summary>
    private readonly string _redisName;
    private readonly string _storageName;
    private readonly string _appServiceName;
    private readonly string _functionsName;

    public AzureMetricsService(
        IConfiguration configuration,
        ILogger<AzureMetricsService> logger)
    {
        _configuration = configuration;
        _logger = logger;
        _subscriptionId = configuration["Azure:SubscriptionId"] ?? "";
        // When the key is absent this falls back to a fixed resource group name, so every resource
        // ID built later still has a group segment. An empty subscription, by contrast, disables
        // the service.
        _resourceGroup = configuration["Azure:ResourceGroup"] ?? "norratia-rg";

        // Check if Azure is properly configured
        _isConfigured = !string.IsNullOrEmpty(_subscriptionId);

        // Detect if using Azure SQL (vs on-premises SQL Server)
        var sqlConnectionString = configuration.GetConnectionString("DefaultConnection") ?? "";
        // A case-insensitive substring test on the whole connection string. A string that mentions
        // the suffix anywhere, not only in the server key, also counts as Azure SQL.
        _isUsingAzureSql = sqlConnectionString.Contains(".database.windows.net", StringComparison.OrdinalIgnoreCase);

        // Parse server and database names from SQL connection string for Azure Monitor queries
        (_sqlServerName, _sqlDatabaseName) = ParseSqlConnectionString(sqlConnectionString);

        // Detect if using Azure Redis (vs local Docker Redis)
        var redisConnectionString = configuration.GetConnectionString("redis") ?? "";
        // Same substring test as for SQL, applied to the redis connection string and the Azure
        // Redis host suffix.
        _isUsingAzureRedis = redisConnectionString.Contains(".redis.cache.windows.net", StringComparison.OrdinalIgnoreCase);

        // Parse Redis name from connection string (host name before ".redis.cache.windows.net:6380")
        _redisName = ParseRedisConnectionString(redisConnectionString);

        // Storage, App Service and Functions names come only from configuration with fixed
        // fallbacks. Unlike SQL and Redis, they are not parsed from connection strings or gated by
        // a host check.
        _storageName = configuration["Azure:StorageAccountName"] ?? "norratiastorage";
        _appServiceName = configuration["Azure:AppServiceName"] ?? "norratia-prod";
        _functionsName = configuration["Azure:FunctionsAppName"] ?? "norratia-functions-flex-prod";

        if (_isConfigured)
        {
            // Initialize Azure Monitor client using DefaultAzureCredential
            try
            {
                // Constructing the credential and client does not contact Azure. Sign-in or
                // permission failures therefore surface later, inside each query method's catch,
                // not here.
                _metricsClient = new MetricsQueryClient(new DefaultAzureCredential());
                _logger.LogInformation(
                    "AzureMetricsService initialized. Subscription: {SubscriptionId}, ResourceGroup: {ResourceGroup}, SQL: {SqlServer}/{SqlDatabase}, UsingAzureSql: {UsingAzureSql}",
                    _subscriptionId, _resourceGroup, _sqlServerName, _sqlDatabaseName, _isUsingAzureSql);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to initialize Azure Monitor client. Metrics will be unavailable.");
                // Leaving the client null and clearing _isConfigured makes every later call take
                // the "not configured" path instead of dereferencing a missing client.
                _metricsClient = null!;
                _isConfigured = false;
            }
        }
        else
        {
            _metricsClient = null!;
            _logger.LogInformation("AzureMetricsService: Azure:SubscriptionId not configured. Azure Monitor metrics unavailable.");
        }
    }

    /// <inheritdoc />
    public async Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default)
    {
        // Both checks are made here, although the Get methods rely on _isConfigured alone.
        if (!_isConfigured || _metricsClient == null)
            return false;

        // Any failure, including authentication errors, a missing site or cancellation, ends in
        // the catch and reports false. The result is true only when the query call returns a
        // response with a value.
        try
        {
            // Quick test - try to get metrics from Web App (most likely to be accessible)
            var resourceId = BuildResourceId("Microsoft.Web/sites", _appServiceName);
            // Probes with a single "Requests" metric on the App Service resource over the last
            // five minutes, with no granularity. The outcome therefore depends only on that one
            // site being reachable.
            var response = await _metricsClient.QueryResourceAsync(
                resourceId,
                new[] { "Requests" },
                new MetricsQueryOptions
                {
                    TimeRange = new QueryTimeRange(TimeSpan.FromMinutes(5))
                },
                cancellationToken);

            return response?.Value is not null;
        }
        catch (Exception ex)
        {
            // Logged at Debug, so a failing probe does not add warnings on every call.
            _logger.LogDebug(ex, "Azure Monitor availability check failed");
            return false;
        }
    }

    /// <inheritdoc />
    public async Task<SqlMetrics> GetSqlMetricsAsync(CancellationToken cancellationToken = default)
    {
        // The guards run in a fixed order: configured, then Azure SQL, then parsed names. The
        // first guard that fails decides the ErrorMessage the caller sees.
        if (!_isConfigured)
        {
            return new SqlMetrics
            {
                IsAvailable = false,
                ErrorMessage = "Azure Monitor not configured (set Azure:SubscriptionId in appsettings)",
                QueriedAt = DateTime.UtcNow
            };
        }

        // If not using Azure SQL, return unavailable (caller should get real SQL metrics directly)
        if (!_isUsingAzureSql)
        {
            return new SqlMetrics
            {
                IsAvailable = false,
                ErrorMessage = "Using on-premises SQL Server (metrics via direct connection)",
                QueriedAt = DateTime.UtcNow
            };
        }

        try
        {
            // Validate we have server and database names parsed from connection string
            if (string.IsNullOrEmpty(_sqlServerName) || string.IsNullOrEmpty(_sqlDatabaseName))
            {
                // This check sits inside the try, but it returns directly without reaching either
                // catch.
                return new SqlMetrics
                {
                    IsAvailable = false,
                    ErrorMessage = "Could not parse SQL server/database names from connection string",
                    QueriedAt = DateTime.UtcNow
                };
            }

            // Built by hand instead of through BuildResourceId because the database is nested
            // under its server. For server "myserver" and database "mydb" the tail is
            // /providers/Microsoft.Sql/servers/myserver/databases/mydb.
            var resourceId = $"/subscriptions/{_subscriptionId}/resourceGroups/{_resourceGroup}" +
                            $"/providers/Microsoft.Sql/servers/{_sqlServerName}/databases/{_sqlDatabaseName}";

            _logger.LogDebug("Querying SQL metrics for resource: {ResourceId}", resourceId);

            // A 15-minute window with 5-minute granularity gives up to three buckets per metric.
            // Only the newest populated one is kept below.
            var timeRange = new QueryTimeRange(TimeSpan.FromMinutes(15));

            var response = await _metricsClient.QueryResourceAsync(
                resourceId,
                new[] { "dtu_consumption_percent", "cpu_percent", "storage_percent", "connection_successful" },
                new MetricsQueryOptions
                {
                    TimeRange = timeRange,
                    Granularity = TimeSpan.FromMinutes(5)
                },
                cancellationToken);

            // A metric that is missing from the response, or that has no populated bucket, leaves
            // its value at zero. The result is still marked available.
            var dtuPercent = 0d;
            var cpuPercent = 0d;
            var storagePercent = 0d;
            var connections = 0;

            // For each returned metric, the newest time point with either Average or Total set is
            // chosen. For example, with buckets at 10:00 (avg 20) and 10:05 (avg 35), dtuPercent
            // becomes 35.
            foreach (var metric in response.Value.Metrics)
            {
                // Get most recent value
                var latestValue = metric.TimeSeries
                    .SelectMany(ts => ts.Values)
                    .Where(v => v.Average.HasValue || v.Total.HasValue)
                    .OrderByDescending(v => v.TimeStamp)
                    .FirstOrDefault();

                if (latestValue != null)
                {
                    // The switch compares names exactly, so each case label has to match the
                    // string passed in the query array.
                    switch (metric.Name)
                    {
                        case "dtu_consumption_percent":
                            // If the newest bucket carries only Total, Average is null and this
                            // yields zero.
                            dtuPercent = latestValue.Average ?? 0;
                            break;
                        case "cpu_percent":
                            cpuPercent = latestValue.Average ?? 0;
                            break;
                        case "storage_percent":
                            storagePercent = latestValue.Average ?? 0;
                            break;
                        case "connection_successful":
                            // This case reads Total. The filter above admits buckets that carry
                            // either Average or Total.
                            connections = (int)(latestValue.Total ?? 0);
                            break;
                    }
                }
            }

            // Percentages are rounded to one decimal, so 35.26 becomes 35.3.
            return new SqlMetrics
            {
                DtuPercentage = Math.Round(dtuPercent, 1),
                CpuPercentage = Math.Round(cpuPercent, 1),
                StoragePercentage = Math.Round(storagePercent, 1),
                ActiveConnections = connections,
                IsAvailable = true,
                QueriedAt = DateTime.UtcNow
            };
        }
        catch (RequestFailedException ex) when (ex.Status == 404)
        {
            // A short server/database label used only in the error message below, not a full ARM
            // ID.
            var resourceId = $"{_sqlServerName}/{_sqlDatabaseName}";

            // Dev database is local-development only — not deployed to Azure, so a 404
            // here is expected, not a misconfiguration. Debug-level to keep production
            // Warning logs focused on real infrastructure failures.
            if (_sqlDatabaseName.Contains("-dev", StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogDebug(
                    "Dev database not deployed to Azure (expected). Database: {Database}",
                    _sqlDatabaseName);
                return new SqlMetrics
                {
                    IsAvailable = false,
                    ErrorMessage = "Dev database not deployed to Azure (local development only)",
                    QueriedAt = DateTime.UtcNow
                };
            }

            _logger.LogWarning(
                "SQL database resource not found. Server: {Server}, Database: {Database}, ResourceGroup: {ResourceGroup}",
                _sqlServerName, _sqlDatabaseName, _resourceGroup);
            return new SqlMetrics
            {
                IsAvailable = false,
                ErrorMessage = $"SQL database '{resourceId}' not found in resource group '{_resourceGroup}'. Verify Azure:SubscriptionId and Azure:ResourceGroup settings.",
                QueriedAt = DateTime.UtcNow
            };
        }
        catch (Exception ex)
        {
            // This general catch also receives cancellation, which is reported as an unavailable
            // result carrying the exception message instead of being rethrown.
            _logger.LogWarning(ex, "Failed to query SQL metrics for {Server}/{Database}", _sqlServerName, _sqlDatabaseName);
            return new SqlMetrics
            {
                IsAvailable = false,
                ErrorMessage = ex.Message,
                QueriedAt = DateTime.UtcNow
            };
        }
    }

    /// <inheritdoc />
    public async Task<RedisMetrics> GetRedisMetricsAsync(CancellationToken cancellationToken = default)
    {
        // The guard order mirrors the SQL method: configured, then an Azure Redis host, then a
        // parsed cache name.
        if (!_isConfigured)
        {
            return new RedisMetrics
            {
                IsAvailable = false,
                ErrorMessage = "Azure Monitor not configured",
                QueriedAt = DateTime.UtcNow
            };
        }

        // If not using Azure Redis, return unavailable (caller handles local Redis metrics)
        if (!_isUsingAzureRedis)
        {
            return new RedisMetrics
            {
                IsAvailable = false,
                ErrorMessage = "Using local Redis (metrics via direct connection)",
                QueriedAt = DateTime.UtcNow
            };
        }

        try
        {
            if (string.IsNullOrEmpty(_redisName))
            {
                return new RedisMetrics
                {
                    IsAvailable = false,
                    ErrorMessage = "Could not parse Redis name from connection string",
                    QueriedAt = DateTime.UtcNow
                };
            }

            // For cache "mycache" this resolves to .../providers/Microsoft.Cache/Redis/mycache
            // inside the configured subscription and resource group.
            var resourceId = BuildResourceId("Microsoft.Cache/Redis", _redisName);
            var timeRange = new QueryTimeRange(TimeSpan.FromMinutes(15));

            // The metric names here, including the mixed-case "operationsPerSecond", must match
            // the case labels below exactly, or the value stays zero.
            var response = await _metricsClient.QueryResourceAsync(
                resourceId,
                new[] { "usedmemorypercentage", "connectedclients", "cachehits", "cachemisses", "operationsPerSecond" },
                new MetricsQueryOptions
                {
                    TimeRange = timeRange,
                    Granularity = TimeSpan.FromMinutes(5)
                },
                cancellationToken);

            var memoryPercent = 0d;
            var cacheHits = 0d;
            var cacheMisses = 0d;
            var opsPerSec = 0d;
            var clients = 0;

            foreach (var metric in response.Value.Metrics)
            {
                // Picks the newest bucket with either aggregate. Hits and misses read Total, while
                // memory, clients and operations read Average.
                var latestValue = metric.TimeSeries
                    .SelectMany(ts => ts.Values)
                    .Where(v => v.Average.HasValue || v.Total.HasValue)
                    .OrderByDescending(v => v.TimeStamp)
                    .FirstOrDefault();

                if (latestValue != null)
                {
                    switch (metric.Name)
                    {
                        case "usedmemorypercentage":
                            memoryPercent = latestValue.Average ?? 0;
                            break;
                        case "connectedclients":
                            // The Average client count is truncated toward zero, so 7.9 becomes 7.
                            clients = (int)(latestValue.Average ?? 0);
                            break;
                        case "cachehits":
                            cacheHits = latestValue.Total ?? 0;
                            break;
                        case "cachemisses":
                            cacheMisses = latestValue.Total ?? 0;
                            break;
                        case "operationsPerSecond":
                            opsPerSec = latestValue.Average ?? 0;
                            break;
                    }
                }
            }

            var totalCacheOps = cacheHits + cacheMisses;
            // For the newest bucket, 90 hits and 10 misses give 90 percent. With no hits and no
            // misses the ratio would be 0/0, so 100 is reported instead.
            var hitPercent = totalCacheOps > 0 ? (cacheHits / totalCacheOps) * 100 : 100;

            // TotalOperations scales the per-second Average from the newest bucket by 60, so 12.5
            // ops/s becomes 750.
            return new RedisMetrics
            {
                MemoryUsagePercentage = Math.Round(memoryPercent, 1),
                ConnectedClients = clients,
                CacheHitPercentage = Math.Round(hitPercent, 1),
                TotalOperations = (long)(opsPerSec * 60), // Approximate ops per minute
                IsAvailable = true,
                QueriedAt = DateTime.UtcNow
            };
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to query Redis metrics");
            return new RedisMetrics
            {
                IsAvailable = false,
                ErrorMessage = ex.Message,
                QueriedAt = DateTime.UtcNow
            };
        }
    }

    /// <inheritdoc />
    public async Task<StorageMetrics> GetStorageMetricsAsync(CancellationToken cancellationToken = default)
    {
        // Storage has no host-based check, so it is queried whenever a subscription is set.
        if (!_isConfigured)
        {
            return new StorageMetrics
            {
                IsAvailable = false,
                ErrorMessage = "Azure Monitor not configured",
                QueriedAt = DateTime.UtcNow
            };
        }

        try
        {
            var resourceId = BuildResourceId("Microsoft.Storage/storageAccounts", _storageName);
            // One hour at one-hour granularity usually yields one or two buckets. The newest
            // populated bucket is used.
            var timeRange = new QueryTimeRange(TimeSpan.FromHours(1)); // Last 1 hour

            var response = await _metricsClient.QueryResourceAsync(
                resourceId,
                new[] { "UsedCapacity", "Transactions", "SuccessE2ELatency" },
                new MetricsQueryOptions
                {
                    TimeRange = timeRange,
                    Granularity = TimeSpan.FromHours(1)
                },
                cancellationToken);

            long usedCapacity = 0;
            long transactions = 0;
            double latency = 0;

            foreach (var metric in response.Value.Metrics)
            {
                var latestValue = metric.TimeSeries
                    .SelectMany(ts => ts.Values)
                    .Where(v => v.Average.HasValue || v.Total.HasValue)
                    .OrderByDescending(v => v.TimeStamp)
                    .FirstOrDefault();

                if (latestValue != null)
                {
                    switch (metric.Name)
                    {
                        case "UsedCapacity":
                            // UsedCapacity is read as an Average and truncated to whole bytes.
                            usedCapacity = (long)(latestValue.Average ?? 0);
                            break;
                        case "Transactions":
                            // Transactions reads the Total of the newest bucket only, not a sum
                            // over the window.
                            transactions = (long)(latestValue.Total ?? 0);
                            break;
                        case "SuccessE2ELatency":
                            latency = latestValue.Average ?? 0;
                            break;
                    }
                }
            }

            // Latency is rounded to one decimal. Capacity and transactions are passed through as
            // whole numbers.
            return new StorageMetrics
            {
                UsedCapacityBytes = usedCapacity,
                TransactionsTotal = transactions,
                AvgLatencyMs = Math.Round(latency, 1),
                IsAvailable = true,
                QueriedAt = DateTime.UtcNow
            };
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to query Storage metrics");
            return new StorageMetrics
            {
                IsAvailable = false,
                ErrorMessage = ex.Message,
                QueriedAt = DateTime.UtcNow
            };
        }
    }

    /// <inheritdoc />
    public async Task<AppServiceMetrics> GetAppServiceMetricsAsync(CancellationToken cancellationToken = default)
    {
        if (!_isConfigured)
        {
            return new AppServiceMetrics
            {
                IsAvailable = false,
                ErrorMessage = "Azure Monitor not configured",
                QueriedAt = DateTime.UtcNow
            };
        }

        try
        {
            // The same "Microsoft.Web/sites" resource type and name that IsAvailableAsync probes.
            var resourceId = BuildResourceId("Microsoft.Web/sites", _appServiceName);
            var timeRange = new QueryTimeRange(TimeSpan.FromMinutes(15));

            // Six metrics over 15 minutes in 5-minute buckets. The derived values below assume
            // that the newest bucket spans five minutes.
            var response = await _metricsClient.QueryResourceAsync(
                resourceId,
                new[] { "CpuTime", "MemoryWorkingSet", "Requests", "AverageResponseTime", "Http5xx", "Http4xx" },
                new MetricsQueryOptions
                {
                    TimeRange = timeRange,
                    Granularity = TimeSpan.FromMinutes(5)
                },
                cancellationToken);

            var cpuTime = 0d;
            var memoryBytes = 0d;
            var requests = 0L;
            var responseTime = 0d;
            var http5xx = 0L;
            var http4xx = 0L;

            foreach (var metric in response.Value.Metrics)
            {
                var latestValue = metric.TimeSeries
                    .SelectMany(ts => ts.Values)
                    .Where(v => v.Average.HasValue || v.Total.HasValue)
                    .OrderByDescending(v => v.TimeStamp)
                    .FirstOrDefault();

                if (latestValue != null)
                {
                    switch (metric.Name)
                    {
                        case "CpuTime":
                            // CpuTime and the HTTP counters read Total for the newest bucket.
                            // MemoryWorkingSet and AverageResponseTime read Average.
                            cpuTime = latestValue.Total ?? 0;
                            break;
                        case "MemoryWorkingSet":
                            memoryBytes = latestValue.Average ?? 0;
                            break;
                        case "Requests":
                            requests = (long)(latestValue.Total ?? 0);
                            break;
                        case "AverageResponseTime":
                            // A 0.25 average becomes 250.
                            responseTime = (latestValue.Average ?? 0) * 1000; // Convert to ms
                            break;
                        case "Http5xx":
                            http5xx = (long)(latestValue.Total ?? 0);
                            break;
                        case "Http4xx":
                            http4xx = (long)(latestValue.Total ?? 0);
                            break;
                    }
                }
            }

            // CPU time is in seconds per 5-minute interval (300 seconds)
            var cpuPercent = (cpuTime / 300) * 100;
            
            // Assume 3.5GB = 3584MB of memory
            var memoryPercent = (memoryBytes / (3584L * 1024 * 1024)) * 100;

            // RequestsPerMinute is long division of the newest five-minute total, so 1234 requests
            // become 246.
            return new AppServiceMetrics
            {
                CpuPercentage = Math.Round(Math.Min(cpuPercent, 100), 1),
                MemoryPercentage = Math.Round(Math.Min(memoryPercent, 100), 1),
                RequestsTotal = requests,
                RequestsPerMinute = requests / 5,
                AvgResponseTimeMs = Math.Round(responseTime, 1),
                Http5xxErrors = http5xx,
                Http4xxErrors = http4xx,
                IsAvailable = true,
                QueriedAt = DateTime.UtcNow
            };
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to query App Service metrics");
            return new AppServiceMetrics
            {
                IsAvailable = false,
                ErrorMessage = ex.Message,
                QueriedAt = DateTime.UtcNow
            };
        }
    }

    /// <inheritdoc />
    public async Task<FunctionsMetrics> GetFunctionsMetricsAsync(CancellationToken cancellationToken = default)
    {
        if (!_isConfigured)
        {
            return new FunctionsMetrics
            {
                IsAvailable = false,
                ErrorMessage = "Azure Monitor not configured",
                QueriedAt = DateTime.UtcNow
            };
        }

        try
        {
            // Functions is queried as a "Microsoft.Web/sites" resource under its own configured
            // name.
            var resourceId = BuildResourceId("Microsoft.Web/sites", _functionsName);
            // Unlike the other methods, the hour is split into 15-minute buckets and every bucket
            // is summed. ExecutionsTotal therefore covers the whole hour, not just the newest
            // interval.
            var timeRange = new QueryTimeRange(TimeSpan.FromHours(1));

            var response = await _metricsClient.QueryResourceAsync(
                resourceId,
                new[] { "OnDemandFunctionExecutionCount", "AlwaysReadyFunctionExecutionCount" },
                new MetricsQueryOptions
                {
                    TimeRange = timeRange,
                    Granularity = TimeSpan.FromMinutes(15)
                },
                cancellationToken);

            // Stays zero, and the result is still available, when neither execution metric returns
            // any Total values.
            var executions = 0L;

            foreach (var metric in response.Value.Metrics)
            {
                // Sum all execution counts across time series (on-demand + always-ready)
                var allValues = metric.TimeSeries.SelectMany(ts => ts.Values).Where(v => v.Total.HasValue);
                // Only these two names are counted. Values from both are added into the same
                // running total, so 40 on-demand plus 10 always-ready executions give 50.
                if (metric.Name == "OnDemandFunctionExecutionCount" || metric.Name == "AlwaysReadyFunctionExecutionCount")
                {
                    // The sum is a double that is truncated to long after each metric is added.
                    executions += (long)allValues.Sum(v => v.Total ?? 0);
                }
            }

            // SuccessPercentage is a fixed 100 here, not derived from any queried metric.
            return new FunctionsMetrics
            {
                ExecutionsTotal = executions,
                SuccessPercentage = 100, // Would need Application Insights for actual success rate
                IsAvailable = true,
                QueriedAt = DateTime.UtcNow
            };
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to query Functions metrics");
            return new FunctionsMetrics
            {
                IsAvailable = false,
                ErrorMessage = ex.Message,
                QueriedAt = DateTime.UtcNow
            };
        }
    }

    /// <summary>
    /// Build the full Azure resource ID for a given resource type and name.
    /// </summary>
    private string BuildResourceId(string resourceType, string resourceName)
    {
        // The path has the form
        // /subscriptions/{subscription}/resourceGroups/{group}/providers/{type}/{name}. With an
        // empty name the path ends in a trailing slash.
        return $"/subscriptions/{_subscriptionId}/resourceGroups/{_resourceGroup}" +
               $"/providers/{resourceType}/{resourceName}";
    }

    /// <summary>
    /// Parse server name and database name from SQL connection string.
    /// Supports both Azure SQL and on-premises SQL Server formats.
    /// Format: Server=tcp:&lt;server&gt;.database.windows.net,1433;Database=&lt;database&gt;;...
    /// </summary>
    private static (string serverName, string databaseName) ParseSqlConnectionString(string connectionString)
    {
        // Null or empty input gives two empty strings, which GetSqlMetricsAsync treats as "could
        // not parse".
        if (string.IsNullOrEmpty(connectionString))
            return (string.Empty, string.Empty);

        // A part without '=' is skipped. When a key repeats, the last occurrence wins because each
        // match overwrites the variable.
        try
        {
            // Split by semicolons and parse key-value pairs
            var parts = connectionString.Split(';', StringSplitOptions.RemoveEmptyEntries);
            var server = string.Empty;
            var database = string.Empty;

            foreach (var part in parts)
            {
                // Splitting on the first '=' only keeps any later '=' characters inside the value.
                var keyValue = part.Split('=', 2, StringSplitOptions.None);
                if (keyValue.Length == 2)
                {
                    // Keys are trimmed and lowercased, so "Data Source", "SERVER" and " server "
                    // all match.
                    var key = keyValue[0].Trim().ToLowerInvariant();
                    var value = keyValue[1].Trim();

                    // For "tcp:myserver.database.windows.net,1433" the prefix is removed, the port
                    // is cut at the comma, and the text before the first dot remains, giving
                    // "myserver".
                    if (key == "server" || key == "data source")
                    {
                        // Remove tcp: prefix if present
                        var serverValue = value.Replace("tcp:", "", StringComparison.OrdinalIgnoreCase);
                        
                        // Remove port if present
                        var commaIndex = serverValue.IndexOf(',');
                        // A comma at position zero leaves the value untouched because the check
                        // requires a positive index.
                        if (commaIndex > 0)
                        {
                            serverValue = serverValue.Substring(0, commaIndex);
                        }

                        // Extract server name before the first dot
                        // Server name matches ARM resource name format used in Azure Monitor API calls
                        var dotIndex = serverValue.IndexOf('.');
                        // A host without a dot, such as "localhost", is kept whole. A leading dot
                        // also keeps the whole value.
                        if (dotIndex > 0)
                        {
                            server = serverValue.Substring(0, dotIndex);
                        }
                        else
                        {
                            server = serverValue;
                        }
                    }
                    else if (key == "initial catalog" || key == "database")
                    {
                        // The database value is used as written, with only surrounding whitespace
                        // trimmed.
                        database = value;
                    }
                }
            }

            return (server, database);
        }
        catch
        {
            // Any exception while parsing yields the same empty pair as a missing string.
            return (string.Empty, string.Empty);
        }
    }

    /// <summary>
    /// Parse Redis name from Azure Redis connection string.
    /// Format: &lt;name&gt;.redis.cache.windows.net:6380,abortConnect=False,...
    /// </summary>
    private static string ParseRedisConnectionString(string connectionString)
    {
        // Empty input returns empty, so _redisName is blank and the Redis query is refused.
        if (string.IsNullOrEmpty(connectionString))
            return string.Empty;

        try
        {
            // Split by comma to get the host part (everything before first comma)
            var parts = connectionString.Split(',');
            // String.Split always returns at least one element, even for a string with no commas.
            if (parts.Length == 0)
                return string.Empty;

            var hostPart = parts[0];
            
            // Remove port if present (e.g., :6380)
            var colonIndex = hostPart.IndexOf(':');
            // Cutting at the first colon removes the port, so the example becomes
            // "mycache.redis.cache.windows.net".
            if (colonIndex > 0)
                hostPart = hostPart.Substring(0, colonIndex);

            // Extract name before the first dot (FQDN hostname)
            var dotIndex = hostPart.IndexOf('.');
            // Text before the first dot is the cache name, "mycache" in the example. A host with
            // no dot, or with a leading dot, is returned unchanged.
            if (dotIndex > 0)
                return hostPart.Substring(0, dotIndex);

            return hostPart;
        }
        catch
        {
            // Any exception while parsing returns empty, matching the behaviour for a missing
            // connection string.
            return string.Empty;
        }
    }
}
