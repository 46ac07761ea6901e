using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Engineering;
using NorraTia.SharedKernel;
using NorraTia.Domain.Enums.RailCommand;

#nullable enable

namespace NorraTia.Application.Queries.RailCommand.Engineering;

/// <summary>
/// Lists Maintenance-of-Way asset inventory for one subdivision layout, with an optional kind filter
/// and a below-reorder-only flag.
/// </summary>
public record GetMowAssetInventoryQuery : IQuery<Result<IReadOnlyList<MowAssetInventoryDto>>>
{
    /// <summary>
    /// Scopes the inventory to a single layout.
    /// </summary>
    public Guid LayoutId { get; init; }
    /// <summary>
    /// Null means every asset kind.
    /// </summary>
    public MowAssetKind? AssetKind { get; init; }
    /// <summary>
    /// When true, only items below their reorder level are requested; false applies no such limit.
    /// </summary>
    public bool BelowReorderOnly { get; init; }
}
