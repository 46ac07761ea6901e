/*
 * Interlocking contract scoped per layout: interlocks are registered against elements, elements
 * are locked singly, by approach or as part of a route, callers can ask permission before an
 * operation, ticks advance time-based unlocking, and subscribers get events through a disposable
 * handle.
 */
namespace NorraTia.Application.Interfaces;

public interface IInterlockingService
{
    // Interlock management
    InterlockDefinition RegisterInterlock(Guid layoutId, InterlockRegistration request);
    void UnregisterInterlock(Guid layoutId, Guid interlockId);
    IReadOnlyList<InterlockDefinition> GetInterlocks(Guid layoutId);
    IReadOnlyList<InterlockDefinition> GetInterlocksForElement(Guid layoutId, string elementId);

    // Locking
    InterlockResult LockElement(Guid layoutId, string elementId, LockRequest request);
    InterlockResult UnlockElement(Guid layoutId, string elementId, string? reason = null);
    bool IsLocked(Guid layoutId, string elementId);
    /// <summary>
    /// Returns the lock state of one element, while GetAllLockedElements returns every locked
    /// element of the layout.
    /// </summary>
    ElementLockState GetLockState(Guid layoutId, string elementId);
    IReadOnlyList<ElementLockState> GetAllLockedElements(Guid layoutId);

    // Permission checking (before performing an action)
    InterlockResult RequestPermission(Guid layoutId, string elementId, string operationType);

    // Approach locking (detection-based)
    void SetApproachLock(Guid layoutId, string elementId, Guid trainId, int timeLockSeconds = 120);
    /// <summary>
    /// Counterpart of SetApproachLock, which takes a train id and a time lock of 120 seconds by
    /// default.
    /// </summary>
    void ClearApproachLock(Guid layoutId, string elementId);
    bool IsApproachLocked(Guid layoutId, string elementId);

    // Route locking
    InterlockResult LockRoute(Guid layoutId, string routeId, IReadOnlyList<string> elementIds);
    InterlockResult ReleaseRoute(Guid layoutId, string routeId);
    /// <summary>
    /// Releases one element of a route, unlike ReleaseRoute, which takes only the route id.
    /// </summary>
    void ReleaseRouteElement(Guid layoutId, string routeId, string elementId);

    // Time-based unlocking
    void ProcessTick(Guid layoutId, TimeSpan elapsed);

    // Events
    IDisposable Subscribe(Guid layoutId, Action<InterlockEvent> callback);
}

