using System;
using System.Collections.Generic;
using NorraTia.Domain.Topology;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Result of a device-triggered <c>FreightMode=Materialized</c> run.
/// </summary>
/// <param name="LayoutId">The layout scope this run loaded into.</param>
/// <param name="ShipmentsCreated">Freight shipments created from the matched traffic.</param>
/// <param name="TotalCars">Rail car rows attached across the new shipments.</param>
/// <param name="TotalTonnes">Total tonnage across the new shipments.</param>
/// <param name="SoftCapped">True when the per-pass cap was reached and more freight remains.</param>
/// <param name="Guidance">Operator-facing summary, including any guidance when no freight is configured.</param>
public sealed record FreightMaterializationResult(
    Guid LayoutId,
    int ShipmentsCreated,
    int TotalCars,
    decimal TotalTonnes,
    bool SoftCapped,
    string Guidance);

/// <summary>
/// Result of a device-triggered <c>PassengerMode=Materialized</c> run.
/// </summary>
/// <param name="LayoutId">The layout scope this run loaded into.</param>
/// <param name="TripsCreated">Passenger trips created from the matched traffic.</param>
/// <param name="TotalRiders">Estimated riders across every new trip.</param>
/// <param name="SoftCapped">True when the per-pass cap was reached and more trips remain.</param>
/// <param name="Guidance">Operator-facing summary.</param>
public sealed record PassengerMaterializationResult(
    Guid LayoutId,
    int TripsCreated,
    int TotalRiders,
    bool SoftCapped,
    string Guidance);

/// <summary>
/// A derived, non-persisted railroad graph loaded from a layout.
/// <see cref="Graph"/> is the navigable <see cref="TrackGraph"/>
/// used for routing; <see cref="LiveNodes"/>/<see cref="LiveEdges"/> mirror the persisted
/// graph rows; <see cref="CellToNode"/> maps grid cells to their node
/// (<c>null</c> where there is none).
/// </summary>
public sealed record DerivedGraphSnapshot(
    TrackGraph Graph,
    IReadOnlyList<Domain.Entities.RailCommand.LayoutGraphNode> LiveNodes,
    IReadOnlyList<Domain.Entities.RailCommand.LayoutGraphEdge> LiveEdges,
    IReadOnlyDictionary<Guid, Guid?> CellToNode);
