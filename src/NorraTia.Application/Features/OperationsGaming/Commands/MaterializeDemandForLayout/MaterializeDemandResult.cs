/*
 * Outcome of one demand materialization: the layout tier and monthly car ceiling, freight and
 * passenger totals, a flag set if either side was soft-capped, and combined guidance text.
 */
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Features.OperationsGaming.Commands.MaterializeDemandForLayout;

public sealed record MaterializeDemandResult(
    Guid LayoutId,
    NodeTier Tier,
    int MonthlyCeilingCars,
    int FreightShipmentsCreated,
    int FreightTotalCars,
    decimal FreightTotalTonnes,
    int PassengerTripsCreated,
    int PassengerTotalRiders,
    bool SoftCapped,
    string Guidance);
