using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Jobs;

/// <summary>
/// The daily engine run that keeps <c>TrackConditionAssessment</c> current. Runs
/// <see cref="ITrackConditionDerivationService"/> over every non-deleted layout.
///
/// <para><b>Feature-flagged.</b> The feature-flag check is the FIRST thing the
/// job does, so with the flag OFF it is a complete no-op — it never resolves a
/// <see cref="NorraTia.Domain.Enums.RailroadEra"/>, never reads a single asset,
/// and never writes a row.</para>
///
/// <para><b>Era source.</b> The job uses the LAYOUT's <c>PrimaryEra</c> for the
/// era. A layout with no <c>PrimaryEra</c> is derived with the
/// <see cref="RailroadEra.Unknown"/> era.</para>
///
/// <para><b>Org scoping.</b> Each layout is derived with its owning
/// <c>OrganizationId</c>, so tenancy holds without the global filters
/// (<c>IgnoreQueryFilters</c>).</para>
/// </summary>
public class DailyTrackConditionDerivationJob : IScheduledJob
{
    private readonly IApplicationDbContext _context;
    private readonly ITrackConditionDerivationService _derivation;
    private readonly IFeatureFlagService _featureFlags;
    private readonly ILogger<DailyTrackConditionDerivationJob> _logger;

    public DailyTrackConditionDerivationJob(
        IApplicationDbContext context,
        ITrackConditionDerivationService derivation,
        IFeatureFlagService featureFlags,
        ILogger<DailyTrackConditionDerivationJob> logger)
    {
        _context = context;
        _derivation = derivation;
        _featureFlags = featureFlags;
        _logger = logger;
    }

    public string JobName => "daily-track-condition-derivation";
    public string CronExpression => "0 0 * * *"; // daily at midnight
    public TimeSpan? Interval => null;
    public TimeSpan ExpectedDuration => TimeSpan.FromMinutes(5);
    public bool IsEnabled => true;
    public string Description => "W6 S9 Half A: daily VP-Engineering track-condition derivation (TQI/TCI/defect-density) over every layout (feature-flagged OFF).";

    public async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        // Operator gate — checked FIRST. Flag OFF ⇒ no-op: no era
        // resolution, no asset read, no write. Master-tenant knob suffices (a job
        // has no org context).
        if (!await _featureFlags.IsEnabledAsync(
                "TrackConditionDerivation", cancellationToken))
        {
            _logger.LogInformation(
                "Daily track-condition derivation skipped — {Flag} is OFF.",
                "TrackConditionDerivation");
            return;
        }

        _logger.LogInformation("=== DAILY TRACK-CONDITION DERIVATION ===");

        try
        {
            // Every non-deleted layout, with its primary era + owning org.
            var layouts = await _context.Layouts
                .IgnoreQueryFilters()
                .Where(l => l.DeletedAt == null)
                .Select(l => new { l.Id, l.OrganizationId, l.PrimaryEra })
                .ToListAsync(cancellationToken);

            // Counters stay local to one run, so the summary log covers this execution only.
            int layoutsTouched = 0;
            int segmentsUpdated = 0;
            // Layouts are derived one at a time, each awaited before the next, so a failure on one
            // layout ends the run and the remaining layouts go underived until the next run.
            foreach (var l in layouts)
            {
                // Checked between layouts, so cancellation never interrupts the loop body
                // mid-layout. Layouts already derived keep their results.
                cancellationToken.ThrowIfCancellationRequested();

                // PrimaryEra not yet stamped → fall back to the Unknown era.
                var era = (l.PrimaryEra ?? RailroadEra.Unknown).ToString();

                // The era is passed as the enum's name string, and the org comes from the layout
                // row itself, because the query ignored the global filters.
                var result = await _derivation.DeriveForLayoutAsync(
                    l.Id, era, l.OrganizationId, cancellationToken);

                // A layout counts as touched only when at least one segment changed. For example,
                // results of 4, 0 and 2 segments give 2 layouts touched and 6 segments updated.
                if (result.SegmentsUpdated > 0) layoutsTouched++;
                segmentsUpdated += result.SegmentsUpdated;
            }

            _logger.LogInformation(
                "Track-condition derivation: {Layouts} layouts touched, {Segments} segments updated.",
                layoutsTouched, segmentsUpdated);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is excluded by the filter above, so only genuine failures are logged as
            // critical. The exception is rethrown so the scheduler sees the failure.
            _logger.LogError(ex, "CRITICAL: Daily track-condition derivation failed.");
            throw;
        }
    }
}
