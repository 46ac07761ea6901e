/*
 * Rebuilds per-driver monthly usage rollups from raw event tables and upserts them through the EF
 * Core context. ExecuteAsync first checks the feature flag. It then loads every usage and
 * configuration key into memory to find the distinct tenant, driver and month combinations, and
 * for each one runs several queries that feed the calculator before updating or creating the
 * tracked rollup. All changes stay tracked until a single SaveChangesAsync after the loop, so a
 * run that is cancelled mid-loop saves none of them.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Telemetry;
using NorraTia.Domain.Entities.Telemetry;
using System.Globalization;

namespace NorraTia.Application.Jobs;

/// <summary>
/// Daily scheduled job that recomputes the <see cref="DriverUsageMonthly"/> rollups (the
/// royalty basis). JobName <c>driver-usage-monthly-recalc</c> runs daily at 01:00 UTC.
///
/// 1. Feature-flag gate: no-ops when <c>DriverUsageTelemetry</c> is off.
/// 2. Discover distinct (TenantId, DriverId, YearMonth) triples from usage + configuration events.
/// 3. For each triple, load the usage events of that calendar month, sum their minutes and connects,
///    sum DriverMessageCounter.Count over those events, hand the inputs to the pure calculator, and
///    upsert the DriverUsageMonthly row.
///
/// Every run recomputes from source, so re-running the job rewrites the same values.
/// </summary>
public sealed class DriverUsageMonthlyRecalcJob : IScheduledJob
{
    private readonly IApplicationDbContext _context;
    private readonly IFeatureFlagService _featureFlags;
    private readonly IJobOutputSink _output;
    private readonly ILogger<DriverUsageMonthlyRecalcJob> _logger;

    public DriverUsageMonthlyRecalcJob(
        IApplicationDbContext context,
        IFeatureFlagService featureFlags,
        IJobOutputSink output,
        ILogger<DriverUsageMonthlyRecalcJob> logger)
    {
        _context = context;
        _featureFlags = featureFlags;
        _output = output;
        _logger = logger;
    }

    public string JobName => "driver-usage-monthly-recalc";

    public string CronExpression => "0 1 * * *";

    public TimeSpan? Interval => null;

    public TimeSpan ExpectedDuration => TimeSpan.FromMinutes(10);

    public bool RunOnAllInstances => false;

    public bool IsEnabled => true;

    public string? Description => "Recompute DriverUsageMonthly rollups (REQ-PL-0023 royalty basis) from driver-usage + configuration events.";

    public async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        // When the flag is off the run returns early but still sets output, so a skipped run can
        // be told apart from one that found no events.
        if (!await _featureFlags.IsEnabledAsync("DriverUsageTelemetry", cancellationToken))
        {
            _logger.LogInformation("DriverUsageMonthlyRecalcJob skipped: {Flag} is OFF.", "DriverUsageTelemetry");
            _output.SetOutput("skipped — DriverUsageTelemetry flag OFF");
            return;
        }

        // Both key lists are loaded whole and the month key is formatted in memory, so this work
        // grows with the total event count, not just with recent months.
        var usageKeys = await _context.Set<DriverUsageEvent>()
            .Select(e => new { e.TenantId, e.DriverId, Stamp = e.PeriodStart })
            .ToListAsync(cancellationToken);
        var configKeys = await _context.Set<DriverConfigurationEvent>()
            .Select(e => new { e.TenantId, e.DriverId, Stamp = e.EffectiveAt })
            .ToListAsync(cancellationToken);

        // Distinct compares tuples member by member, so two usage events and one configuration
        // event for the same driver in the same month collapse to one triple.
        var triples = usageKeys
            .Select(k => (k.TenantId, k.DriverId, Stamp: k.Stamp.ToString("yyyy-MM", CultureInfo.InvariantCulture)))
            .Concat(configKeys.Select(k => (k.TenantId, k.DriverId, Stamp: k.Stamp.ToString("yyyy-MM", CultureInfo.InvariantCulture))))
            .Distinct()
            .ToList();

        var processed = 0;
        foreach (var triple in triples)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var (tenantId, driverId, yearMonth) = triple;
            var (monthStart, monthEnd) = DriverUsageMonthlyCalculator.ParseMonth(yearMonth);

            // PeriodStart >= monthStart and < monthEnd is a half-open window, so an event starting
            // exactly at monthEnd belongs to the next month.
            var eventIds = await _context.Set<DriverUsageEvent>()
                .Where(e => e.TenantId == tenantId && e.DriverId == driverId && e.PeriodStart >= monthStart && e.PeriodStart < monthEnd)
                .Select(e => new { e.EventId, e.MinutesConnected, e.ConnectCount })
                .ToListAsync(cancellationToken);

            var ids = eventIds.Select(u => u.EventId).ToList();
            // For events with 30 and 45 minutes and 1 and 2 connects, totalMinutes is 75 and
            // totalConnects is 3.
            var totalMinutes = eventIds.Sum(u => u.MinutesConnected);
            var totalConnects = eventIds.Sum(u => u.ConnectCount);

            // With no usage events the counter query is skipped and the message count is 0; the
            // cast to long makes the sum accumulate as long.
            var messageCount = ids.Count == 0
                ? 0L
                : await _context.Set<DriverMessageCounter>()
                    .Where(c => ids.Contains(c.EventId))
                    .SumAsync(c => (long)c.Count, cancellationToken);

            // There is no lower bound here: every configuration event before monthEnd, including
            // those from earlier months, is passed to the calculator.
            var configEvents = await _context.Set<DriverConfigurationEvent>()
                .Where(e => e.TenantId == tenantId && e.DriverId == driverId && e.EffectiveAt < monthEnd)
                .Select(e => new { e.EffectiveAt, e.EventKind })
                .ToListAsync(cancellationToken);

            var computed = DriverUsageMonthlyCalculator.Compute(
                yearMonth,
                usageEventCount: eventIds.Count,
                totalConnectCount: totalConnects,
                totalMessages: messageCount,
                totalMinutes: totalMinutes,
                configEvents: configEvents.Select(c => (c.EffectiveAt, c.EventKind)).ToList());

            // The lookup queries the database, not rows added earlier in this run; that is enough
            // because triples are distinct, so each key is created at most once per run.
            var existing = await _context.Set<DriverUsageMonthly>()
                .FirstOrDefaultAsync(m => m.TenantId == tenantId && m.DriverId == driverId && m.YearMonth == yearMonth, cancellationToken);

            if (existing is null)
            {
                existing = DriverUsageMonthly.Create(tenantId, driverId, yearMonth);
                _context.Set<DriverUsageMonthly>().Add(existing);
            }

            // The event count and connect total reach the row only through the calculator's flags,
            // since neither is passed here directly.
            existing.Recompute(
                computed.WasConfigured,
                computed.WasUsed,
                computed.TotalMessages,
                computed.TotalMinutes);

            // Reaches triples.Count when the loop completes, because cancellation throws out of
            // the loop instead of breaking.
            processed++;
        }

        await _context.SaveChangesAsync(cancellationToken);

        // Counts tenants with any event, including tenants whose rollups show no usage.
        var tenants = triples.Select(t => t.TenantId).Distinct().Count();
        var summary = $"Recomputed {processed} monthly rollup(s) across {tenants} tenant(s).";
        _logger.LogInformation("DriverUsageMonthlyRecalcJob: {Summary}", summary);
        _output.SetOutput(summary);
    }
}
