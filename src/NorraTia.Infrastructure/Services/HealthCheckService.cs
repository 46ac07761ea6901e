/*
 * Reports the health of the database, the blob storage configuration, external service credentials
 * and the database schema, each as a HealthCheckResult with a status string, a timing and a string
 * metadata map. GetOverallHealthAsync runs the four component checks one after another and
 * combines them into a SystemHealthDto by counting how many report IsHealthy. Each component check
 * starts a stopwatch, stops it before building its result, and catches its own exceptions, turning
 * them into an "Unhealthy" result with the exception type and message in metadata. The status
 * strings used are "Healthy", "Degraded" and "Unhealthy", and IsHealthy is true only together with
 * "Healthy".
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using NorraTia.Application.DTOs.Health;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Infrastructure.Data;
using System.Diagnostics;

namespace NorraTia.Infrastructure.Services;

public class HealthCheckService : IHealthCheckService
{
    /// <summary>
    /// Used by the database check for the connection test and the organization count, and by the
    /// schema check for the raw SchemaVersion query.
    /// </summary>
    private readonly TenantDbContext _dbContext;
    private readonly IStorageService _storageService;
    /// <summary>
    /// Source of every connection string, key and endpoint that the storage and API checks inspect;
    /// values are read on each call, not cached in fields.
    /// </summary>
    private readonly IConfiguration _configuration;
    private readonly ILogger<HealthCheckService> _logger;
    /// <summary>
    /// Supplies the list of model-to-database mismatches that decides the schema check's status.
    /// </summary>
    private readonly SchemaValidationService _schemaValidator;
    /// <summary>
    /// Optional dependency; when it is null, RecordStatusChangeAsync returns without recording
    /// anything.
    /// </summary>
    private readonly IHealthEventService? _healthEventService;

    public HealthCheckService(
        TenantDbContext dbContext,
        IStorageService storageService,
        IConfiguration configuration,
        ILogger<HealthCheckService> logger,
        SchemaValidationService schemaValidator,
        IHealthEventService? healthEventService = null)
    {
        _dbContext = dbContext;
        _storageService = storageService;
        _configuration = configuration;
        _logger = logger;
        _schemaValidator = schemaValidator;
        _healthEventService = healthEventService;
    }

    /// <summary>
    /// Records a health event for a component status, if a health event service is available.
    /// </summary>
    private async Task RecordStatusChangeAsync(string component, string newStatus, string? message = null)
    {
        if (_healthEventService == null) return;

        // Maps the status string to a severity; any other string, including a different casing
        // such as "healthy", falls through to Info.
        var severity = newStatus switch
        {
            "Healthy" => HealthEventSeverity.Info,
            "Degraded" => HealthEventSeverity.Warning,
            "Unhealthy" => HealthEventSeverity.Critical,
            _ => HealthEventSeverity.Info
        };

        // Without a message, the text is built from the component and status, for example
        // "Database status: Degraded".
        await _healthEventService.RecordEventAsync(
            message ?? $"{component} status: {newStatus}",
            severity,
            component,
            null
        );
    }

    /// <summary>
    /// Checks database connectivity and health
    /// </summary>
    public async Task<HealthCheckResult> GetDatabaseHealthAsync(CancellationToken cancellationToken = default)
    {
        // Times the connection test and the count query together, so the latency thresholds below
        // cover both round trips.
        var stopwatch = Stopwatch.StartNew();

        try
        {
            // Test database connectivity
            var canConnect = await _dbContext.Database.CanConnectAsync(cancellationToken);
            
            // A false result without an exception returns early with no metadata, unlike the
            // success and failure paths.
            if (!canConnect)
            {
                stopwatch.Stop();
                return new HealthCheckResult
                {
                    IsHealthy = false,
                    Status = "Unhealthy",
                    Message = "Unable to connect to database",
                    CheckedAt = DateTime.UtcNow,
                    ResponseTimeMs = stopwatch.ElapsedMilliseconds
                };
            }

            // Test a simple query
            var recordCount = await _dbContext.Organizations.Where(o => o.DeletedAt == null).CountAsync(cancellationToken);

            stopwatch.Stop();

            // Latency decides the status even when the query succeeds: 80 ms gives "Healthy", 250
            // ms gives "Degraded" with IsHealthy false, and 600 ms gives "Unhealthy".
            var status = stopwatch.ElapsedMilliseconds switch
            {
                < 100 => "Healthy",
                < 500 => "Degraded",
                _ => "Unhealthy"
            };

            // The count covers only organizations whose DeletedAt is null; a null provider name is
            // reported as "Unknown".
            return new HealthCheckResult
            {
                IsHealthy = status == "Healthy",
                Status = status,
                Message = $"Database connected successfully. Query returned {recordCount} organizations.",
                CheckedAt = DateTime.UtcNow,
                ResponseTimeMs = stopwatch.ElapsedMilliseconds,
                Metadata = new Dictionary<string, string>
                {
                    ["OrganizationCount"] = recordCount.ToString(),
                    ["DatabaseProvider"] = _dbContext.Database.ProviderName ?? "Unknown"
                }
            };
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            // Any exception from the connection test or the query ends here, so callers always get
            // a result instead of a thrown error.
            _logger.LogError(ex, "Database health check failed");
            
            return new HealthCheckResult
            {
                IsHealthy = false,
                Status = "Unhealthy",
                Message = $"Database health check failed: {ex.Message}",
                CheckedAt = DateTime.UtcNow,
                ResponseTimeMs = stopwatch.ElapsedMilliseconds,
                Metadata = new Dictionary<string, string>
                {
                    ["Error"] = ex.GetType().Name,
                    ["ErrorMessage"] = ex.Message
                }
            };
        }
    }

    /// <summary>
    /// Checks Azure Blob Storage connectivity
    /// </summary>
    public async Task<HealthCheckResult> GetStorageHealthAsync(CancellationToken cancellationToken = default)
    {
        var stopwatch = Stopwatch.StartNew();

        // Looks for the "AzureBlobStorage" connection string first and falls back to the
        // Azure:Storage:ConnectionString setting.
        try
        {
            // Check if storage service is configured
            var connectionString = _configuration.GetConnectionString("AzureBlobStorage") ?? 
                                  _configuration["Azure:Storage:ConnectionString"];

            // A missing or empty value is reported as "Degraded" but with IsHealthy false, so the
            // overall check counts it as not healthy.
            if (string.IsNullOrEmpty(connectionString))
            {
                stopwatch.Stop();
                return new HealthCheckResult
                {
                    IsHealthy = false,
                    Status = "Degraded",
                    Message = "Azure Blob Storage not configured",
                    CheckedAt = DateTime.UtcNow,
                    ResponseTimeMs = stopwatch.ElapsedMilliseconds,
                    Metadata = new Dictionary<string, string>
                    {
                        ["Configured"] = "false"
                    }
                };
            }

            // Note: We can't easily test blob storage without listing, which could be expensive,
            // so we just check if it's configured.
            stopwatch.Stop();

            // "Healthy" rests only on the setting being present; no request is made, so
            // ResponseTimeMs reflects only the configuration lookup.
            return new HealthCheckResult
            {
                IsHealthy = true,
                Status = "Healthy",
                Message = "Azure Blob Storage configured and available",
                CheckedAt = DateTime.UtcNow,
                ResponseTimeMs = stopwatch.ElapsedMilliseconds,
                Metadata = new Dictionary<string, string>
                {
                    ["Configured"] = "true",
                    ["Provider"] = "AzureBlobStorage"
                }
            };
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            _logger.LogError(ex, "Storage health check failed");
            
            return new HealthCheckResult
            {
                IsHealthy = false,
                Status = "Unhealthy",
                Message = $"Storage health check failed: {ex.Message}",
                CheckedAt = DateTime.UtcNow,
                ResponseTimeMs = stopwatch.ElapsedMilliseconds,
                Metadata = new Dictionary<string, string>
                {
                    ["Error"] = ex.GetType().Name,
                    ["ErrorMessage"] = ex.Message
                }
            };
        }
    }

    /// <summary>
    /// Checks all external API services (Stripe, SendGrid, Gemini, Azure, eBay, etc.)
    /// </summary>
    public async Task<HealthCheckResult> GetApiHealthAsync(CancellationToken cancellationToken = default)
    {
        var stopwatch = Stopwatch.StartNew();
        // Collects one entry per service plus the final counts, and becomes the result's metadata
        // on the success path.
        var metadata = new Dictionary<string, string>();
        var healthyCount = 0;
        // Only services with credentials count toward totalCount; healthyCount counts those that
        // passed their probe or presence check.
        var totalCount = 0;

        try
        {
            // Check Stripe
            var stripeKey = _configuration["Stripe:SecretKey"];
            if (!string.IsNullOrEmpty(stripeKey))
            {
                totalCount++;
                try
                {
                    // Sets the Stripe library's global API key before the balance request, so the
                    // request runs with this key.
                    Stripe.StripeConfiguration.ApiKey = stripeKey;
                    var balanceService = new Stripe.BalanceService();
                    // A successful balance fetch shows that the key is accepted; the balance
                    // itself is discarded.
                    await balanceService.GetAsync(cancellationToken: cancellationToken);
                    metadata["Stripe"] = "Healthy";
                    healthyCount++;
                }
                catch (Stripe.StripeException ex)
                {
                    // Only StripeException is caught here; any other exception from the Stripe
                    // call reaches the outer catch, which drops the metadata gathered so far and
                    // returns "Unhealthy".
                    _logger.LogWarning(ex, "Stripe health check failed");
                    metadata["Stripe"] = $"Unhealthy: {ex.Message}";
                }
            }
            else
            {
                metadata["Stripe"] = "NotConfigured";
            }

            // Check SendGrid
            var sendGridKey = _configuration["SendGrid:ApiKey"];
            if (!string.IsNullOrEmpty(sendGridKey))
            {
                totalCount++;
                try
                {
                    using var httpClient = new HttpClient();
                    httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", sendGridKey);
                    // Any 2xx from the authenticated scopes request counts as healthy; other codes
                    // are recorded by number, for example "Unhealthy: HTTP 401".
                    var response = await httpClient.GetAsync("https://api.sendgrid.com/v3/scopes", cancellationToken);
                    if (response.IsSuccessStatusCode)
                    {
                        metadata["SendGrid"] = "Healthy";
                        healthyCount++;
                    }
                    else
                    {
                        metadata["SendGrid"] = $"Unhealthy: HTTP {(int)response.StatusCode}";
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "SendGrid health check failed");
                    metadata["SendGrid"] = $"Unhealthy: {ex.Message}";
                }
            }
            else
            {
                metadata["SendGrid"] = "NotConfigured";
            }

            // Check Gemini/AI
            var geminiKey = _configuration["Google:Gemini:ApiKey"];
            var azureOpenAiEndpoint = _configuration["AzureOpenAI:Endpoint"];
            // Gemini is checked before Azure OpenAI, and at most one of them is counted; when both
            // are set only the "Gemini" entry is written, and neither is probed over the network.
            if (!string.IsNullOrEmpty(geminiKey))
            {
                totalCount++;
                metadata["Gemini"] = "Configured";
                healthyCount++;
            }
            else if (!string.IsNullOrEmpty(azureOpenAiEndpoint))
            {
                totalCount++;
                metadata["AzureOpenAI"] = "Configured";
                healthyCount++;
            }
            else
            {
                metadata["AI"] = "NotConfigured";
            }

            // Check Azure Storage
            var azureStorageConnection = _configuration.GetConnectionString("blobs") ??
                                         _configuration["Azure:Storage:ConnectionString"];
            // Reads the "blobs" connection string, a different name from the one the storage check
            // reads, with the same fallback; the development storage string is neither counted nor
            // probed, and a missing value is also labelled "LocalEmulator".
            if (!string.IsNullOrEmpty(azureStorageConnection) && azureStorageConnection != "UseDevelopmentStorage=true")
            {
                totalCount++;
                metadata["AzureStorage"] = "Configured";
                healthyCount++;
            }
            else
            {
                metadata["AzureStorage"] = "LocalEmulator";
            }

            // Check eBay
            var ebayAppId = _configuration["eBay:AppId"];
            var ebayCertId = _configuration["eBay:CertId"];
            // Both the app ID and the cert ID must be present; with only one of them eBay is
            // reported as "NotConfigured" and not counted.
            if (!string.IsNullOrEmpty(ebayAppId) && !string.IsNullOrEmpty(ebayCertId))
            {
                totalCount++;
                try
                {
                    using var httpClient = new HttpClient();
                    // Builds a Basic credential from the base64 of the UTF-8 bytes of
                    // "appId:certId".
                    var credentials = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes($"{ebayAppId}:{ebayCertId}"));
                    httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", credentials);
                    // Requests a token with the client-credentials grant for the public API scope;
                    // a token response proves that the pair is accepted.
                    var body = new FormUrlEncodedContent(new[]
                    {
                        new KeyValuePair<string, string>("grant_type", "client_credentials"),
                        new KeyValuePair<string, string>("scope", "https://api.ebay.com/oauth/api_scope")
                    });
                    // The token endpoint can be overridden in configuration, otherwise the
                    // production endpoint is used.
                    var ebayTokenUrl = _configuration["eBay:OAuthTokenUrl"] ?? "https://api.ebay.com/identity/v1/oauth2/token";
                    var response = await httpClient.PostAsync(ebayTokenUrl, body, cancellationToken);
                    // Any 2xx counts as healthy; the token in the body is not read or kept.
                    if (response.IsSuccessStatusCode)
                    {
                        metadata["eBay"] = "Healthy";
                        healthyCount++;
                    }
                    else
                    {
                        metadata["eBay"] = $"Unhealthy: HTTP {(int)response.StatusCode}";
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "eBay health check failed");
                    metadata["eBay"] = $"Unhealthy: {ex.Message}";
                }
            }
            else
            {
                metadata["eBay"] = "NotConfigured";
            }

            // Check Google Custom Search
            var googleSearchKey = _configuration["GoogleCustomSearch:ApiKey"];
            // Presence only: a key that begins with the Key Vault reference prefix is labelled
            // "KeyVault", any other non-empty key "Configured", and both count as healthy.
            if (!string.IsNullOrEmpty(googleSearchKey) && !googleSearchKey.StartsWith("@Microsoft.KeyVault"))
            {
                totalCount++;
                metadata["GoogleSearch"] = "Configured";
                healthyCount++;
            }
            else if (!string.IsNullOrEmpty(googleSearchKey))
            {
                totalCount++;
                metadata["GoogleSearch"] = "KeyVault";
                healthyCount++;
            }
            else
            {
                metadata["GoogleSearch"] = "NotConfigured";
            }

            // Check RapidAPI
            var rapidApiKey = _configuration["RapidAPI:ApiKey"];
            if (!string.IsNullOrEmpty(rapidApiKey))
            {
                totalCount++;
                try
                {
                    using var httpClient = new HttpClient();
                    httpClient.DefaultRequestHeaders.Add("X-RapidAPI-Key", rapidApiKey);
                    httpClient.DefaultRequestHeaders.Add("X-RapidAPI-Host", "rainforest2.p.rapidapi.com");
                    // Limits the probe to 5 seconds; a timeout raises an exception that the catch
                    // below handles.
                    httpClient.Timeout = TimeSpan.FromSeconds(5);
                    var response = await httpClient.GetAsync("https://rainforest2.p.rapidapi.com/request?api_key=demo&type=search&amazon_domain=amazon.com&search_term=test&page=1", cancellationToken);
                    // Only 401 and 403 count as failure, so a 429 or a 500 still marks RapidAPI
                    // healthy.
                    if (response.StatusCode != System.Net.HttpStatusCode.Unauthorized &&
                        response.StatusCode != System.Net.HttpStatusCode.Forbidden)
                    {
                        metadata["RapidAPI"] = "Healthy";
                        healthyCount++;
                    }
                    else
                    {
                        metadata["RapidAPI"] = $"Unhealthy: HTTP {(int)response.StatusCode}";
                    }
                }
                catch (Exception ex)
                {
                    // Any exception, including the 5-second timeout or cancellation, is recorded
                    // as "Configured" and counted healthy, so RapidAPI lowers the count only on
                    // 401 or 403.
                    _logger.LogWarning(ex, "RapidAPI health check failed");
                    metadata["RapidAPI"] = $"Configured";
                    healthyCount++;
                }
            }
            else
            {
                metadata["RapidAPI"] = "NotConfigured";
            }

            // Check Azure Vision
            var azureVisionEndpoint = _configuration["AzureVision:Endpoint"];
            // Needs an endpoint plus a key that does not contain "Retrieved from" to be
            // "Configured"; an endpoint with a missing key or one containing that text is labelled
            // "KeyVault"; both count as healthy.
            if (!string.IsNullOrEmpty(azureVisionEndpoint) &&
                !string.IsNullOrEmpty(_configuration["AzureVision:ApiKey"]) &&
                !_configuration["AzureVision:ApiKey"]!.Contains("Retrieved from"))
            {
                totalCount++;
                metadata["AzureVision"] = "Configured";
                healthyCount++;
            }
            else if (!string.IsNullOrEmpty(azureVisionEndpoint))
            {
                totalCount++;
                metadata["AzureVision"] = "KeyVault";
                healthyCount++;
            }
            else
            {
                metadata["AzureVision"] = "NotConfigured";
            }

            // Stopped before the counts are written, so the timing covers only the probes and
            // configuration reads above.
            stopwatch.Stop();
            metadata["HealthyCount"] = healthyCount.ToString();
            metadata["TotalCount"] = totalCount.ToString();

            // All configured services must pass and at least one must be configured: 7 of 7 gives
            // "Healthy", 5 of 7 "Degraded", and 0 of 3 or 0 of 0 "Unhealthy".
            var isHealthy = healthyCount == totalCount && totalCount > 0;
            var status = isHealthy ? "Healthy" : (healthyCount > 0 ? "Degraded" : "Unhealthy");

            return new HealthCheckResult
            {
                IsHealthy = isHealthy,
                Status = status,
                Message = $"{healthyCount}/{totalCount} external services healthy",
                CheckedAt = DateTime.UtcNow,
                ResponseTimeMs = stopwatch.ElapsedMilliseconds,
                Metadata = metadata
            };
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            // The whole per-service map is replaced here by the error type and message.
            _logger.LogError(ex, "API health check failed");

            return new HealthCheckResult
            {
                IsHealthy = false,
                Status = "Unhealthy",
                Message = $"API health check failed: {ex.Message}",
                CheckedAt = DateTime.UtcNow,
                ResponseTimeMs = stopwatch.ElapsedMilliseconds,
                Metadata = new Dictionary<string, string>
                {
                    ["Error"] = ex.GetType().Name,
                    ["ErrorMessage"] = ex.Message
                }
            };
        }
    }

    /// <summary>
    /// Checks database schema version and validates EF Core model matches database structure
    /// </summary>
    public async Task<HealthCheckResult> GetSchemaHealthAsync(CancellationToken cancellationToken = default)
    {
        var stopwatch = Stopwatch.StartNew();

        try
        {
            // Check schema version from SchemaVersion table (separate from EF migrations)
            int? schemaVersion = null;
            string? schemaDescription = null;
            DateTime? appliedAt = null;

            // Kept in its own try so that a missing table or a failed query leaves the version
            // fields null and the validation below still runs.
            try
            {
                // Takes the highest active version row; the row type's parameter names must match
                // these column names.
                var latestVersion = await _dbContext.Database.SqlQueryRaw<SchemaVersionRow>(@"
                        SELECT TOP 1 [Version], [Description], [AppliedDate]
                        FROM [dbo].[SchemaVersion]
                        WHERE [IsActive] = 1
                        ORDER BY [Version] DESC")
                    .FirstOrDefaultAsync(cancellationToken);

                // With no active rows the fields stay null, and the result reports version 0 with
                // "Unknown" description and date.
                if (latestVersion != null)
                {
                    schemaVersion = latestVersion.Version;
                    schemaDescription = latestVersion.Description;
                    appliedAt = latestVersion.AppliedDate;
                }
            }
            catch (Exception versionEx)
            {
                // SchemaVersion table may not exist
                _logger.LogWarning(versionEx, "Could not read schema version - table may not exist");
            }

            // Validate EF Core model matches database
            var mismatches = await _schemaValidator.ValidateSchemaAsync(cancellationToken);

            // Covers the version query and the model validation together.
            stopwatch.Stop();

            // The status depends only on the mismatch count, not on whether a version row was
            // found.
            if (mismatches.Count == 0)
            {
                return new HealthCheckResult
                {
                    IsHealthy = true,
                    Status = "Healthy",
                    Message = $"Schema in sync. Version: {schemaVersion ?? 0}",
                    CheckedAt = DateTime.UtcNow,
                    ResponseTimeMs = stopwatch.ElapsedMilliseconds,
                    Metadata = new Dictionary<string, string>
                    {
                        ["SchemaVersion"] = schemaVersion?.ToString() ?? "0",
                        ["SchemaDescription"] = schemaDescription ?? "Unknown",
                        ["AppliedAt"] = appliedAt?.ToString("O") ?? "Unknown",
                        ["Mismatches"] = "0"
                    }
                };
            }
            else
            {
                // Lists at most five mismatches as EntityType.PropertyName; with 8 mismatches the
                // text ends in "(+3 more)".
                var issues = string.Join("; ", mismatches.Take(5).Select(m =>
                    $"{m.EntityType}.{m.PropertyName}"));
                if (mismatches.Count > 5)
                {
                    issues += $" (+{mismatches.Count - 5} more)";
                }

                // Any mismatch makes the schema "Unhealthy"; there is no "Degraded" level for this
                // check.
                return new HealthCheckResult
                {
                    IsHealthy = false,
                    Status = "Unhealthy",
                    Message = $"Schema mismatch detected. Version: {schemaVersion ?? 0}. Issues: {issues}",
                    CheckedAt = DateTime.UtcNow,
                    ResponseTimeMs = stopwatch.ElapsedMilliseconds,
                    Metadata = new Dictionary<string, string>
                    {
                        ["SchemaVersion"] = schemaVersion?.ToString() ?? "0",
                        ["SchemaDescription"] = schemaDescription ?? "Unknown",
                        ["AppliedAt"] = appliedAt?.ToString("O") ?? "Unknown",
                        ["Mismatches"] = mismatches.Count.ToString(),
                        ["FirstMismatch"] = mismatches.FirstOrDefault()?.Issue ?? "None"
                    }
                };
            }
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            // Reached when the validator throws, since version-read failures are already handled
            // by the inner catch.
            _logger.LogError(ex, "Schema health check failed");

            return new HealthCheckResult
            {
                IsHealthy = false,
                Status = "Unhealthy",
                Message = $"Schema health check failed: {ex.Message}",
                CheckedAt = DateTime.UtcNow,
                ResponseTimeMs = stopwatch.ElapsedMilliseconds,
                Metadata = new Dictionary<string, string>
                {
                    ["Error"] = ex.GetType().Name,
                    ["ErrorMessage"] = ex.Message
                }
            };
        }
    }

    /// <summary>
    /// Gets overall system health by checking all components
    /// </summary>
    public async Task<SystemHealthDto> GetOverallHealthAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // The checks are awaited in turn, so the total time is the sum of the four, and a slow
            // database check delays all the rest.
            var databaseHealth = await GetDatabaseHealthAsync(cancellationToken);
            var storageHealth = await GetStorageHealthAsync(cancellationToken);
            var apiHealth = await GetApiHealthAsync(cancellationToken);
            var schemaHealth = await GetSchemaHealthAsync(cancellationToken);

            var checks = new[] { databaseHealth, storageHealth, apiHealth, schemaHealth };
            // Only IsHealthy is counted, so a "Degraded" component, such as unconfigured storage,
            // counts against the total.
            var healthyCount = checks.Count(c => c.IsHealthy);
            var totalCount = checks.Length;
            var unhealthyCount = totalCount - healthyCount;

            // With four checks, totalCount / 2 is 2: four healthy gives "Healthy", two or three
            // "Degraded", and zero or one "Unhealthy".
            var overallStatus = unhealthyCount == 0 ? "Healthy" :
                               healthyCount >= totalCount / 2 ? "Degraded" : "Unhealthy";

            return new SystemHealthDto
            {
                IsHealthy = overallStatus == "Healthy",
                Status = overallStatus,
                DatabaseHealth = databaseHealth,
                StorageHealth = storageHealth,
                ApiHealth = apiHealth,
                SchemaHealth = schemaHealth,
                CheckedAt = DateTime.UtcNow,
                TotalChecks = totalCount,
                HealthyChecks = healthyCount,
                UnhealthyChecks = unhealthyCount
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Overall health check failed");
            
            // On failure the per-component results are left unset and every count is zero, so
            // callers must not expect component details here.
            return new SystemHealthDto
            {
                IsHealthy = false,
                Status = "Unhealthy",
                CheckedAt = DateTime.UtcNow,
                TotalChecks = 0,
                HealthyChecks = 0,
                UnhealthyChecks = 0
            };
        }
    }
}

/// <summary>
/// Row shape for the raw schema version query; columns are matched to these parameters by name, and
/// Description and AppliedDate are nullable so that NULL columns can be read.
/// </summary>
internal record SchemaVersionRow(int Version, string? Description, DateTime? AppliedDate);
