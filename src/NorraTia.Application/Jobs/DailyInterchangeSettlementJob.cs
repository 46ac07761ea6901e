/*
 * Settles the previous UTC day when the SettlementAccrual flag is on. It loads every layout whose
 * DeletedAt is null, runs accrual for each one in turn over that day, then runs one clearing pass
 * over the same bounds and logs totals from both steps. Accrual for all layouts must finish before
 * clearing starts, and an exception from any layout stops the loop and skips clearing. Failures
 * other than cancellation are logged and rethrown so the scheduler sees the run fail.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;

namespace NorraTia.Application.Jobs;

/// <summary>
/// Daily interchange settlement over the prior UTC ops-day.
/// (1) accrual-close every non-deleted layout for that ops-day, keyed by its primary era;
/// (2) clearing pass over the same period.
/// Feature-flag OFF = safe no-op. Errors are re-thrown so the job records the failure.
/// </summary>
public class DailyInterchangeSettlementJob : IScheduledJob
{
    private readonly IApplicationDbContext _context;
    private readonly ISettlementAccrualService _accrual;
    private readonly ISettlementClearingService _clearing;
    private readonly IFeatureFlagService _featureFlags;
    private readonly ILogger<DailyInterchangeSettlementJob> _logger;

    public DailyInterchangeSettlementJob(
        IApplicationDbContext context,
        ISettlementAccrualService accrual,
        ISettlementClearingService clearing,
        IFeatureFlagService featureFlags,
        ILogger<DailyInterchangeSettlementJob> logger)
    {
        _context = context;
        _accrual = accrual;
        _clearing = clearing;
        _featureFlags = featureFlags;
        _logger = logger;
    }

    public string JobName => "daily-interchange-settlement";
    public string CronExpression => "0 0 * * *"; // Daily 00:00 UTC.
    public TimeSpan? Interval => null;
    public TimeSpan ExpectedDuration => TimeSpan.FromMinutes(5);
    public bool IsEnabled => true;
    public string Description => "REQ-RC-OE-013 P4c: daily OE settlement accrual-close + clearing/AI-auto-settle over the prior ops-day (feature-flagged OFF).";

    public async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        // The flag is checked on every run, so turning it off stops settlement without changing
        // the schedule. The job then returns as a success with nothing accrued or cleared.
        if (!await _featureFlags.IsEnabledAsync("SettlementAccrual", cancellationToken))
        {
            _logger.LogInformation("Daily interchange settlement skipped — {Flag} is OFF.", "SettlementAccrual");
            return;
        }

        var today = DateTime.UtcNow.Date;
        var periodStart = today.AddDays(-1);                 // prior ops-day, [00:00, 24:00) UTC.
        // For a run at 00:00 UTC on day D, periodStart is D-1 at 00:00 and this bound is D at
        // 00:00 minus one tick, which is 23:59:59.9999999 of D-1. Both values go unchanged to
        // accrual and to clearing.
        var periodUpperExclusive = today.AddTicks(-1);       // last instant of that day.

        _logger.LogInformation("=== DAILY INTERCHANGE SETTLEMENT === Prior ops-day {Start:yyyy-MM-dd}", periodStart);

        try
        {
            // IgnoreQueryFilters drops the context's global filters, which is why soft-deleted
            // rows are excluded explicitly here. Only Id and PrimaryEra are projected, and the
            // whole list is materialized before any accrual runs.
            var layoutEras = await _context.Layouts
                .IgnoreQueryFilters()
                .Where(l => l.DeletedAt == null)
                .Select(l => new { l.Id, l.PrimaryEra })
                .ToListAsync(cancellationToken);

            var layoutsTouched = 0;
            var lineItemsCreated = 0;
            foreach (var l in layoutEras)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // A layout with no primary era is accrued under the enum name of
                // RailroadEra.Unknown instead of being skipped.
                var era = (l.PrimaryEra ?? Domain.Enums.RailroadEra.Unknown).ToString();
                var acc = await _accrual.AccrueForLayoutAsync(l.Id, periodStart, periodUpperExclusive, era, cancellationToken);
                // A layout counts as touched only when accrual created at least one line item, so
                // layouts with no activity in the period are left out of the first logged figure.
                if (acc.LineItemsCreated > 0) layoutsTouched++;
                lineItemsCreated += acc.LineItemsCreated;
            }

            _logger.LogInformation(
                "Accrual close: {Layouts} layouts accrued, {Lines} line items created.",
                layoutsTouched, lineItemsCreated);

            var clear = await _clearing.ClearPeriodAsync(periodStart, periodUpperExclusive, cancellationToken);

            _logger.LogInformation(
                "Clearing: {Considered} batches considered, {Settled} auto-settled, {Human} awaiting human, {Accounts} accounts touched ({Over} over threshold), settled {Settled:N0} micro-cents (grace {Grace:N0}).",
                clear.BatchesConsidered, clear.BatchesAutoSettled, clear.BatchesAwaitingHuman, clear.AccountsTouched,
                clear.AccountsExceedingThreshold, clear.TotalSettledMicroCents, clear.TotalGraceMicroCents);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown without the critical log, so a shutdown is not reported as
            // a settlement failure.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "CRITICAL: Daily interchange settlement failed for prior ops-day {Start:yyyy-MM-dd}", periodStart);
            throw; // Re-throw so the job records the failure.
        }
    }
}
