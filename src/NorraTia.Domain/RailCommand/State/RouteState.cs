using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Domain.RailCommand.State;

/// <summary>
/// A set route and what it holds locked. Blocks are released one by one as the train passes;
/// when the last block goes, the route is released.
/// </summary>
public sealed class RouteState
{
    public Guid RouteId { get; }
    public RouteLockStatus Status { get; private set; }
    public bool IsActive => Status == RouteLockStatus.Active;

    private readonly List<Guid> _lockedTurnoutIds;
    private readonly List<Guid> _lockedBlockIds;
    public IReadOnlyList<Guid> LockedTurnoutIds => _lockedTurnoutIds;
    public IReadOnlyList<Guid> LockedBlockIds => _lockedBlockIds;

    private RouteState(Guid routeId, RouteLockStatus status, IEnumerable<Guid> lockedTurnoutIds, IEnumerable<Guid> lockedBlockIds)
    {
        RouteId = routeId;
        Status = status;
        _lockedTurnoutIds = lockedTurnoutIds.ToList();
        _lockedBlockIds = lockedBlockIds.ToList();
    }

    public static RouteState Create(Guid routeId, IReadOnlyList<Guid> lockedTurnoutIds, IReadOnlyList<Guid> lockedBlockIds) =>
        new(routeId, RouteLockStatus.Active, lockedTurnoutIds, lockedBlockIds);

    public static RouteState FromSnapshot(Guid routeId, bool isActive, IReadOnlyList<Guid> lockedTurnoutIds, IReadOnlyList<Guid> lockedBlockIds) =>
        new(routeId, isActive ? RouteLockStatus.Active : RouteLockStatus.Released, lockedTurnoutIds, lockedBlockIds);

    public void Release() => Status = RouteLockStatus.Released;

    public void Cancel() => Status = RouteLockStatus.Cancelled;

    /// <summary>
    /// Releases one block of an active route. Returns true when that released the route's last
    /// block, so the route itself is released and its turnouts may be unlocked.
    /// </summary>
    public bool ReleaseBlock(Guid blockId)
    {
        if (!IsActive || !_lockedBlockIds.Remove(blockId))
            return false;

        if (_lockedBlockIds.Count > 0)
            return false;

        Release();
        return true;
    }
}
