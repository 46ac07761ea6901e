using NorraTia.Domain.Entities.Economy;

namespace NorraTia.Infrastructure.Services.Economy.Ingestion;

/// <summary>
/// Every list defaults to empty, never null, so consumers and TotalRows can count without null
/// checks.
/// </summary>
public sealed class EconomyDataBatch
{
    public EconomyDataBatch()
    {
    }

    /// <summary>
    /// A batch of derived trade arcs. The descriptor is the loader's own, which the runner reads
    /// from the loader; trade links and product flows have no table, so they are not kept.
    /// </summary>
    public EconomyDataBatch(EconomyDataSourceDescriptor descriptor, IReadOnlyList<EconomyTradeArc> tradeArcs,
        IReadOnlyList<EconomyTradeLink> tradeLinks, IReadOnlyList<EconomyProductFlow> productFlows)
    {
        TradeArcs = tradeArcs;
    }

    public IReadOnlyList<EconomyNode> Nodes { get; init; } = Array.Empty<EconomyNode>();

    public IReadOnlyList<EconomyEdge> Edges { get; init; } = Array.Empty<EconomyEdge>();

    public IReadOnlyList<EconomyIndustry> Industries { get; init; } = Array.Empty<EconomyIndustry>();

    public IReadOnlyList<Carrier> Carriers { get; init; } = Array.Empty<Carrier>();

    public IReadOnlyList<PopulationCenter> PopulationCenters { get; init; } = Array.Empty<PopulationCenter>();

    // Free-standing corporation records; empty unless a source emits them.
    public IReadOnlyList<Corporation> Corporations { get; init; } = Array.Empty<Corporation>();

    public IReadOnlyList<TransferArc> TransferArcs { get; init; } = Array.Empty<TransferArc>();

    public IReadOnlyList<IndustryCapability> IndustryCapabilities { get; init; } = Array.Empty<IndustryCapability>();

    public IReadOnlyList<EconomyTradeArc> TradeArcs { get; init; } = Array.Empty<EconomyTradeArc>();

    /// <summary>
    /// Nine separate row kinds are summed. A batch with 3 nodes and 2 edges and nothing else gives
    /// 5.
    /// </summary>
    public int TotalRows => Nodes.Count
        + Edges.Count
        + Industries.Count
        + Carriers.Count
        + PopulationCenters.Count
        + Corporations.Count
        + TransferArcs.Count
        + IndustryCapabilities.Count
        + TradeArcs.Count;
}
