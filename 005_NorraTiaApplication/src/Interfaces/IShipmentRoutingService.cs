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
