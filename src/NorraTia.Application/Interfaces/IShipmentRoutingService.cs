using System;
using System.Threading;
using System.Threading.Tasks;

namespace NorraTia.Application.Interfaces;

public interface IShipmentRoutingService
{
    /// <summary>
    /// Routes one layout for a single game date and era code.
    /// </summary>
    Task<ShipmentRoutingResult> RouteShipmentsForLayoutAsync(
        Guid layoutId,
        DateTime gameDate,
        string eraCode,
        CancellationToken ct = default);
}

/// <summary>
/// Counts of one layout's routing run; Guidance says what to declare when legs found no carrier.
/// </summary>
public sealed record ShipmentRoutingResult(
    Guid LayoutId,
    int ShipmentsRouted,
    int ShipmentLegsCreated,
    int PassengerTripsRouted,
    int PassengerLegsCreated,
    int LegsWithCarrier,
    int LegsUnassigned,
    int ShipmentsBridged,
    string? Guidance);
