/*
 * Loads every non-deleted track-condition segment of one layout for the current tenant, ordered by
 * edge, as untracked DTOs. When an era code is given, each row that has a TQI score is also tagged
 * with its TQI band. HandleAsync runs the query first and then hands the rows to
 * ClassifyTqiBandsAsync. That method resolves the era's TQI thresholds once and classifies each
 * row against them. A missing tenant gives an empty success; a blank era, or an era with no
 * thresholds, returns the rows unbanded.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Engineering;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Engineering;

public record GetTrackConditionSegmentsQuery : IQuery<Result<IReadOnlyList<TrackConditionSegmentDto>>>
{
    public Guid LayoutId { get; init; }
    /// <summary>
    /// Null or whitespace skips TQI banding entirely.
    /// </summary>
    public string? EraCode { get; init; }
}

public class GetTrackConditionSegmentsQueryHandler : IQueryHandler<GetTrackConditionSegmentsQuery, Result<IReadOnlyList<TrackConditionSegmentDto>>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    /// <summary>
    /// Used in two steps: ResolveAsync fetches the thresholds for an era, then ClassifyBand maps
    /// one score onto them.
    /// </summary>
    private readonly IEngineeringThresholdResolver _resolver;

    public GetTrackConditionSegmentsQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        IEngineeringThresholdResolver resolver)
    {
        _context = context;
        _tenantService = tenantService;
        _resolver = resolver;
    }

    public async Task<Result<IReadOnlyList<TrackConditionSegmentDto>>> HandleAsync(
        GetTrackConditionSegmentsQuery query,
        CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.GetCurrentTenantId();
        // With no tenant, the handler returns an empty success and never queries the database or
        // the resolver.
        if (organizationId == Guid.Empty)
        {
            return Result<IReadOnlyList<TrackConditionSegmentDto>>.Success(Array.Empty<TrackConditionSegmentDto>());
        }

        // This handler has no edge filter, so the whole layout is returned. Ordering by EdgeId
        // keeps the rows in a stable order between calls.
        var rows = await _context.TrackConditionSegments
            .AsNoTracking()
            .Where(s => s.OrganizationId == organizationId
                        && s.DeletedAt == null
                        && s.LayoutId == query.LayoutId)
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

        // Banding runs only after the rows are loaded. It can return the same list unchanged or a
        // new annotated list.
        return Result<IReadOnlyList<TrackConditionSegmentDto>>.Success(await ClassifyTqiBandsAsync(rows, query.EraCode, organizationId, cancellationToken));
    }

    private async Task<IReadOnlyList<TrackConditionSegmentDto>> ClassifyTqiBandsAsync(
        IReadOnlyList<TrackConditionSegmentDto> rows,
        string? eraCode,
        Guid tenantId,
        CancellationToken ct)
    {
        // A blank era returns the loaded list as is, with no resolver call.
        if (string.IsNullOrWhiteSpace(eraCode))
        {
            return rows;
        }

        // Thresholds are resolved once per request, not per row, and the tenant id is passed to
        // the resolver with the era.
        var band = await _resolver.ResolveAsync(
            eraCode,
            Domain.Enums.RailCommand.EngineeringBandKind.Tqi,
            tenantId,
            ct);
        // If the era has no TQI thresholds, the rows are still returned, just without bands,
        // rather than as a failure.
        if (band is null)
        {
            return rows;
        }

        // Each scored row is copied with TqiBand set, and rows with a null TqiScore pass through
        // unchanged. For example, scores [3.2, null] give one banded copy and one untouched row.
        return rows
            .Select(r => r.TqiScore is { } v
                ? r with { TqiBand = _resolver.ClassifyBand(band, v) }
                : r)
            .ToList();
    }
}
