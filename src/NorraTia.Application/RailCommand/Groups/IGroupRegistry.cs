using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Application.RailCommand.Groups;

/// <summary>
/// Read-side registry queries over the Group / GroupMember layer: enumerate
/// the groups (and their members) materialized on a layout, and resolve the
/// group an asset currently belongs to. Write-side materialization lives on
/// each metadata service; this interface is query-only so consumers (the
/// middleware overlay, the explorer, the bridge) don't have to know the
/// per-subtype metadata shapes.
/// </summary>
public interface IGroupRegistry
{
    /// <summary>
    /// Returns every group materialized on the layout; an empty list means there are none.
    /// </summary>
    Task<IReadOnlyList<Group>> GetByLayoutAsync(Guid layoutId, CancellationToken ct = default);

    /// <summary>
    /// Returns the groups placed on one block.
    /// </summary>
    Task<IReadOnlyList<Group>> GetByBlockAsync(Guid blockId, CancellationToken ct = default);

    /// <summary>
    /// Null when the asset belongs to no group at the moment.
    /// </summary>
    Task<Group?> GetByAssetAsync(Guid assetId, CancellationToken ct = default);

    /// <summary>
    /// Returns the members of a single group.
    /// </summary>
    Task<IReadOnlyList<GroupMember>> GetMembersAsync(Guid groupId, CancellationToken ct = default);

    /// <summary>
    /// Ids of groups on the block that overlap the candidate placement,
    /// optionally excluding one group.
    /// </summary>
    Task<IReadOnlyList<Guid>> FindOverlapsAsync(
        Guid blockId,
        BlockEnd candidateEnd,
        decimal candidateOffset,
        decimal candidateLengthFraction,
        Guid? excludeGroupId = null,
        CancellationToken ct = default);
}
