using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

/// <summary>One graph node's reconciled commodity balance.
/// The C2 sensor router (docs/design/rails_of_economy.md §6.5.3) computes this
/// from the most-recent C2 reading and emits it as a discrete C1 event so
/// blip/dashboard/SignalR consumers see the change without needing to poll the
/// graph node row. Supply and demand are per-commodity unit quantities;
/// negative demand means surplus (pressing the other way).</summary>
public sealed class LoadingPointStateEventPayload
{
    /// <summary>Graph node whose on-screen-graph PlacementState received the C2
    /// address this event was derived from. Not a LoadingPoint id — the
    /// states keyed here are just on-screen-graph nodes for routing purposes;
    /// LoadingPoints.GraphNodeId is the node-level projection of the same
    /// identifier.</summary>
    public Guid GraphNodeId { get; init; }
    /// <summary>
    /// Null when the node is not linked to an industry.
    /// </summary>
    public Guid? IndustryId { get; init; }
    /// <summary>
    /// Both maps are keyed by commodity id and start empty; a demand value below zero marks
    /// surplus.
    /// </summary>
    public Dictionary<Guid, decimal> Supply { get; init; } = new();
    public Dictionary<Guid, decimal> Demand { get; init; } = new();
}
