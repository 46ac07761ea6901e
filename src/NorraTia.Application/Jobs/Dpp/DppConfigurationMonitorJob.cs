/*
 * Runs a daily health check of DPP OAuth settings and organization connections, collects every
 * problem it finds, and emails the list to admins. ExecuteAsync calls
 * CheckConfigurationHealthAsync, which checks each platform's system settings, appends what
 * CheckConnectionTokensAsync finds in connected tokens, and then adds the results of the external
 * platform validation service. A non-empty list is counted in metrics and passed to
 * NotifySuperAdminsAsync, which turns it into DTOs for the email service. Counters and the
 * duration histogram come from one meter created in the constructor.
 */
using System.Diagnostics;
using System.Diagnostics.Metrics;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Interfaces.Dpp;
using NorraTia.Domain.Entities.Dpp;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Jobs.Dpp;

/// <summary>
/// Background job that monitors DPP OAuth configuration health and alerts admins of problems
/// </summary>
public class DppConfigurationMonitorJob : IScheduledJob
{
    /// <summary>
    /// Injected services are used only inside ExecuteAsync and its helpers. The job keeps no state
    /// between runs apart from the metric instruments.
    /// </summary>
    private readonly IApplicationDbContext _context;
    private readonly IAdminNotificationService _adminNotificationService;
    private readonly IEmailService _emailService;
    private readonly IEncryptionService _encryptionService;
    private readonly IDppPlatformValidationService _platformValidationService;
    private readonly ILogger<DppConfigurationMonitorJob> _logger;

    // Metric counters
    private readonly Counter<int> _problemsDetected;
    private readonly Counter<int> _platformsChecked;
    private readonly Counter<int> _connectionsChecked;
    private readonly Counter<int> _platformValidationsRun;
    private readonly Histogram<double> _executionDuration;

    public string JobName => "dpp-config-monitor";

    public string CronExpression => "0 5 * * *"; // Daily at 05:00

    /// <summary>
    /// Interval is null, so CronExpression is the only timing this job reports.
    /// </summary>
    public TimeSpan? Interval => null;

    public TimeSpan ExpectedDuration => TimeSpan.FromMinutes(5);

    public bool IsEnabled => true;

    public string Description => "Monitors DPP OAuth configuration health and alerts superadmins of problems";

    public DppConfigurationMonitorJob(
        IApplicationDbContext context,
        IAdminNotificationService adminNotificationService,
        IEmailService emailService,
        IEncryptionService encryptionService,
        IDppPlatformValidationService platformValidationService,
        IMeterFactory meterFactory,
        ILogger<DppConfigurationMonitorJob> logger)
    {
        _context = context;
        _adminNotificationService = adminNotificationService;
        _emailService = emailService;
        _encryptionService = encryptionService;
        _platformValidationService = platformValidationService;
        _logger = logger;

        // All five instruments share this meter, so the metrics appear under one meter name. Each
        // job instance creates the meter through the factory.
        var meter = meterFactory.Create("NorraTia.Jobs.Dpp");
        _problemsDetected = meter.CreateCounter<int>("dpp.config.problems", "problems", "Number of DPP configuration problems detected");
        _platformsChecked = meter.CreateCounter<int>("dpp.config.platforms_checked", "platforms", "Number of DPP platforms checked");
        _connectionsChecked = meter.CreateCounter<int>("dpp.config.connections_checked", "connections", "Number of DPP organization connections checked");
        _platformValidationsRun = meter.CreateCounter<int>("dpp.config.platform_validations", "validations", "Number of platform-specific validations run");
        _executionDuration = meter.CreateHistogram<double>("dpp.config.monitor.duration", "ms", "DPP configuration monitor job execution duration");
    }

    public async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        // An activity is started only when one is already current, using that activity's source.
        // Otherwise activity stays null and the SetStatus calls below do nothing.
        using var activity = Activity.Current?.Source.StartActivity("DppConfigurationMonitor", ActivityKind.Internal);
        var stopwatch = Stopwatch.StartNew();

