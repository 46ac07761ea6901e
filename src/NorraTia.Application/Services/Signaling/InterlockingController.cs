/*
 * Locks, unlocks and approach-locks interlocking routes held in the application database context,
 * and reports the lock state of an interlocking's routes. Each state-changing method loads the
 * route with its interlocking, skipping soft-deleted rows, then checks preconditions and calls a
 * state method on the route entity. Changes are saved once, at the end, and only on the success
 * path. Locking first refuses when any route named in the route's comma-separated conflict list is
 * in a state other than Unlocked. It then turns the route's JSON turnout settings into alignment
 * results. Every failure comes back as a Result carrying a message, not as an exception.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;

namespace NorraTia.Application.Services.Signaling;

/// <summary>
/// Per-route snapshot built by GetStatusAsync. LockState defaults to Unlocked, the same string that
/// CheckConflictsAsync treats as a free route.
/// </summary>
public class RouteStatusResult
{
    public Guid RouteId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string LockState { get; set; } = "Unlocked";
    public DateTime? LockedAt { get; set; }
    public Guid? LockedByUserId { get; set; }
    public Guid? LockedByTrainId { get; set; }
    public Guid EntranceSignalId { get; set; }
    public Guid? ExitSignalId { get; set; }
}

public class InterlockingController : IInterlockingController
{
    private readonly IApplicationDbContext _dbContext;
    private readonly ILogger<InterlockingController> _logger;

    public InterlockingController(
        IApplicationDbContext dbContext,
        ILogger<InterlockingController> logger)
    {
        _dbContext = dbContext;
        _logger = logger;
    }

    /// <summary>
    /// Fails without saving if the route is missing or soft-deleted, already locked, or in conflict
    /// with an active route. Otherwise it locks the route for the given user or train, saves, and
    /// returns the turnout alignments with an entrance aspect of Clear.
    /// </summary>
    public async Task<Result<RouteLockResult>> LockRouteAsync(
        Guid sessionId,
        Guid routeId,
        Guid? userId = null,
        Guid? trainId = null,
        CancellationToken cancellationToken = default)
    {
        var route = await _dbContext.InterlockingRoutes
            .Include(r => r.Interlocking)
            .FirstOrDefaultAsync(r => r.Id == routeId && r.DeletedAt == null, cancellationToken);

        if (route == null)
            return Result<RouteLockResult>.Failure($"Route {routeId} not found");

        // Checked before the conflict query, so a second lock on the same route fails at once and
        // the message quotes its current state.
        if (route.IsLocked)
            return Result<RouteLockResult>.Failure($"Route '{route.Name}' is already in state '{route.LockState}'");

        var conflictCheck = await CheckConflictsAsync(route, cancellationToken);
        if (!conflictCheck.IsSuccess)
            return Result<RouteLockResult>.Failure(conflictCheck.Error);

        // Turnout parsing swallows invalid JSON and returns an empty list, so bad settings never
        // stop the lock that follows.
        var turnoutResults = ValidateTurnoutSettings(route);

        // Lock only changes the tracked entity. Nothing is stored until SaveChangesAsync on the
        // next line.
        route.Lock(userId, trainId);
        await _dbContext.SaveChangesAsync(cancellationToken);

        var result = new RouteLockResult
        {
            RouteId = route.Id,
            RouteName = route.Name,
            EntranceSignalId = route.EntranceSignalId,
            ExitSignalId = route.ExitSignalId,
            TurnoutsAligned = turnoutResults,
            EntranceSignalAspect = "Clear",
            LockedAtUtc = DateTime.UtcNow
        };

        _logger.LogInformation(
            "[Interlocking] Route locked: Interlocking={InterlockingName}, Route={RouteName}, User={UserId}, Train={TrainId}",
            route.Interlocking.Name, route.Name, userId, trainId);

        return Result<RouteLockResult>.Success(result);
    }

    /// <summary>
    /// Parses ConflictingRouteIds as comma-separated GUIDs, dropping blank and unparsable entries,
    /// and fails if any listed route that is not deleted has a LockState other than Unlocked. For
    /// example, the string " x, ,&lt;valid guid&gt;" yields one id; if that route is Locked, the
    /// lock is refused and the message names the route and its state.
    /// </summary>
    private async Task<Result> CheckConflictsAsync(InterlockingRoute route, CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(route.ConflictingRouteIds))
            return Result.Success();

        var conflictIds = route.ConflictingRouteIds
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(id => Guid.TryParse(id, out var g) ? g : Guid.Empty)
            .Where(id => id != Guid.Empty)
            .ToList();

        // Every entry may be blank or invalid, which leaves nothing to query.
        if (conflictIds.Count == 0)
            return Result.Success();

        // One query checks all parsed ids through Contains and projects only Id, Name and
        // LockState for the message.
        var conflictingLocked = await _dbContext.InterlockingRoutes
            .Where(r => conflictIds.Contains(r.Id)
                     && r.LockState != "Unlocked"
                     && r.DeletedAt == null)
            .Select(r => new { r.Id, r.Name, r.LockState })
            .ToListAsync(cancellationToken);

        if (conflictingLocked.Count > 0)
        {
            // Two active conflicts produce, for example, "'A' (Locked), 'B' (ApproachLocked)",
            // using the names and states read from the database.
            var details = string.Join(", ", conflictingLocked.Select(c => $"'{c.Name}' ({c.LockState})"));
            return Result.Failure($"Cannot lock route '{route.Name}': conflicting routes are active: {details}");
        }

        return Result.Success();
    }

    /// <summary>
    /// Returns one result per JSON turnout entry, with Aligned set to true for each one; no turnout
    /// state is read here. Null, an empty string, "[]", JSON null or invalid JSON each yield an
    /// empty list.
    /// </summary>
    private static List<TurnoutAlignmentResult> ValidateTurnoutSettings(InterlockingRoute route)
    {
        var results = new List<TurnoutAlignmentResult>();

        if (string.IsNullOrEmpty(route.TurnoutSettings) || route.TurnoutSettings == "[]")
            return results;

        try
        {
            // Case-insensitive matching lets keys such as turnoutId and position bind. An entry
            // with no position key keeps the default of Closed.
            var turnouts = JsonSerializer.Deserialize<List<TurnoutSetting>>(route.TurnoutSettings,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            if (turnouts == null)
                return results;

            foreach (var turnout in turnouts)
            {
                results.Add(new TurnoutAlignmentResult
                {
                    TurnoutId = turnout.TurnoutId,
                    RequiredPosition = turnout.Position,
                    Aligned = true
                });
            }
        }
        catch (JsonException)
        {
        }

        return results;
    }

    /// <summary>
    /// Shape of one JSON turnout entry. Position falls back to Closed when the key is absent.
    /// </summary>
    private class TurnoutSetting
    {
        public Guid TurnoutId { get; set; }
        public string Position { get; set; } = "Closed";
    }

    /// <summary>
    /// Refuses a missing or unlocked route, and refuses an approach-locked route unless forceUnlock
    /// is set. A forced unlock calls ForceUnlock and logs a warning. A normal unlock passes the
    /// interlocking's UseTimeLocking flag to the entity.
    /// </summary>
    public async Task<Result> UnlockRouteAsync(
        Guid sessionId,
        Guid routeId,
        bool forceUnlock = false,
        CancellationToken cancellationToken = default)
    {
        var route = await _dbContext.InterlockingRoutes
            .Include(r => r.Interlocking)
            .FirstOrDefaultAsync(r => r.Id == routeId && r.DeletedAt == null, cancellationToken);

        if (route == null)
            return Result.Failure($"Route {routeId} not found");

        if (!route.IsLocked)
            return Result.Failure($"Route '{route.Name}' is already unlocked");

        // This check comes before the force branch, so only a forced call can release an
        // approach-locked route.
        if (route.IsApproachLocked && !forceUnlock)
            return Result.Failure($"Route '{route.Name}' is approach-locked. Train is approaching entrance signal. Use emergency force unlock to override.");

        if (forceUnlock)
        {
            route.ForceUnlock();

            _logger.LogWarning(
                "[Interlocking] EMERGENCY force unlock: Route={RouteName}, Interlocking={InterlockingName}",
                route.Name, route.Interlocking.Name);
        }
        else
        {
            // The log after saving reports LockState as Unlock leaves it, so a time-locked release
            // shows its resulting state rather than an assumed Unlocked.
            var useTimeLock = route.Interlocking.UseTimeLocking;
            route.Unlock(useTimeLock);

            if (useTimeLock)
            {
                _logger.LogInformation(
                    "[Interlocking] Route time-locked: Route={RouteName}, TimeLockSeconds={Seconds}",
                    route.Name, route.Interlocking.TimeLockSeconds);
            }
        }

        // One save covers both the forced path and the normal path.
        await _dbContext.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "[Interlocking] Route unlocked: Route={RouteName}, State={State}, ForceUnlock={Force}",
            route.Name, route.LockState, forceUnlock);

        return Result.Success();
    }

    /// <summary>
    /// Succeeds without any change when the interlocking does not use approach locking, so callers
    /// can invoke it on every approach. Otherwise, only a route whose LockState is exactly Locked
    /// can be approach-locked.
    /// </summary>
    public async Task<Result> SetApproachLockAsync(
        Guid sessionId,
        Guid routeId,
        CancellationToken cancellationToken = default)
    {
        var route = await _dbContext.InterlockingRoutes
            .Include(r => r.Interlocking)
            .FirstOrDefaultAsync(r => r.Id == routeId && r.DeletedAt == null, cancellationToken);

        if (route == null)
            return Result.Failure($"Route {routeId} not found");

        if (!route.Interlocking.UseApproachLocking)
            return Result.Success();

        // This is an exact string comparison, so Unlocked and every state other than Locked fail
        // here with the current state in the message.
        if (route.LockState != "Locked")
            return Result.Failure($"Cannot set approach lock on route '{route.Name}': current state is '{route.LockState}'");

        route.SetApproachLock();
        await _dbContext.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "[Interlocking] Approach lock set: Route={RouteName}, Interlocking={InterlockingName}",
            route.Name, route.Interlocking.Name);

        return Result.Success();
    }

    /// <summary>
    /// Read-only. Loads the interlocking with its routes and projects each route that is not
    /// deleted into a RouteStatusResult. A soft-deleted interlocking is reported as not found.
    /// </summary>
    public async Task<Result<InterlockingStatusResult>> GetStatusAsync(
        Guid interlockingId,
        CancellationToken cancellationToken = default)
    {
        var interlocking = await _dbContext.Interlockings
            .Include(i => i.Routes)
            .FirstOrDefaultAsync(i => i.Id == interlockingId && i.DeletedAt == null, cancellationToken);

        if (interlocking == null)
            return Result<InterlockingStatusResult>.Failure($"Interlocking {interlockingId} not found");

        return Result<InterlockingStatusResult>.Success(new InterlockingStatusResult
        {
            InterlockingId = interlocking.Id,
            Name = interlocking.Name,
            InterlockingType = interlocking.InterlockingType,
            Routes = interlocking.Routes
                .Where(r => r.DeletedAt == null)
                .Select(r => new RouteStatusResult
                {
                    RouteId = r.Id,
                    Name = r.Name,
                    LockState = r.LockState,
                    LockedAt = r.LockedAt,
                    LockedByUserId = r.LockedByUserId,
                    LockedByTrainId = r.LockedByTrainId,
                    EntranceSignalId = r.EntranceSignalId,
                    ExitSignalId = r.ExitSignalId
                })
                .ToList()
        });
    }
}
