/*
 * Reports one routing run for a layout as counts of routed shipments and passenger trips, legs
 * created, legs with and without a carrier, and bridged shipments, plus guidance text.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;

namespace NorraTia.Application.Features.OperationsGaming.Commands.RouteShipmentsForLayout;

public sealed record RouteShipmentsForLayoutResult(
    Guid LayoutId,
    int ShipmentsRouted,
    int ShipmentLegsCreated,
    int PassengerTripsRouted,
    int PassengerLegsCreated,
    int LegsWithCarrier,
    int LegsUnassigned,
    int ShipmentsBridged,
    string Guidance);
