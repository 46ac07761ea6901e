/*
 * Keeps in-memory interlocking state for each layout: registered interlock definitions, a list of
 * active locks for each element, and event subscribers, all keyed by layout Guid. An element
 * counts as locked while its lock list is non-empty, and RequestPermission grants or denies on
 * that basis. LockRoute first checks every element for another route's lock and then locks them
 * all, with both steps inside one shared monitor. ProcessTick, driven by the simulation tick,
 * counts down time-release locks and removes the expired ones. It then adds or removes conditional
 * locks according to the conditions engine. Lock and permission changes are pushed to the layout's
 * subscribers through NotifySubscribers.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;

namespace NorraTia.Infrastructure.Services.Simulation;

    public class InterlockingService : IInterlockingService
    {
        private readonly ILogger<InterlockingService> _logger;
        private readonly IConditionsEngine? _conditionsEngine;
        /// <summary>
        /// Keyed by layout Id, then by the definition's own Id.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<Guid, InterlockDefinition>> _interlocks = new();
        /// <summary>
        /// Keyed by layout Id, then by element id. Each inner List is not thread-safe, so every
        /// read or write locks on that list instance.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<string, List<ActiveLock>>> _locks = new();
        /// <summary>
        /// Each callback list is guarded by locking the list itself, both here and in the
        /// Unsubscriber's removal.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, List<Action<InterlockEvent>>> _subscribers = new();
        /// <summary>
        /// Serializes route checks and route locking so two routes cannot both claim an element.
        /// </summary>
        private readonly object _routeLock = new();

        /// <summary>
        /// When no conditions engine is given, EvaluateConditionalLocks returns at once, so
        /// conditional interlocks never produce locks.
        /// </summary>
        public InterlockingService(ILogger<InterlockingService> logger, IConditionsEngine? conditionsEngine = null)
        {
            _logger = logger;
            _conditionsEngine = conditionsEngine;
        }

        #region Interlock Registration

        /// <summary>
        /// Fills defaults before storing. A missing description becomes "Type: source → target", a
        /// missing time release becomes 0 and missing prior elements become an empty list. Storing
        /// through the indexer replaces any entry that has the same Id.
        /// </summary>
        public InterlockDefinition RegisterInterlock(Guid layoutId, InterlockRegistration request)
        {
            var interlock = new InterlockDefinition
            {
                Type = request.Type,
                SourceElementId = request.SourceElementId,
                TargetElementId = request.TargetElementId,
                Description = request.Description ?? $"{request.Type}: {request.SourceElementId} → {request.TargetElementId}",
                TimeReleaseDurationSeconds = request.TimeReleaseDurationSeconds ?? 0,
                Condition = request.Condition,
                RequiredPriorElements = request.RequiredPriorElements ?? []
            };

            // Creates the layout's dictionary on its first registration.
            var layoutInterlocks = _interlocks.GetOrAdd(layoutId, _ => new ConcurrentDictionary<Guid, InterlockDefinition>());
            layoutInterlocks[interlock.Id] = interlock;

            _logger.LogInformation("Registered interlock {Type}: {Source} → {Target}",
                interlock.Type, interlock.SourceElementId, interlock.TargetElementId);

            return interlock;
        }

        public void UnregisterInterlock(Guid layoutId, Guid interlockId)
        {
            // An unknown layout or interlock Id is ignored without error.
            if (_interlocks.TryGetValue(layoutId, out var layoutInterlocks))
            {
                layoutInterlocks.TryRemove(interlockId, out _);
            }
        }

        public IReadOnlyList<InterlockDefinition> GetInterlocks(Guid layoutId)
        {
            // Returns a copied list, so later registrations do not change what the caller holds.
            if (_interlocks.TryGetValue(layoutId, out var layoutInterlocks))
                return layoutInterlocks.Values.ToList();
            return Array.Empty<InterlockDefinition>();
        }

        public IReadOnlyList<InterlockDefinition> GetInterlocksForElement(Guid layoutId, string elementId)
        {
            // Matches either end of the interlock. An element that is the source of one definition
            // and the target of another appears in both results.
            return GetInterlocks(layoutId)
                .Where(i => i.SourceElementId == elementId || i.TargetElementId == elementId)
                .ToList();
        }

        #endregion

        #region Element Locking

        /// <summary>
        /// Locks stack rather than replace one another: each call appends one entry, even if an
        /// identical lock exists, and the result is always Allow. A null duration means the lock
        /// never expires through ProcessTick.
        /// </summary>
        public InterlockResult LockElement(Guid layoutId, string elementId, LockRequest request)
        {
            var elementLocks = GetElementLocks(layoutId, elementId);
            var lockEntry = new ActiveLock
            {
                Type = request.LockType,
                Reason = request.Reason,
                RouteId = request.RouteId,
                TrainId = request.TrainId,
                TimeReleaseRemaining = request.TimeReleaseDurationSeconds.HasValue
                    ? TimeSpan.FromSeconds(request.TimeReleaseDurationSeconds.Value)
                    : null
            };

            // The element's list is shared with other callers through GetElementLocks, so the
            // append is done under its monitor.
            lock (elementLocks) { elementLocks.Add(lockEntry); }
            // Notifying after the monitor is released keeps subscriber callbacks from running
            // while the element is held.
            NotifySubscribers(layoutId, new InterlockEvent
            {
                ElementId = elementId,
                EventType = InterlockEventType.Locked,
                LockType = request.LockType,
                Reason = request.Reason
            });

            _logger.LogDebug("Locked {ElementId} ({LockType}): {Reason}", elementId, request.LockType, request.Reason);
            return InterlockResult.Allow();
        }

        public InterlockResult UnlockElement(Guid layoutId, string elementId, string? reason = null)
        {
            // Clears every lock on the element, whatever its type, including route, approach and
            // conditional locks.
            var elementLocks = GetElementLocks(layoutId, elementId);
            bool hadLocks;
            lock (elementLocks) { hadLocks = elementLocks.Count > 0; elementLocks.Clear(); }

            // An Unlocked event is sent only when something was actually removed.
            if (hadLocks)
            {
                NotifySubscribers(layoutId, new InterlockEvent
                {
                    ElementId = elementId,
                    EventType = InterlockEventType.Unlocked,
                    Reason = reason
                });
            }

            return InterlockResult.Allow();
        }

        public bool IsLocked(Guid layoutId, string elementId)
        {
            // GetElementLocks creates an empty entry for an unknown element, so this query leaves
            // an empty list behind.
            var elementLocks = GetElementLocks(layoutId, elementId);
            lock (elementLocks) { return elementLocks.Count > 0; }
        }

        public ElementLockState GetLockState(Guid layoutId, string elementId)
        {
            var elementLocks = GetElementLocks(layoutId, elementId);
            List<ActiveLock> locks;
            // Copies the list so the returned state is a snapshot that is unaffected by later
            // locking.
            lock (elementLocks) { locks = elementLocks.ToList(); }

            return new ElementLockState
            {
                ElementId = elementId,
                IsLocked = locks.Count > 0,
                ActiveLocks = locks
            };
        }

        public IReadOnlyList<ElementLockState> GetAllLockedElements(Guid layoutId)
        {
            // Only elements that already have a list entry are examined. Entries whose lists are
            // empty are skipped.
            if (!_locks.TryGetValue(layoutId, out var layoutLocks))
                return Array.Empty<ElementLockState>();

            var result = new List<ElementLockState>();
            foreach (var (elementId, locks) in layoutLocks)
            {
                List<ActiveLock> copy;
                lock (locks) { copy = locks.ToList(); }
                // Elements unlocked earlier still have an empty list entry and are filtered out
                // here.
                if (copy.Count > 0)
                    result.Add(new ElementLockState { ElementId = elementId, IsLocked = true, ActiveLocks = copy });
            }
            return result;
        }

        #endregion

        #region Interlock Processing

        public InterlockResult RequestPermission(Guid layoutId, string elementId, string operationType)
        {
            var elementLocks = GetElementLocks(layoutId, elementId);
            List<ActiveLock> locks;
            lock (elementLocks) { locks = elementLocks.ToList(); }

            // With no active locks, permission is granted and a PermissionGranted event is raised.
            if (locks.Count == 0)
            {
                NotifySubscribers(layoutId, new InterlockEvent
                {
                    ElementId = elementId,
                    EventType = InterlockEventType.PermissionGranted
                });
                return InterlockResult.Allow();
            }

            // One blocker string per lock. For example, a Route lock with reason "Route R1" and an
            // Approach lock with no reason give "Route: Route R1; Approach: locked".
            var blockers = locks.Select(l => $"{l.Type}: {l.Reason ?? "locked"}").ToList();
            NotifySubscribers(layoutId, new InterlockEvent
            {
                ElementId = elementId,
                EventType = InterlockEventType.PermissionDenied,
                Reason = string.Join("; ", blockers)
            });

            return InterlockResult.Deny(
                $"Element {elementId} is locked ({locks.Count} active lock(s))",
                blockers);
        }

        public void SetApproachLock(Guid layoutId, string elementId, Guid trainId, int timeLockSeconds = 120)
        {
            // The lock carries a time release that defaults to 120 seconds, so ProcessTick drops
            // it once the summed elapsed time reaches that value. LockElement raises its own
            // Locked event before the ApproachLockSet event below.
            LockElement(layoutId, elementId, new LockRequest
            {
                LockType = Application.Interfaces.LockType.Approach,
                Reason = $"Approach lock: train {trainId}",
                TrainId = trainId,
                TimeReleaseDurationSeconds = timeLockSeconds
            });

            NotifySubscribers(layoutId, new InterlockEvent
            {
                ElementId = elementId,
                EventType = InterlockEventType.ApproachLockSet,
                LockType = Application.Interfaces.LockType.Approach,
                Reason = $"Train {trainId}, timeout {timeLockSeconds}s"
            });
        }

        public void ClearApproachLock(Guid layoutId, string elementId)
        {
            var elementLocks = GetElementLocks(layoutId, elementId);
            // Removes every approach lock on the element, whichever train set it. The event below
            // is sent whether or not anything was removed.
            lock (elementLocks) { elementLocks.RemoveAll(l => l.Type == Application.Interfaces.LockType.Approach); }

            NotifySubscribers(layoutId, new InterlockEvent
            {
                ElementId = elementId,
                EventType = InterlockEventType.ApproachLockCleared,
                LockType = Application.Interfaces.LockType.Approach
            });
        }

        public bool IsApproachLocked(Guid layoutId, string elementId)
        {
            var elementLocks = GetElementLocks(layoutId, elementId);
            // Only approach-type locks count; route or manual locks on the element do not.
            lock (elementLocks) { return elementLocks.Any(l => l.Type == Application.Interfaces.LockType.Approach); }
        }

        public InterlockResult LockRoute(Guid layoutId, string routeId, IReadOnlyList<string> elementIds)
        {
            // Holding the route monitor across both loops means no other LockRoute can take an
            // element between this route's checks and its locking.
            lock (_routeLock)
            {
            // First pass: only Route locks held by a different routeId block the request.
            // Approach, conditional and other lock types do not stop a route.
            foreach (var elementId in elementIds)
            {
                var existingLocks = GetElementLocks(layoutId, elementId);
                List<ActiveLock> existing;
                lock (existingLocks) { existing = existingLocks.ToList(); }
                var otherRouteLocks = existing.Where(l => l.Type == Application.Interfaces.LockType.Route && l.RouteId != routeId).ToList();

                if (otherRouteLocks.Count > 0)
                {
                    // Denies at the first conflicting element. Because locking only starts in the
                    // second loop, nothing has been locked yet when this returns.
                    return InterlockResult.Deny(
                        $"Element {elementId} already locked by route {otherRouteLocks[0].RouteId}",
                        otherRouteLocks.Select(c => $"Route {c.RouteId}").ToList());
                }
            }

            // Second pass, reached only when every element passed the check. Each element gets one
            // Route lock tagged with this routeId.
            foreach (var elementId in elementIds)
            {
                LockElement(layoutId, elementId, new LockRequest
                {
                    LockType = Application.Interfaces.LockType.Route,
                    RouteId = routeId,
                    Reason = $"Route {routeId}"
                });
            }
            }

            // Sent after the route monitor is released. An empty element list still yields "0
            // elements locked".
            NotifySubscribers(layoutId, new InterlockEvent
            {
                ElementId = routeId,
                EventType = InterlockEventType.RouteLocked,
                LockType = Application.Interfaces.LockType.Route,
                Reason = $"{elementIds.Count} elements locked"
            });

            return InterlockResult.Allow();
        }

        public InterlockResult ReleaseRoute(Guid layoutId, string routeId)
        {
            // An unknown layout returns Allow without an event.
            if (!_locks.TryGetValue(layoutId, out var layoutLocks))
                return InterlockResult.Allow();

            int released = 0;
            // Scans every element in the layout, because route membership is recorded only on the
            // individual locks. "released" counts removed entries, so a route locked twice on one
            // element counts twice.
            foreach (var (elementId, elementLocks) in layoutLocks)
            {
                lock (elementLocks)
                {
                    released += elementLocks.RemoveAll(l => l.Type == Application.Interfaces.LockType.Route && l.RouteId == routeId);
                }
            }

            NotifySubscribers(layoutId, new InterlockEvent
            {
                ElementId = routeId,
                EventType = InterlockEventType.RouteReleased,
                LockType = Application.Interfaces.LockType.Route,
                Reason = $"{released} locks released"
            });

            return InterlockResult.Allow();
        }

        public void ReleaseRouteElement(Guid layoutId, string routeId, string elementId)
        {
            // Drops this route's lock from a single element and leaves the rest of the route
            // locked. No event is raised.
            var elementLocks = GetElementLocks(layoutId, elementId);
            lock (elementLocks)
            {
                elementLocks.RemoveAll(l => l.Type == Application.Interfaces.LockType.Route && l.RouteId == routeId);
            }
        }

        #endregion

        #region Time-Release (called from simulation tick)

        /// <summary>
        /// Process time-release locks. Called from simulation tick.
        /// </summary>
        public void ProcessTick(Guid layoutId, TimeSpan elapsed)
        {
            // Each tick subtracts the elapsed time from every timed lock and removes those at or
            // below zero. For example, a 120 s lock with 0.5 s ticks is removed on the 240th tick.
            if (_locks.TryGetValue(layoutId, out var layoutLocks))
            {
                foreach (var (elementId, elementLocks) in layoutLocks)
                {
                    List<ActiveLock> expired;
                    lock (elementLocks)
                    {
                        foreach (var lockItem in elementLocks.Where(l => l.TimeReleaseRemaining.HasValue))
                        {
                            lockItem.TimeReleaseRemaining = lockItem.TimeReleaseRemaining!.Value - elapsed;
                        }
                        // The comparison uses "<=", so a lock that lands exactly on zero also
                        // expires.
                        expired = elementLocks.Where(l => l.TimeReleaseRemaining.HasValue && l.TimeReleaseRemaining.Value <= TimeSpan.Zero).ToList();
                        // Expired locks are collected before removal so the list is not modified
                        // while it is being enumerated.
                        foreach (var exp in expired) elementLocks.Remove(exp);
                    }

                    // Events are raised outside the element's monitor, one for each expired lock.
                    foreach (var expiredLock in expired)
                    {
                        NotifySubscribers(layoutId, new InterlockEvent
                        {
                            ElementId = elementId,
                            EventType = InterlockEventType.TimeReleaseExpired,
                            LockType = expiredLock.Type,
                            Reason = $"Time-release expired ({expiredLock.Reason})"
                        });
                    }
                }
            }

            // Evaluate conditional interlocks
            EvaluateConditionalLocks(layoutId);
        }

        #endregion

        #region Real-Time Updates

        public IDisposable Subscribe(Guid layoutId, Action<InterlockEvent> callback)
        {
            // One callback list is created per layout. The returned handle captures that same list
            // instance.
            var subs = _subscribers.GetOrAdd(layoutId, _ => []);
            lock (subs) { subs.Add(callback); }
            // Disposing removes the callback under the list's monitor. A second dispose finds
            // nothing to remove and has no effect.
            return new Unsubscriber(() => { lock (subs) { subs.Remove(callback); } });
        }

        #endregion

        #region Private Helpers

        /// <summary>
        /// Both GetOrAdd calls ensure every caller gets the same List instance for an element,
        /// which is what makes locking on that list coordinate access.
        /// </summary>
        private List<ActiveLock> GetElementLocks(Guid layoutId, string elementId)
        {
            var layoutLocks = _locks.GetOrAdd(layoutId, _ => new ConcurrentDictionary<string, List<ActiveLock>>());
            return layoutLocks.GetOrAdd(elementId, _ => new List<ActiveLock>());
        }

        /// <summary>
        /// Keeps exactly one conditional lock per definition in step with its condition on every
        /// tick. The lock is added when the condition becomes true and removed when it becomes
        /// false; in other cases nothing changes, so repeated ticks do not stack locks.
        /// </summary>
        private void EvaluateConditionalLocks(Guid layoutId)
        {
            if (_conditionsEngine == null) return;
            if (!_interlocks.TryGetValue(layoutId, out var layoutInterlocks)) return;

            foreach (var def in layoutInterlocks.Values.Where(d => d.Type == InterlockType.ConditionalLock && d.Condition != null))
            {
                // The engine is queried once per ConditionalLock definition on every tick.
                bool conditionMet = _conditionsEngine.EvaluateCondition(layoutId, def.Condition!);

                var elementLocks = GetElementLocks(layoutId, def.TargetElementId);
                lock (elementLocks)
                {
                    // A conditional lock is found by its reason text "Conditional: " plus the
                    // description. Two definitions with the same description on the same target
                    // therefore share one lock.
                    var existing = elementLocks.FirstOrDefault(l => l.Type == Application.Interfaces.LockType.Conditional && l.Reason == $"Conditional: {def.Description}");
                    if (conditionMet && existing is null)
                    {
                        elementLocks.Add(new ActiveLock
                        {
                            Type = Application.Interfaces.LockType.Conditional,
                            Reason = $"Conditional: {def.Description}"
                        });
                        NotifySubscribers(layoutId, new InterlockEvent
                        {
                            ElementId = def.TargetElementId,
                            EventType = InterlockEventType.Locked,
                            LockType = Application.Interfaces.LockType.Conditional,
                            Reason = def.Description
                        });
                    }
                    else if (!conditionMet && existing is not null)
                    {
                        // Only the matched conditional lock is removed. Other locks on the element
                        // stay.
                        elementLocks.Remove(existing);
                        NotifySubscribers(layoutId, new InterlockEvent
                        {
                            ElementId = def.TargetElementId,
                            EventType = InterlockEventType.Unlocked,
                            LockType = Application.Interfaces.LockType.Conditional,
                            Reason = $"Condition no longer met: {def.Description}"
                        });
                    }
                }
            }
        }

        private void NotifySubscribers(Guid layoutId, InterlockEvent evt)
        {
            // A layout with no subscribers raises nothing.
            if (!_subscribers.TryGetValue(layoutId, out var subs)) return;
            Action<InterlockEvent>[] snapshot;
            // Callbacks run from a copy, so a callback can subscribe or unsubscribe without
            // changing the list during the loop.
            lock (subs) { snapshot = subs.ToArray(); }
            foreach (var cb in snapshot)
            {
                // A throwing callback is logged, and the remaining callbacks and the calling
                // operation continue.
                try { cb(evt); }
                catch (Exception ex) { _logger.LogWarning(ex, "Interlock subscriber error"); }
            }
        }

        /// <summary>
        /// Runs the captured removal action when disposed.
        /// </summary>
        private class Unsubscriber : IDisposable
        {
            private readonly Action _onDispose;
            public Unsubscriber(Action onDispose) => _onDispose = onDispose;
            public void Dispose() => _onDispose();
        }

        #endregion
    }
