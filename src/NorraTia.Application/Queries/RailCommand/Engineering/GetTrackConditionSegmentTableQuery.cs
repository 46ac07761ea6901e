using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Engineering;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Engineering;

/// <summary>
/// Read-side aggregate for the Track Condition Segment table.
///
/// Returns every in-scope segment for the territory layout, with no top-N cap.
///
/// Optionally annotates each row with its TQI band when <see cref="EraCode"/> is
/// supplied; banding uses the era-scoped threshold lookup of
/// <see cref="IEngineeringThresholdResolver"/>.
/// </summary>
public record GetTrackConditionForTerritoryQuery : IQuery<Result<IReadOnlyList<TrackConditionSegmentDto>>>
{
    /// <summary>
    /// Rows are matched on this layout and the current tenant; an unknown layout gives an empty
    /// list.
    /// </summary>
    public Guid LayoutId { get; init; }

    /// <summary>
    /// Optional subset scope. Null or empty = whole territory.
    /// </summary>
    public IReadOnlyList<Guid> EdgeIds { get; init; }

    /// <summary>
    /// When provided, each row with a TQI score is annotated with its TQI band
    /// using the per-era threshold resolver.
    /// </summary>
    public string? EraCode { get; init; }
}

public class GetTrackConditionForTerritoryQueryHandler
    : IQueryHandler<GetTrackConditionForTerritoryQuery, Result<IReadOnlyList<TrackConditionSegmentDto>>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly IEngineeringThresholdResolver _resolver;

    public GetTrackConditionForTerritoryQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        IEngineeringThresholdResolver resolver)
    {
        _context = context;
        _tenantService = tenantService;
        _resolver = resolver;
    }

    public async Task<Result<IReadOnlyList<TrackConditionSegmentDto>>> HandleAsync(
        GetTrackConditionForTerritoryQuery query,
        CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.GetCurrentTenantId();
        // Missing tenant gives an empty success rather than an error, so callers cannot tell it
        // from a layout with no segments.
        if (organizationId == Guid.Empty)
        {
            return Result<IReadOnlyList<TrackConditionSegmentDto>>.Success(Array.Empty<TrackConditionSegmentDto>());
        }

        // Null here means the whole territory; a non-empty list becomes a set so duplicate ids
        // don't matter.
        var edgeIds = query.EdgeIds is { Count: > 0 } ? query.EdgeIds.ToHashSet() : null;

        var rows = await _context.TrackConditionSegments
            .AsNoTracking()
            .Where(s => s.OrganizationId == organizationId
                        && s.DeletedAt == null
                        && s.LayoutId == query.LayoutId
                        && (edgeIds == null || edgeIds.Contains(s.EdgeId)))
            .OrderBy(s => s.EdgeId)
            .Select(s => new TrackConditionSegmentDto
            {
                Id = s.Id,
                PublicId = s.PublicId,
                LayoutId = s.LayoutId,
                EdgeId = s.EdgeId,
                CrossEdgeId = s.CrossEdgeId,
                FraTrackClass = s.FraTrackClass,
                DefectCount = s.DefectCount,
                DefectiveTieCount = s.DefectiveTieCount,
                TotalTieCount = s.TotalTieCount,
                GeometryExceptionCount = s.GeometryExceptionCount,
                SegmentLengthFt = s.SegmentLengthFt,
                LastInspectedAt = s.LastInspectedAt,
                TqiScore = s.TqiScore,
                TieConditionIndexPct = s.TieConditionIndexPct,
                DefectDensity = s.DefectDensity,
                DerivedAt = s.DerivedAt
            })
            .ToListAsync(cancellationToken);

        // Optional banding annotation, applied only when an era is supplied.
        if (string.IsNullOrWhiteSpace(query.EraCode))
        {
            return Result<IReadOnlyList<TrackConditionSegmentDto>>.Success(rows);
        }

        // The band is looked up once per request, after the rows are loaded, and reused for every
        // row.
        var band = await _resolver.ResolveAsync(
            query.EraCode,
            Domain.Enums.RailCommand.EngineeringBandKind.Tqi,
            organizationId,
            cancellationToken);

        // An era with no TQI thresholds returns the rows unbanded rather than failing.
        if (band is null)
        {
            return Result<IReadOnlyList<TrackConditionSegmentDto>>.Success(rows);
        }

        // Rows without a TQI score keep their TqiBand unchanged; scored rows get a copy with the
        // band set.
        var annotated = rows
            .Select(r => r.TqiScore is { } v
                ? r with { TqiBand = _resolver.ClassifyBand(band, v) }
                : r)
            .ToList();

        return Result<IReadOnlyList<TrackConditionSegmentDto>>.Success(annotated);
    }
}
