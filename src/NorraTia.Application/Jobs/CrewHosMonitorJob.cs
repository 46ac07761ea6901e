using Microsoft.Extensions.Logging;
using NorraTia.Application.Services.Crew;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Jobs;

/// <summary>
/// Scheduled <see cref="IScheduledJob"/> that periodically scans for ACTIVE crew assignments
/// and enforces hours-of-service limits: expiring assignments over the era cap and
/// firing warnings for assignments approaching the cap.
///
/// Runs every 5 minutes.
/// </summary>
public class CrewHosMonitorJob : IScheduledJob
{
    private readonly CrewHosMonitorService _monitor;
    private readonly ILogger<CrewHosMonitorJob> _logger;

    public CrewHosMonitorJob(
        CrewHosMonitorService monitor,
        ILogger<CrewHosMonitorJob> logger)
    {
        _monitor = monitor;
        _logger = logger;
    }

    public string JobName => "crew-hos-monitor";
    public string? CronExpression => null;
    public TimeSpan? Interval => TimeSpan.FromMinutes(5);
    public TimeSpan ExpectedDuration => TimeSpan.FromMinutes(2);
    public bool IsEnabled => true;
    public string? Description => "Enforces hours-of-service limits on active crew assignments (expires stale assignments, warns on approach).";

    public async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Durations are era-dependent in principle; default modern for the scheduler.
            var result = await _monitor.RunAsync(RailroadEra.Modern4, cancellationToken);

            // Quiet runs log nothing; a summary is written only when something expired or an
            // expiry failed, so warnings alone never trigger it.
            if (result.Expired > 0 || result.ExpireFailures > 0)
            {
                _logger.LogWarning(
                    "HOS job: expired={Expired} warnings={Warnings} failures={Failures} (checked {Checked})",
                    result.Expired, result.WarningsIssued, result.ExpireFailures, result.TotalChecked);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "CrewHosMonitorJob failed");
            // Rethrown after logging so the scheduler records the failed run; the next run is
            // still due five minutes later.
            throw;
        }
    }
}
