using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Engineering;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Engineering;

/// <summary>
/// Slow-order / TSR records around a territory layout's edges. <see cref="ActiveOnly"/> excludes
/// lifted/expired orders; set it false for the Engineering screen's history view.
/// </summary>
public record GetSlowOrdersForTerritoryQuery : IQuery<Result<IReadOnlyList<SlowOrderDto>>>
{
    /// <summary>The territory layout whose slow orders to list.</summary>
    public Guid LayoutId { get; init; }

    /// <summary>Optional edge-id filter (e.g. a selected subgroup overlay). None/empty = the whole layout.</summary>
    public IReadOnlyList<Guid>? EdgeIds { get; init; }

    /// <summary>True (default) returns only Active orders; false includes lifted/expired history.</summary>
    public bool ActiveOnly { get; init; } = true;
}
