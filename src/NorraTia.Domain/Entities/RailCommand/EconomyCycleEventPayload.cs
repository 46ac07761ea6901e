using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

/// <summary>One cycle's manufacture + leak results for a layout tenant: the
/// per-chain <see cref="ManufacturingChainOutcome"/>s that ran this cycle plus
/// <see cref="CycleOrdinal"/> for client ordering of batched payloads. Produced
/// by the cycle runner handing its executed cycle to the layout's driver;
/// consumed by signalr/* hosted services that emit toasts/dashboard signals.
/// The authoritative commodity balances live in
/// <see cref="FreightLoadEventPayload"/> stamped on car locations and
/// <see cref="LoadingPointStateEventPayload"/> stamped on graph nodes; this
/// event is the cycle-summary view of the same delta and is satisfiable by
/// either replay (state reconciler emits one cycle per missing C2 row) or
/// driver-direct (future: cycle-by-cycle UI).</summary>
public sealed class EconomyCycleEventPayload
{
    /// <summary>
    /// Payload only; nothing here checks that LayoutId is set or that ordinals rise.
    /// </summary>
    public Guid LayoutId { get; init; }
    /// <summary>
    /// Clients sort batched payloads by this value, so it must grow between cycles of the same
    /// layout.
    /// </summary>
    public long CycleOrdinal { get; init; }
    /// <summary>
    /// Empty by default, never null, so a cycle with no chains serializes as an empty list.
    /// </summary>
    public List<ManufacturingChainOutcome> Outcomes { get; init; } = new();
}

/// <summary>One production chain's contribution to an
/// <see cref="EconomyCycleEventPayload"/>. <see cref="Consumed"/> /
/// <see cref="Produced"/> / <see cref="Shortfalls"/> are per-commodity unit
/// deltas — the input the C2 state writer feeds into the loading point's
/// stored supply/demand on the next cycle. <see cref="Shortfalls"/> is the
/// per-cycle "couldn't make X" record, NOT a debt — shortfall is emitted but
/// not persisted across cycles (classic Run 7/8 behavior; see
/// docs/design/rails_of_economy.md §6.5.1).</summary>
public sealed class ManufacturingChainOutcome
{
    public Guid ChainId { get; init; }
    public Guid GraphNodeId { get; init; }
    /// <summary>
    /// Chain result for one cycle; the dictionaries are keyed by commodity id and start empty.
    /// </summary>
    public bool Executed { get; init; }
    public Dictionary<Guid, decimal> Consumed { get; init; } = new();
    public Dictionary<Guid, decimal> Produced { get; init; } = new();
    /// <summary>
    /// Shortfalls hold only this cycle's missing amounts and are not summed into later cycles.
    /// </summary>
    public Dictionary<Guid, decimal> Shortfalls { get; init; } = new();
}
