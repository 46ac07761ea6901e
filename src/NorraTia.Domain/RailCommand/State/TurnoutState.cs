using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Domain.RailCommand.State;

public sealed class TurnoutState
{
    public TurnoutPosition Position { get; private set; }
    public bool IsLocked { get; private set; }
    public Guid? LockedByRouteId { get; private set; }

    /// <summary>Train an approach lock holds the turnout for; null when there is no lock.</summary>
    public Guid? ApproachLockTrainId { get; private set; }
    public DateTime? ApproachLockExpiresAtUtc { get; private set; }
    public bool IsApproachLocked => ApproachLockTrainId is not null;

    private TurnoutState(TurnoutPosition position) => Position = position;

    /// <summary>
    /// A new turnout starts unlocked.
    /// </summary>
    public static TurnoutState Create(TurnoutPosition position) => new(position);

    public static TurnoutState FromSnapshot(TurnoutPosition position, bool isLocked, Guid? lockedByRouteId) =>
        new(position) { IsLocked = isLocked, LockedByRouteId = lockedByRouteId };

    public void SetPosition(TurnoutPosition position) => Position = position;

    public void Lock(Guid routeId)
    {
        IsLocked = true;
        LockedByRouteId = routeId;
    }

    public void Unlock()
    {
        IsLocked = false;
        LockedByRouteId = null;
    }

    public void SetApproachLock(Guid trainId, int timeoutSeconds)
    {
        ApproachLockTrainId = trainId;
        ApproachLockExpiresAtUtc = DateTime.UtcNow.AddSeconds(timeoutSeconds);
    }

    public void ClearApproachLock()
    {
        ApproachLockTrainId = null;
        ApproachLockExpiresAtUtc = null;
    }

    /// <summary>
    /// Clears an approach lock whose expiry is at or before <paramref name="nowUtc"/>; returns
    /// true when it did.
    /// </summary>
    public bool TryExpireApproachLock(DateTime nowUtc)
    {
        if (!IsApproachLocked || ApproachLockExpiresAtUtc > nowUtc)
            return false;

        ClearApproachLock();
        return true;
    }
}
