namespace NorraTia.Application.Services.RailCommand.Manufacturing;

/// <summary>
/// Resolves an on-graph industry node to its backing Economy <c>Industry</c> row.
/// Returns null when the node isn't an industry node or its binding is unconfigured.
/// </summary>
public interface IIndustryNodeResolver
{
    /// <summary>
    /// Null covers two cases: the node is not an industry node, or its binding is not configured.
    /// </summary>
    Task<Guid?> ResolveEconomyIndustryIdAsync(Guid graphNodeId, CancellationToken cancellationToken = default);
}

/// <summary>
/// Runs one manufacturing cycle of an organization's industries on a layout.
/// </summary>
public interface IManufacturingExecutionService
{
    /// <summary>
    /// Buys one cycle's worth of inputs, schedules process time, and (on completion)
    /// credits the produced output into inventory.
    /// </summary>
    Task<ManufacturingCycleResult> ExecuteCycleAsync(Guid layoutId, Guid organizationId, long cycleOrdinal, CancellationToken cancellationToken = default);
}
