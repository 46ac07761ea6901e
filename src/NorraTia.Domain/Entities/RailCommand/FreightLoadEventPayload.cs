using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

/// <summary>One freight car's load/unload result at a loading point: which car
/// moved, at which node and industry, how many units of which commodity changed
/// hands, and whether the transfer was a load (in) or an unload (out). The
/// car's own location row holds the authoritative within-car content; this
/// event additionally stamps the delta onto the car at the loading point, per
/// docs/design/rails_of_economy.md §6.5.4.</summary>
public sealed class FreightLoadEventPayload
{
    /// <summary>
    /// Quantity is a unit count and Loaded gives the direction: true for a load into the car, false
    /// for an unload.
    /// </summary>
    public Guid CarId { get; init; }
    /// <summary>
    /// CarCardId and IndustryId may be null; only the car, commodity and node ids are always
    /// expected.
    /// </summary>
    public Guid? CarCardId { get; init; }
    public Guid FreightTypeId { get; init; }
    public decimal Quantity { get; init; }
    public Guid GraphNodeId { get; init; }
    public Guid? IndustryId { get; init; }
    public bool Loaded { get; init; }
}
