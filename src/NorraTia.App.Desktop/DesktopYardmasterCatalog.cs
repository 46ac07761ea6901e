/*
 * Builds the yardmaster's yard snapshot by sending read queries through the dispatcher and mapping
 * each result with YardmasterMapper. The overview query runs first and gates the rest: if it fails
 * or returns no value, the whole snapshot is NoYard and no further query is sent. The four
 * follow-up queries run one after another, and a failed or empty one only empties its own section
 * instead of failing the snapshot. Track detail is a separate single query.
 */
using NorraTia.App.Services;
using NorraTia.Application.Common;
using NorraTia.Application.Queries.RailCommand.Roles.Yardmaster;

namespace NorraTia.App.Desktop.Hosting;

/// <summary>
/// Desktop implementation of <see cref="IYardmasterCatalog"/> that sources data
/// directly from the Application handlers via platform-neutral dispatcher ports.
/// No EF Core type is introduced.
/// </summary>
internal sealed class DesktopYardmasterCatalog : IYardmasterCatalog
{
    private readonly NorraTia.Application.Common.IDispatcher _dispatcher;

    public DesktopYardmasterCatalog(NorraTia.Application.Common.IDispatcher dispatcher)
    {
        _dispatcher = dispatcher;
    }

    /// <inheritdoc />
    public async Task<YardSnapshot> GetYardAsync(
        Guid layoutId,
        Guid? yardLocationId = null,
        CancellationToken cancellationToken = default)
    {
        // The yardLocationId argument may be null; later yard-scoped queries use the overview's
        // YardLocationId rather than this argument.
        var overviewResult = await _dispatcher
            .QueryAsync(new GetYardOverviewQuery { LayoutId = layoutId, YardLocationId = yardLocationId }, cancellationToken);

        if (!overviewResult.IsSuccess || overviewResult.Value is null)
            return YardSnapshot.NoYard();

        var overview = overviewResult.Value;

        // Occupancy is keyed only by the yard location that the overview resolved, not by layout.
        var occupancyResult = await _dispatcher
            .QueryAsync(new GetYardTrackOccupancyQuery { YardLocationId = overview.YardLocationId }, cancellationToken);

        // Inventory and classification are filtered by layoutId alone, with no yard location.
        var inventoryResult = await _dispatcher
            .QueryAsync(new GetYardCarInventoryQuery { LayoutId = layoutId }, cancellationToken);

        var classificationResult = await _dispatcher
            .QueryAsync(new GetYardClassificationWorkQuery { LayoutId = layoutId }, cancellationToken);

        // Inbound/outbound needs both ids, and its fallback below also reuses the overview's yard
        // location.
        var arrivalDepartureResult = await _dispatcher
            .QueryAsync(new GetYardInboundOutboundQuery { LayoutId = layoutId, YardLocationId = overview.YardLocationId }, cancellationToken);

        // Each section falls back independently: an empty array for lists, or an empty
        // inbound/outbound value for the resolved yard.
        return new YardSnapshot(
            Overview: YardmasterMapper.ToOverview(overview),
            Occupancy: occupancyResult.IsSuccess && occupancyResult.Value is not null
                ? YardmasterMapper.ToOccupancy(occupancyResult.Value)
                : Array.Empty<YardTrackOccupancy>(),
            Inventory: inventoryResult.IsSuccess && inventoryResult.Value is not null
                ? YardmasterMapper.ToCars(inventoryResult.Value)
                : Array.Empty<YardCar>(),
            Classification: classificationResult.IsSuccess && classificationResult.Value is not null
                ? YardmasterMapper.ToClassification(classificationResult.Value)
                : Array.Empty<YardClassificationCut>(),
            ArrivalDeparture: arrivalDepartureResult.IsSuccess && arrivalDepartureResult.Value is not null
                ? YardmasterMapper.ToArrivalDeparture(arrivalDepartureResult.Value)
                : YardInboundOutbound.Empty(overview.YardLocationId));
    }

    /// <inheritdoc />
    public async Task<YardTrackDetail?> GetTrackDetailAsync(
        Guid layoutId,
        Guid trackId,
        CancellationToken cancellationToken = default)
    {
        var result = await _dispatcher
            .QueryAsync(new GetYardTrackDetailQuery { LayoutId = layoutId, TrackId = trackId }, cancellationToken);

        // A failed query and a missing value both come back as null, so callers cannot tell them
        // apart.
        return result.IsSuccess && result.Value is not null
            ? YardmasterMapper.ToTrackDetail(result.Value)
            : null;
    }
}