        try
        {
            _logger.LogInformation("Starting DPP configuration health check");

            var problems = await CheckConfigurationHealthAsync(cancellationToken);

            // Duration is recorded before notification, so it measures the checks but not the
            // email sending.
            _executionDuration.Record(stopwatch.Elapsed.TotalMilliseconds);

            // An empty list skips both the problems counter and the email, so a healthy run sends
            // no message.
            if (problems.Count > 0)
            {
                _problemsDetected.Add(problems.Count);
                // A failure here reaches the general catch below, which logs and rethrows it.
                await NotifySuperAdminsAsync(problems, cancellationToken);
                _logger.LogWarning("DPP configuration check found {Count} problems", problems.Count);
            }
            else
            {
                _logger.LogInformation("DPP configuration check completed - no problems found");
            }

            activity?.SetStatus(ActivityStatusCode.Ok);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            _executionDuration.Record(stopwatch.Elapsed.TotalMilliseconds);
            _logger.LogWarning("DPP configuration monitor job cancelled");
            throw;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _executionDuration.Record(stopwatch.Elapsed.TotalMilliseconds);
            activity?.SetStatus(ActivityStatusCode.Error, ex.Message);
            _logger.LogError(ex, "Fatal error in DPP configuration monitor");
            throw;
        }
    }

    private async Task<List<DppConfigurationProblem>> CheckConfigurationHealthAsync(
        CancellationToken cancellationToken)
    {
        // The list collects problems in this order: platform settings first, then connection
        // problems, then platform validation results.
        var problems = new List<DppConfigurationProblem>();

        // Load DppSystemSettings directly from DbContext
        var dbContext = _context as Microsoft.EntityFrameworkCore.DbContext;
        // If the context is not an EF Core DbContext, an empty list is returned. The connection
        // checks and platform validation are then skipped as well, so the run reports no problems.
        if (dbContext == null)
        {
            _logger.LogError("Unable to cast IApplicationDbContext to DbContext for DppSystemSettings access");
            return problems;
        }

        // All settings rows are loaded into memory once and then matched per platform in the loop.
        var settings = await dbContext.Set<Domain.Entities.Dpp.DppSystemSettings>()
            .ToListAsync(cancellationToken);

        // Check each platform
        var platformsToCheck = new[]
        {
            DppPlatform.IAA,
            DppPlatform.Copart,
            DppPlatform.IronPlanet,
            DppPlatform.LKQ,
            DppPlatform.Unreserved,
            DppPlatform.Xcentric,
            DppPlatform.Adesa,
            DppPlatform.Ritchie,
            DppPlatform.Insurance
        };

        foreach (var platform in platformsToCheck)
        {
            _platformsChecked.Add(1);
            
            // If several rows share a platform, the first one returned wins, and the query sets no
            // order.
            var setting = settings.FirstOrDefault(s => s.Platform == platform);

            // Check if platform is configured
            if (setting == null)
            {
                problems.Add(new DppConfigurationProblem
                {
                    Platform = platform,
                    ProblemType = ConfigProblemType.NotConfigured,
                    Message = $"{platform} OAuth credentials are not configured in system settings"
                });
                // A missing platform yields only NotConfigured, and the remaining checks are
                // skipped for it.
                continue;
            }

            // Check if platform is enabled
            if (!setting.IsEnabled)
            {
                problems.Add(new DppConfigurationProblem
                {
                    Platform = platform,
                    ProblemType = ConfigProblemType.Disabled,
                    Message = $"{platform} is configured but disabled in system settings"
                });
                // A disabled platform reports only Disabled, so its credentials are not inspected.
                continue;
            }

            // Check for missing Client ID
            if (string.IsNullOrEmpty(setting.ClientId))
            {
                // There is no continue after the credential checks, so one platform can add
                // several problems. An enabled row with no Client ID and no secret adds both
                // MissingClientId and MissingClientSecret.
                problems.Add(new DppConfigurationProblem
                {
                    Platform = platform,
                    ProblemType = ConfigProblemType.MissingClientId,
                    Message = $"{platform} is missing Client ID"
                });
            }

            // Check for missing or undecryptable Client Secret
            if (string.IsNullOrEmpty(setting.ClientSecretEncrypted))
            {
                problems.Add(new DppConfigurationProblem
                {
                    Platform = platform,
                    ProblemType = ConfigProblemType.MissingClientSecret,
                    Message = $"{platform} is missing Client Secret"
                });
            }
            else
            {
                // Try to decrypt to verify encryption is working
                if (!_encryptionService.TryDecrypt(setting.ClientSecretEncrypted, out _))
                {
                    problems.Add(new DppConfigurationProblem
                    {
                        Platform = platform,
                        ProblemType = ConfigProblemType.DecryptionFailed,
                        Message = $"{platform} Client Secret could not be decrypted - encryption key may have changed"
                    });
                    _logger.LogError("Failed to decrypt Client Secret for platform {Platform}", platform);
                }
            }

            // Check Copart-specific: Developer Token
            if (platform == DppPlatform.Copart && !string.IsNullOrEmpty(setting.DeveloperTokenEncrypted))
            {
                // The developer token is only checked when present. A Copart row without one adds
                // no problem.
                if (!_encryptionService.TryDecrypt(setting.DeveloperTokenEncrypted, out _))
                {
                    problems.Add(new DppConfigurationProblem
                    {
                        Platform = platform,
                        ProblemType = ConfigProblemType.DecryptionFailed,
                        Message = $"{platform} Developer Token could not be decrypted - encryption key may have changed"
                    });
                    _logger.LogError("Failed to decrypt Developer Token for platform {Platform}", platform);
                }
            }
        }

        // Check for expired tokens in active connections
        var connectionProblems = await CheckConnectionTokensAsync(dbContext, cancellationToken);
        // Connection problems are appended after the per-platform settings problems.
        problems.AddRange(connectionProblems);

        // Run platform-specific validation
        try
        {
            // Failures from the validation service are logged and swallowed, so the checks above
            // still lead to a notification. The validations counter goes up only when the service
            // returns.
            var platformValidationProblems = await _platformValidationService.ValidateAllPlatformsAsync(cancellationToken);
            problems.AddRange(platformValidationProblems);
            _platformValidationsRun.Add(1);
            
            _logger.LogInformation("Platform-specific validation completed, found {Count} issues", platformValidationProblems.Count);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Platform-specific validation failed, continuing with other checks");
        }

        return problems;
    }

    private async Task<List<DppConfigurationProblem>> CheckConnectionTokensAsync(
        Microsoft.EntityFrameworkCore.DbContext dbContext,
        CancellationToken cancellationToken)
    {
        var problems = new List<DppConfigurationProblem>();

        // Check for expired tokens (those with less than 24 hours remaining)
        var expirationThreshold = DateTime.UtcNow.AddHours(24);

        // Only Connected connections with an expiry time are queried. Connections with no expiry
        // value are never reported by this check.
        var expiringConnections = await dbContext.Set<DppPlatformConnection>()
            .Where(c => c.Status == ConnectionStatus.Connected && 
                        c.TokenExpiresAt.HasValue && 
                        c.TokenExpiresAt.Value <= expirationThreshold)
            .ToListAsync(cancellationToken);

        foreach (var connection in expiringConnections)
        {
            // The connections counter counts only connections in the expiring set, not those in
            // the decryption pass below.
            _connectionsChecked.Add(1);
            // The query guarantees a value here. A second UtcNow reading separates already-expired
            // tokens from those still valid.
            var isExpired = connection.TokenExpiresAt!.Value <= DateTime.UtcNow;
            
            // Connection-level problems carry OrganizationId and ConnectionId, and a null account
            // name is shown as Unknown.
            problems.Add(new DppConfigurationProblem
            {
                Platform = connection.Platform,
                ProblemType = isExpired ? ConfigProblemType.TokenExpired : ConfigProblemType.TokenExpiringSoon,
                Message = isExpired 
                    ? $"{connection.Platform} OAuth token has expired for organization {connection.OrganizationId} (account: {connection.ExternalAccountName ?? "Unknown"})"
                    : $"{connection.Platform} OAuth token expires at {connection.TokenExpiresAt:yyyy-MM-dd HH:mm} UTC for organization {connection.OrganizationId} (account: {connection.ExternalAccountName ?? "Unknown"})",
                OrganizationId = connection.OrganizationId,
                ConnectionId = connection.Id
            });

            if (isExpired)
            {
                _logger.LogWarning(
                    "DPP OAuth token expired for platform {Platform}, organization {OrgId}, account {Account}",
                    connection.Platform,
                    connection.OrganizationId,
                    connection.ExternalAccountName);
            }
            else
            {
                _logger.LogInformation(
                    "DPP OAuth token expiring soon for platform {Platform}, organization {OrgId}, expires {ExpiresAt}",
                    connection.Platform,
                    connection.OrganizationId,
                    connection.TokenExpiresAt);
            }
        }

        // Check for connections whose tokens cannot be decrypted
        var connectionsWithTokens = await dbContext.Set<DppPlatformConnection>()
            .Where(c => c.Status == ConnectionStatus.Connected && c.AccessToken != null)
            .ToListAsync(cancellationToken);

        foreach (var connection in connectionsWithTokens)
        {
            // Check if encrypted token can be decrypted
            if (!string.IsNullOrEmpty(connection.AccessToken) && 
                !_encryptionService.TryDecrypt(connection.AccessToken, out _))
            {
                problems.Add(new DppConfigurationProblem
                {
                    Platform = connection.Platform,
                    ProblemType = ConfigProblemType.DecryptionFailed,
                    Message = $"{connection.Platform} access token could not be decrypted for organization {connection.OrganizationId}",
                    OrganizationId = connection.OrganizationId,
                    ConnectionId = connection.Id
                });
                
                _logger.LogError(
                    "Failed to decrypt access token for platform {Platform}, organization {OrgId}",
                    connection.Platform,
                    connection.OrganizationId);
            }
        }

        return problems;
    }

    private async Task NotifySuperAdminsAsync(
        List<DppConfigurationProblem> problems,
        CancellationToken cancellationToken)
    {
        // Recipients are looked up under the DppConfig alert type on each run.
        var adminEmails = await _adminNotificationService
            .GetAdminEmailsForAlertTypeAsync("DppConfig", cancellationToken);

        // With no recipients the problems are only logged. The problems counter was already
        // increased by the caller.
        if (adminEmails.Count == 0)
        {
            _logger.LogWarning("No admin emails found to notify about DPP configuration problems");
            return;
        }

        // Convert to the DTO type used by the email service
        var sharedProblems = problems.Select(p => new DppConfigurationProblemDto
        {
            Platform = p.Platform.ToString(),
            ProblemType = p.ProblemType.ToString(),
            Message = p.Message
        });

        await _emailService.SendDppConfigurationAlertToAdminsAsync(adminEmails, sharedProblems, cancellationToken);
        _logger.LogInformation("Notified {Count} admins about DPP configuration problems", adminEmails.Count);
    }
}

/// <summary>
/// Represents a DPP configuration problem detected by health checks
/// </summary>
public class DppConfigurationProblem
{
    /// <summary>
    /// Platform-level problems from the settings checks leave OrganizationId and ConnectionId null.
    /// The connection checks fill in both.
    /// </summary>
    public DppPlatform Platform { get; init; }
    public ConfigProblemType ProblemType { get; init; }
    public required string Message { get; init; }
    public Guid? OrganizationId { get; init; }
    public Guid? ConnectionId { get; init; }
}
