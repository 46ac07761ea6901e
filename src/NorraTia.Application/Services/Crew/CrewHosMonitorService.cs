using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Commands.Crew;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Crew;
using NorraTia.Application.Interfaces;

namespace NorraTia.Application.Services.Crew;

/// <summary>
/// Monitors Hours-of-Service (HOS) compliance for the <em>current</em> tenant (organization) and triggers
/// <see cref="ExpireCrewAssignmentCommand"/> when a crew member reaches the era-specific limit.
///
/// <para>HOS limits per era are supplied by <see cref="IHosRuleEvaluator"/>.</para>
///
/// <para>Cross-tenant behaviour</para>
/// <list type="bullet">
/// <item><description>
///   Crew assignment rows are tenant-scoped. HOS compliance is a per-carrier
///   operational concern — a crew assigned to two trains at two different carriers
///   must have their HOS computed independently at each one.
/// </description></item>
/// <item><description>
///   Therefore this service is <b>NOT</b> wrapped in an elevated cross-tenant query scope.
///   The default <see cref="IApplicationDbContext"/> tenant filter is the correct boundary.
/// </description></item>
/// </list>
///
/// <para>This service is designed to be called as a background monitoring task.</para>
/// </summary>
public class CrewHosMonitorService
{
    /// <summary>
    /// Named defaults only; the run itself takes its limit from the evaluator result for the era.
    /// </summary>
    public const int DefaultHosLimitMinutes = 720; // 12 hours
    public const int WarningThresholdMinutes = 60; // Warn 1 hour before limit

    private readonly IApplicationDbContext _context;
    private readonly IDispatcher _dispatcher;
    private readonly ICrewNotificationService _notificationService;
    private readonly IHosRuleEvaluator _hosRuleEvaluator;
    private readonly ILogger<CrewHosMonitorService> _logger;

    public CrewHosMonitorService(
        IApplicationDbContext context,
        IDispatcher dispatcher,
        ICrewNotificationService notificationService,
        IHosRuleEvaluator hosRuleEvaluator,
        ILogger<CrewHosMonitorService> logger)
    {
        _context = context;
        _dispatcher = dispatcher;
        _notificationService = notificationService;
        _hosRuleEvaluator = hosRuleEvaluator;
        _logger = logger;
    }

    /// <summary>
    /// Runs a single HOS compliance check against active crew assignments.
    /// Sends warnings for assignments approaching the era-specific HOS limit
    /// and auto-expires those that have exceeded it.
    ///
    /// <para>Era defaults to <see cref="NorraTia.Domain.Enums.RailroadEra.Diesel"/> when none is supplied.</para>
    /// </summary>
    /// <param name="era">
    /// Era used for era-aware HOS limits. Defaults to Diesel.
    /// </param>
    /// <param name="cancellationToken">Token for cancellation.</param>
    /// <returns>Result of the monitoring run.</returns>
    public async Task<HosMonitorResult> RunAsync(
        NorraTia.Domain.Enums.RailroadEra era = NorraTia.Domain.Enums.RailroadEra.Diesel,
        CancellationToken cancellationToken = default)
    {
        var result = new HosMonitorResult();
        // Captured once so every assignment in a run is measured against the same instant.
        var now = DateTime.UtcNow;

        // Era-aware HOS monitoring: the limit for the given era comes from IHosRuleEvaluator.
        var activeAssignments = await _context.CrewAssignments
            .AsNoTracking()
            .Where(a => a.Status == NorraTia.Domain.Enums.RailCommand.CrewAssignmentStatus.Active && a.DeletedAt == null)
            .ToListAsync(cancellationToken);

        result.TotalChecked = activeAssignments.Count;

        foreach (var assignment in activeAssignments)
        {
            // Fractional minutes, e.g. assigned 11h30m ago gives 690.0.
            var minutesActive = (now - assignment.AssignedAtUtc).TotalMinutes;
            var hosResult = _hosRuleEvaluator.Evaluate(era, minutesActive);
            var hosLimit = hosResult.LimitMinutes;

            // Check if HOS limit has been exceeded
            if (hosResult.IsViolation)
            {
                _logger.LogWarning(
                    "HOS monitor: expiring assignment {AssignmentId} (duration {Duration:F1}min > {Era}-era limit {Limit}min)",
                    assignment.Id, minutesActive, era, hosLimit);

                // Automated HOS expiration: Crew legally cannot operate past HOS limits
                try
                {
                    // Each failure is counted and logged and the loop continues, so one bad
                    // assignment never stops the rest from being checked.
                    var expireResult = await _dispatcher.SendAsync<Result<CrewAssignmentDto>>(
                        new ExpireCrewAssignmentCommand
                        {
                            AssignmentId = assignment.Id,
                            Reason = $"HOS limit exceeded ({hosLimit / 60.0:F1}h max, {era} era)"
                        },
                        cancellationToken);

                    if (expireResult.IsSuccess)
                    {
                        result.Expired++;
                    }
                    else
                    {
                        result.ExpireFailures++;
                        _logger.LogError("Failed to expire assignment {AssignmentId}: {Error}",
                            assignment.Id, expireResult.Error);
                    }
                }
                catch (Exception ex)
                {
                    result.ExpireFailures++;
                    _logger.LogError(ex, "Exception expiring assignment {AssignmentId}", assignment.Id);
                    // Continue with next assignment
                }
            }
            else if (minutesActive > hosLimit - WarningThresholdMinutes)
            {
                // Floored at zero and truncated toward zero, e.g. 690.4 minutes against 720 gives
                // 29.
                var remainingMinutes = (int)Math.Max(0, hosLimit - minutesActive);
                _logger.LogInformation(
                    "HOS monitor: crew approaching limit (AssignmentId={AssignmentId}, remaining={Remaining}min)",
                    assignment.Id, remainingMinutes);

                try
                {
                    await _notificationService.NotifyCrewChangeReminderAsync(
                        assignment.TrainId, assignment.CrewChangePointId ?? Guid.Empty, remainingMinutes, cancellationToken);
                    result.WarningsIssued++;
                }
                catch (Exception ex)
                {
                    // A warning failure is logged but not counted in ExpireFailures, which tracks
                    // only failed expiries.
                    _logger.LogWarning(ex, "Failed to issue HOS warning for assignment {AssignmentId}", assignment.Id);
                    // Continue with next assignment
                }
            }
        }

        _logger.LogInformation(
            "HOS monitor run complete ({Era} era): checked={Checked} expired={Expired} warnings={Warnings} failures={Failures}",
            era, result.TotalChecked, result.Expired, result.WarningsIssued, result.ExpireFailures);

        return result;
    }
}

public class HosMonitorResult
{
    public int TotalChecked { get; set; }
    public int Expired { get; set; }
    public int ExpireFailures { get; set; }
    public int WarningsIssued { get; set; }
}
