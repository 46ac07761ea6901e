using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Economy;

/// <summary>
/// Shipment movements heading into the supplied layout.
/// </summary>
public record GetInboundShipmentsForLayoutQuery : IQuery<Result<IReadOnlyList<ShipmentLedgerDto>>>
{
    /// <summary>Layout the consignments are heading to.</summary>
    public Guid LayoutId { get; init; }

    /// <summary>Optional tenant scope; defaults to current tenant.</summary>
    public Guid? TenantId { get; init; }
}
