using Microsoft.EntityFrameworkCore;
using NorraTia.Application.CausalRules.Emission;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities.RailCommand.Engineering;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Infrastructure.Services.Engineering;

/// <summary>
/// Composite-score derivation over seeded
/// <c>EngineeringThresholdByEra</c> rows and the counts on
/// <see cref="TrackConditionSegment"/> (FraTrackClass +
/// GeometryExceptionCount + DefectiveTieCount + TotalTieCount + DefectCount +
/// TqiScore).
///
/// <para>
/// <b>Scoring (additive penalty model):</b>
/// </para>
/// <code>
/// score = 100
///        – (GeometryWeight × geomExcPerMile)
///        – (TieDefectWeight × tieDefectRatePct)
///        – (fraClass &lt; 3 ? FraClassPenalty : 0)
/// </code>
/// <para>
/// Clamped to [0, 100] and rounded to 2 dp. The class penalty is a one-way
/// additive (only applies when fraClass &lt; 3).
/// </para>
///
/// <para>
/// <b>Causal emission:</b> When a segment transitions from a non-Red
/// classification into Red, a track-condition-red causal event is emitted.
/// </para>
/// </summary>
public class TrackConditionDerivationService : ITrackConditionDerivationService
{
  /// <summary>One mile = 5,280 feet — used to normalize segment-level counts.</summary>
  private static readonly decimal FeetPerMile = 5280m;

  /// <summary>Classification band that triggers event emission.</summary>
  private const string RedBand = "Red";

  private readonly IApplicationDbContext _context;
  private readonly IEngineeringThresholdResolver _resolver;
  private readonly ICausalEventEmitter _causalEventEmitter;

  public TrackConditionDerivationService(
      IApplicationDbContext context,
      IEngineeringThresholdResolver resolver,
      ICausalEventEmitter causalEventEmitter)
  {
    _context = context;
    _resolver = resolver;
    _causalEventEmitter = causalEventEmitter;
  }

  public async Task<TrackConditionDerivationResult> DeriveForLayoutAsync(
      Guid layoutId,
      string eraCode,
      Guid? tenantId,
      CancellationToken ct = default)
  {
    // A null band (unknown era or no rows) still scores segments, but no segment can be classified
    // Red or emit an event.
    var tqiBand = await _resolver.ResolveAsync(eraCode, EngineeringBandKind.Tqi, tenantId, ct);

    // Read the era-tunable scoring weights from the resolved TQI band; fall
    // back to the defaults only if no band is resolved for this era.
    decimal geometryWeight = tqiBand?.GeometryWeight ?? 0.5m;
    decimal tieDefectWeight = tqiBand?.TieDefectWeight ?? 0.4m;
    decimal fraClassPenalty = tqiBand?.FraClassPenalty ?? 10m;

    var segments = await _context.TrackConditionSegments
        .Where(s => s.LayoutId == layoutId)
        .ToListAsync(ct);

    var derivedAt = DateTime.UtcNow;
    int updated = 0;

    // Track segments that just transitioned into Red so we can emit a causal
    // event per transition after the bulk DB write lands. Transitions back
    // out of Red are not emitted.
    var redTransitions = new List<(TrackConditionSegment Segment, decimal NewScore)>();

    foreach (var segment in segments)
    {
      ct.ThrowIfCancellationRequested();

      // The defective-tie percentage, e.g. 12 of 400 ties gives 3.00.
      decimal defectiveTiePct = segment.TotalTieCount > 0
          ? Math.Round((decimal)segment.DefectiveTieCount / segment.TotalTieCount * 100m, 2)
          : 0m;

      // A length of zero or less means "unknown"; the per-mile rates then fall back below.
      decimal segmentMiles = segment.SegmentLengthFt > 0
          ? segment.SegmentLengthFt / FeetPerMile
          : 0m;

      // Computed and stored, but not part of the score; 3 defects over 2,640 ft (0.5 mi) gives
      // 6.0000.
      decimal defectRatePerMile = segmentMiles > 0
          ? Math.Round(segment.DefectCount / segmentMiles, 4)
          : 0m;

      // Without a segment length the raw geometry exception count is used.
      decimal geomExcPerMile = segmentMiles > 0
          ? segment.GeometryExceptionCount / segmentMiles
          : segment.GeometryExceptionCount;

      // Clamp to [0.0, 100.0] before rounding to 2 dp. The class penalty is a
      // one-way additive that only applies when fraClass < 3.
      decimal fraClassRebasedPenalty = segment.FraTrackClass < 3 ? fraClassPenalty : 0m;
      // Worked example with default weights: 4 exceptions over 0.5 mi is 8/mi, ties 3 %, class 2,
      // so 100 − 4 − 1.2 − 10 = 84.80.
      decimal score = Math.Round(
          Math.Clamp(
              100m
              - (geometryWeight * geomExcPerMile)
              - (tieDefectWeight * defectiveTiePct)
              - fraClassRebasedPenalty,
              0m,
              100m),
          2);

      // Capture pre-update classification so the transition check uses the
      // bucket the segment was actually in coming into this derivation run.
      bool wasRed = tqiBand is not null
          && segment.TqiScore is not null
          && _resolver.ClassifyBand(tqiBand, segment.TqiScore.Value) == RedBand;

      segment.ApplyDerivedMetrics(score, defectiveTiePct, defectRatePerMile, derivedAt);
      updated++;

      if (tqiBand is not null
          && _resolver.ClassifyBand(tqiBand, score) == RedBand
          && !wasRed)
      {
        redTransitions.Add((segment, score));
      }
    }

    // Events are emitted only after the save, so a failed save raises before any event goes out.
    if (updated > 0)
      await _context.SaveChangesAsync(ct);

    // Emit one track-condition-red causal event per fresh-Red transition.
    // Emission is best-effort: a failure must not abort the derivation pass.
    foreach (var (segment, newScore) in redTransitions)
    {
      // Cancellation stops the remaining emissions, but the scores already saved stay committed.
      ct.ThrowIfCancellationRequested();
      try
      {
        await _causalEventEmitter.EmitTrackConditionRedAsync(segment, newScore, derivedAt, ct);
      }
      catch (OperationCanceledException)
      {
        // Cancellation is rethrown so the bare catch below does not swallow it.
        throw;
      }
      catch
      {
        // Best-effort emission; failures are ignored.
      }
    }

    // Every loaded segment is updated, so both counts are always equal.
    return new TrackConditionDerivationResult(segments.Count, updated);
  }
}
