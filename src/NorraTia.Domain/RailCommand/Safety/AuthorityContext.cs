/*
 * Answers whether a train holds authority for a block, using movement grants, active warrants and
 * dispatcher overrides captured when the context is built. A grant naming the block, or an active
 * warrant whose from or to block matches, counts as authority. Overrides are checked separately,
 * and GetAuthorityReference reports a grant before a warrant.
 */
namespace NorraTia.Domain.RailCommand.Safety;

public sealed class AuthorityContext
{
    private readonly IReadOnlyList<WarrantAuthority> _warrants;
    private readonly IReadOnlyList<DispatcherOverride> _overrides;
    private readonly IReadOnlyList<MovementGrant> _movementGrants;

    public AuthorityContext(
        IEnumerable<WarrantAuthority>? warrants = null,
        IEnumerable<DispatcherOverride>? dispatcherOverrides = null,
        IEnumerable<MovementGrant>? movementGrants = null)
    {
        // Null sources become empty lists, and ToList copies each sequence, so later changes to
        // the caller's collections don't reach this context.
        _warrants = (warrants ?? []).ToList();
        _overrides = (dispatcherOverrides ?? []).ToList();
        _movementGrants = (movementGrants ?? []).ToList();
    }

    public bool HasAuthorityForBlock(string trainName, Guid blockId)
    {
        return _movementGrants.Any(g =>
            g.TrainName == trainName && g.GrantedBlockIds.Contains(blockId))
            || _warrants.Any(w => w.IsActive && w.TrainName == trainName && (w.FromBlockId == blockId || w.ToBlockId == blockId));
    }

    public bool HasDispatcherOverride(string trainName, Guid blockId) =>
        _overrides.Any(o => o.TrainName == trainName && o.BlockId == blockId);

    public string? GetAuthorityReference(string trainName, Guid blockId)
    {
        var grant = _movementGrants.FirstOrDefault(g =>
            g.TrainName == trainName && g.GrantedBlockIds.Contains(blockId));

        if (grant is not null)
            return $"MovementAuthority {grant.AuthorityId:D}";

        var warrant = _warrants.FirstOrDefault(w =>
            w.IsActive && w.TrainName == trainName && (w.FromBlockId == blockId || w.ToBlockId == blockId));

        return warrant is not null ? $"Warrant #{warrant.WarrantNumber}" : null;
    }

    /// <summary>
    /// Returns a fresh empty context on each access, under which every check is false and no
    /// reference is found.
    /// </summary>
    public static AuthorityContext Empty => new();
}

public sealed record WarrantAuthority(
    string TrainName,
    Guid FromBlockId,
    Guid ToBlockId,
    bool IsActive,
    int WarrantNumber);

public sealed record DispatcherOverride(
    string TrainName,
    Guid BlockId,
    string Reason);

public sealed record MovementGrant(
    Guid AuthorityId,
    string TrainName,
    IReadOnlyCollection<Guid> GrantedBlockIds);
