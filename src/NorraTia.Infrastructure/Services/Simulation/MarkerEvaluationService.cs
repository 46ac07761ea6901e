using System.Collections.Concurrent;
using System.Linq;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Enums;
using NorraTia.Domain.ValueObjects;

namespace NorraTia.Infrastructure.Services.Simulation;

/// <summary>
/// Service for evaluating marker triggers during train simulation
/// Handles speed limits, stop markers, platform markers and action triggers
/// </summary>
public class MarkerEvaluationService : IMarkerEvaluationService
{
    private readonly ILogger<MarkerEvaluationService> _logger;
    private readonly ISimulationEngine _simulationEngine;
    /// <summary>
    /// Keyed by the text before the first ':' of a marker's ActionScript. A later registration for
    /// the same key replaces the earlier handler.
    /// </summary>
    private readonly ConcurrentDictionary<string, Action<MarkerActionContext>> _actionHandlers = new();
    
    /// <summary>
    /// Tracks which markers have been triggered by each train
    /// </summary>
    private readonly ConcurrentDictionary<(Guid LayoutId, Guid TrainId, Guid MarkerId), bool> _triggeredMarkers = new();
    
    /// <summary>
    /// Position threshold for triggering markers (in block units, 0-1)
    /// </summary>
    private const float MarkerTriggerThreshold = 0.02f;
    
    /// <summary>
    /// Conversion factor: feet per second per mph
    /// </summary>
    private const float ScaleFeetPerSecondPerMph = 1.467f;

    /// <summary>
    /// Initializes a new instance of <see cref="MarkerEvaluationService"/>.
    /// </summary>
    /// <param name="logger">Logger for diagnostics and error reporting.</param>
    /// <param name="simulationEngine">Simulation engine providing train and block state.</param>
    public MarkerEvaluationService(
        ILogger<MarkerEvaluationService> logger,
        ISimulationEngine simulationEngine)
    {
        _logger = logger;
        _simulationEngine = simulationEngine;
    }

    /// <summary>
    /// Evaluates all markers ahead of a train and returns the appropriate action.
    /// Handles speed limits, stop markers, platform markers, and action trigger markers.
    /// </summary>
    /// <param name="layoutId">Layout that contains the train.</param>
    /// <param name="trainId">Train whose movement is being evaluated.</param>
    /// <param name="blockId">Block currently occupied by the train.</param>
    /// <param name="trainPosition">Train position within the block (0.0 to 1.0).</param>
    /// <param name="currentSpeedMph">Current train speed in miles per hour.</param>
    /// <param name="direction">Direction of travel ('Forward' or 'Reverse').</param>
    /// <returns>
    /// A <see cref="MarkerEvaluationResult"/> containing brake decisions, target speed,
    /// distance to stop, and triggered action markers. If the layout, markers or train are not found,
    /// returns <see cref="MarkerEvaluationResult.NoAction"/>.
    /// </returns>
    public MarkerEvaluationResult EvaluateMarkers(
        Guid layoutId,
        Guid trainId,
        string blockId,
        float trainPosition,
        int currentSpeedMph,
        string direction)
    {
        // Each early return below gives NoAction. So a missing layout, an empty marker list for
        // this block and direction, or an unknown train all produce the same result, and no action
        // handlers run.
        var state = _simulationEngine.GetState(layoutId);
        if (state == null)
        {
            return MarkerEvaluationResult.NoAction();
        }

        var markers = GetMarkersForBlock(layoutId, blockId, direction);
        if (markers.Count == 0)
        {
            return MarkerEvaluationResult.NoAction();
        }

        var train = state.VirtualTrains.FirstOrDefault(t => t.Id == trainId);
        if (train == null)
        {
            return MarkerEvaluationResult.NoAction();
        }

        // Any direction other than "Forward", in any letter case, is treated as reverse.
        var isForward = string.Equals(direction, "Forward", StringComparison.OrdinalIgnoreCase);

        // Find upcoming markers in order of appearance
        var nextStopMarker = FindNextMarkerOfType(markers, MarkerType.StopMarker, trainPosition, isForward);
        // Speed markers are gathered regardless of whether they lie ahead. The limit calculation
        // picks the relevant one by position.
        var allSpeedMarkers = FindAllMarkersOfType(markers, MarkerType.SpeedLimit);
        // This call records markers as fired as a side effect. Each qualifying marker is returned,
        // and its handler runs, once per crossing.
        var triggeredActionMarkers = FindTriggeredActionMarkers(layoutId, trainId, markers, trainPosition, isForward);
        // Nearest on either side of the train, not just ahead, so a train slightly past the
        // platform centre still counts as at the platform.
        var platformMarker = FindNearestMarkerOfType(markers, MarkerType.PlatformCenter, trainPosition);

        // Collected in the sorted travel order of the markers, so triggers appear in the order the
        // train meets them.
        var actionTriggers = new List<MarkerActionTrigger>();
        
        // Process triggered action markers
        foreach (var marker in triggeredActionMarkers)
        {
            // Handlers run synchronously inside this evaluation. A handler exception is logged and
            // swallowed, so later markers and the braking logic still run.
            actionTriggers.Add(new MarkerActionTrigger
            {
                MarkerId = marker.MarkerId,
                MarkerPosition = marker.Position,
                ActionScript = marker.ActionScript,
                SoundEffect = marker.SoundEffect,
                LightingEffect = marker.LightingEffect
            });
            
            // Execute action handler if registered
            ExecuteActionHandler(layoutId, trainId, blockId, marker, currentSpeedMph, direction);
        }

        // Get current effective speed limit
        var effectiveSpeedLimit = CalculateEffectiveSpeedLimitFromMarkers(allSpeedMarkers, trainPosition, blockId, layoutId, isForward);
        
        // Determine if we need to slow down due to speed limit
        var shouldBrake = false;
        // Stop and brake decisions are made first. The speed limit can then only lower the target
        // speed, never raise it.
        var shouldStop = false;
        float? distanceToStop = null;
        int? targetSpeedMph = null;

        if (nextStopMarker != null)
        {
            // The same position choice as FindNextMarkerOfType, so the distance is measured to the
            // point that made this marker count as "next".
            var stopPosition = nextStopMarker.CalculatedPosition ?? nextStopMarker.Position;
            distanceToStop = isForward 
                ? stopPosition - trainPosition 
                : trainPosition - stopPosition;

            // A marker is only chosen when it lies strictly ahead, so a zero or negative distance
            // is a guard. Once the train is on or past the marker, the marker is no longer found.
            if (distanceToStop <= 0)
            {
                // Train has reached the stop marker
                shouldStop = true;
                targetSpeedMph = 0;
            }
            else
            {
                // Calculate braking distance in block-position units
                var brakingDistanceInBlockUnits = CalculateBrakingDistanceInBlockUnits(
                    currentSpeedMph, 
                    train.DecelerationRate,
                    layoutId,
                    blockId);
                
                // Example: if braking needs 0.3 of the block and the stop is 0.25 away, braking
                // starts. At 0.4 away, nothing happens yet.
                if (distanceToStop <= brakingDistanceInBlockUnits)
                {
                    shouldBrake = true;
                    // Calculate target speed based on distance
                    targetSpeedMph = CalculateTargetSpeedForDistance(
                        distanceToStop.Value, 
                        train.DecelerationRate,
                        layoutId,
                        blockId);
                }
            }
        }

        // Apply speed limit
        if (currentSpeedMph > effectiveSpeedLimit)
        {
            // With no speed limit in force, effectiveSpeedLimit is int.MaxValue, so this branch
            // cannot fire.
            shouldBrake = true;
            // The lower of the stop-derived target and the limit wins. If there is no stop target,
            // the limit itself becomes the target.
            targetSpeedMph = targetSpeedMph.HasValue 
                ? Math.Min(targetSpeedMph.Value, effectiveSpeedLimit) 
                : effectiveSpeedLimit;
        }

        // Find the next marker ahead for reference
        var nextMarkerAhead = FindNextMarkerAhead(markers, trainPosition, isForward);

        // Check if at platform
        var atPlatform = platformMarker != null && 
            Math.Abs(trainPosition - platformMarker.Position) < MarkerTriggerThreshold;

        // DistanceToStop is in block units (0-1), not scale feet, and is null when no stop marker
        // lies ahead.
        return new MarkerEvaluationResult
        {
            ShouldBrake = shouldBrake,
            ShouldStop = shouldStop,
            TargetSpeedMph = targetSpeedMph,
            DistanceToStop = distanceToStop,
            TriggeredActions = actionTriggers,
            EffectiveSpeedLimit = effectiveSpeedLimit,
            NextMarkerAhead = nextMarkerAhead,
            AtPlatform = atPlatform
        };
    }

    /// <summary>
    /// Calculates where in a block a train should stop.
    /// If a platform center marker exists and the train length is known, the train is centered
    /// on the platform by offsetting the marker position by half the train length.
    /// Otherwise the stop marker position is used.
    /// </summary>
    /// <param name="layoutId">Layout containing the block.</param>
    /// <param name="blockId">Block where the stop position is being calculated.</param>
    /// <param name="trainId">Train that will be stopping.</param>
    /// <param name="trainLengthScaleFeet">
    /// Optional train length in scale feet. If provided together with a platform center marker,
    /// the stop position is offset by half the train length.
    /// </param>
    /// <returns>
    /// The block-position (0.0 to 1.0) where the train should stop. Defaults to 0.8f
    /// if no platform or stop marker applies.
    /// </returns>
    public float CalculateStopPosition(Guid layoutId, string blockId, Guid trainId, decimal? trainLengthScaleFeet = null)
    {
        // Markers are always read for the Forward direction here. Reverse-only markers are
        // excluded, and the first match is the lowest position.
        var markers = GetMarkersForBlock(layoutId, blockId, "Forward");
        var platformMarker = markers.FirstOrDefault(m => m.Type == MarkerType.PlatformCenter);
        
        // The platform case takes priority over any stop marker. It applies only when a train
        // length is supplied.
        if (platformMarker != null && trainLengthScaleFeet.HasValue)
        {
            var blockLength = GetBlockLengthScaleFeet(layoutId, blockId);
            if (blockLength > 0)
            {
                // Example: a 50 ft train in a 200 ft block is 0.25 block units. With the platform
                // centre at 0.6, the stop position is 0.6 - 0.125 = 0.475. The result is not
                // clamped, so a long train can give a negative position.
                var trainLengthInBlockUnits = (float)(trainLengthScaleFeet.Value / blockLength);
                return platformMarker.Position - trainLengthInBlockUnits / 2f;
            }
            
            // The block length can only be non-positive if it is stored that way. In that case the
            // train is stopped at the platform centre itself.
            return platformMarker.Position;
        }
        
        var stopMarker = markers.FirstOrDefault(m => m.Type == MarkerType.StopMarker);
        if (stopMarker != null)
        {
            // Use the calculated position only when the marker is formula-based
            if (stopMarker.Formula != null)
            {
                return stopMarker.CalculatedPosition ?? stopMarker.Position;
            }
            
            return stopMarker.Position;
        }
        
        return 0.8f; // Default stop position
    }

    /// <summary>
    /// Calculates the minimum stopping distance for a train at a given speed and deceleration rate.
    /// Uses the kinematic formula distance = (v^2) / (2 * a).
    /// </summary>
    /// <param name="currentSpeedMph">Current train speed in miles per hour.</param>
    /// <param name="decelerationRate">Train deceleration rate in scale feet per second squared.</param>
    /// <returns>Braking distance in scale feet.</returns>
    public decimal CalculateBrakingDistance(int currentSpeedMph, decimal decelerationRate)
    {
        // A zero or negative speed, or a zero or negative rate, gives a distance of 0. This also
        // avoids dividing by a zero rate below.
        if (currentSpeedMph <= 0 || decelerationRate <= 0)
        {
            return 0;
        }

        // Convert mph to scale feet per second
        var speedInScaleFeetPerSecond = currentSpeedMph * (decimal)ScaleFeetPerSecondPerMph;

        // Calculate time to stop: t = v / a
        var timeToStop = speedInScaleFeetPerSecond / decelerationRate;

        // Calculate distance: d = v * t / 2 (area of triangle in v-t graph)
        // d = s * (v/a) / 2 where s is speed in scale feet per second
        // Example: at 30 mph with a rate of 2, the speed is 44.01, the time is 44.01 / 2 = 22.005,
        // and the distance is 44.01 × 22.005 / 2 = 484.220025.
        return speedInScaleFeetPerSecond * timeToStop / 2m;
    }

    /// <summary>
    /// Gets the effective speed limit at the current position, accounting for active speed limit markers.
    /// </summary>
    /// <param name="layoutId">Layout containing the train.</param>
    /// <param name="blockId">Block the train is currently occupying.</param>
    /// <param name="position">Current position within the block (0.0 to 1.0).</param>
    /// <param name="direction">Travel direction ('Forward' or 'Reverse').</param>
    /// <returns>
    /// Effective speed limit in mph. Returns <see cref="int.MaxValue"/> if no speed limit is active.
    /// </returns>
    public int GetEffectiveSpeedLimit(Guid layoutId, string blockId, float position, string direction)
    {
        // The speed limit depends on direction through the marker filter and through the
        // passed-marker test in CalculateEffectiveSpeedLimitFromMarkers.
        var markers = GetMarkersForBlock(layoutId, blockId, direction);
        var speedMarkers = FindAllMarkersOfType(markers, MarkerType.SpeedLimit);
        var isForward = string.Equals(direction, "Forward", StringComparison.OrdinalIgnoreCase);
        return CalculateEffectiveSpeedLimitFromMarkers(speedMarkers, position, blockId, layoutId, isForward);
    }

    /// <summary>
    /// Gets all marker information for a block.
    /// Returns an empty list if no block markers are configured or layout not found.
    /// </summary>
    /// <param name="layoutId">Layout containing the block.</param>
    /// <param name="blockId">Block to retrieve markers for.</param>
    /// <param name="direction">
    /// Direction of travel: 'Forward' or 'Reverse'.
    /// Markers without a direction apply to all directions.
    /// </param>
    /// <returns>List of <see cref="MarkerInfo"/> objects for the block.</returns>
    public IReadOnlyList<MarkerInfo> GetMarkersForBlock(Guid layoutId, string blockId, string direction)
    {
        var state = _simulationEngine.GetState(layoutId);
        if (state == null)
        {
            return Array.Empty<MarkerInfo>();
        }

        var markers = new List<MarkerInfo>();

        // Cast to the state with markers type
        if (state is LayoutSimulationStateWithMarkers statewithMarkers)
        {
            // Markers are keyed by "layoutId:blockId", while BlockLengths and BlockSpeedLimits are
            // keyed by blockId alone.
            var blockKey = $"{layoutId}:{blockId}";
            if (statewithMarkers.BlockMarkers.TryGetValue(blockKey, out var blockMarkers))
            {
                foreach (var marker in blockMarkers)
                {
                    // Markers with a null Direction apply both ways. Others must match the
                    // direction, ignoring case.
                    if (marker.Direction == null || string.Equals(marker.Direction, direction, StringComparison.OrdinalIgnoreCase))
                    {
                        markers.Add(marker);
                    }
                }
            }
        }

        // Sort by position in travel direction
        var isForward = string.Equals(direction, "Forward", StringComparison.OrdinalIgnoreCase);
        // The list is ordered in travel direction, ascending for Forward and descending otherwise.
        // The "first match wins" searches depend on this order to return the nearest marker ahead.
        markers.Sort((a, b) => isForward
            ? a.Position.CompareTo(b.Position)
            : b.Position.CompareTo(a.Position));

        return markers;
    }

    /// <summary>
    /// Registers a handler that will be invoked when a specific action type is triggered by a marker.
    /// </summary>
    /// <param name="actionType">Action type identifier to match against marker's ActionScript.</param>
    /// <param name="handler">Action to invoke with the marker action context.</param>
    public void RegisterActionHandler(string actionType, Action<MarkerActionContext> handler)
    {
        // Last registration wins. Re-registering a type silently replaces the earlier handler.
        _actionHandlers.AddOrUpdate(actionType, handler, (_, _) => handler);
        _logger.LogInformation("Registered action handler for type: {ActionType}", actionType);
    }

    /// <summary>
    /// Finds the next marker of a specific type along the train's path.
    /// </summary>
    private MarkerInfo? FindNextMarkerOfType(
        IReadOnlyList<MarkerInfo> markers,
        MarkerType type,
        float trainPosition,
        bool isForward)
    {
        foreach (var marker in markers)
        {
            if (marker.Type == type)
            {
                var markerPosition = marker.CalculatedPosition ?? marker.Position;
                
                // The test is strict, so a marker exactly at the train position is treated as
                // already reached, not ahead.
                if (isForward && markerPosition > trainPosition)
                {
                    return marker;
                }
                else if (!isForward && markerPosition < trainPosition)
                {
                    return marker;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Finds the nearest marker of a specific type to the train position.
    /// </summary>
    private MarkerInfo? FindNearestMarkerOfType(
        IReadOnlyList<MarkerInfo> markers,
        MarkerType type,
        float trainPosition)
    {
        MarkerInfo? nearest = null;
        // If positions tie, the first marker in list order is kept, because the comparison is
        // strict.
        var minDistance = float.MaxValue;

        foreach (var marker in markers)
        {
            if (marker.Type == type)
            {
                // Uses the raw Position and ignores CalculatedPosition, unlike
                // FindNextMarkerOfType.
                var distance = Math.Abs(marker.Position - trainPosition);
                if (distance < minDistance)
                {
                    minDistance = distance;
                    nearest = marker;
                }
            }
        }

        return nearest;
    }

    /// <summary>
    /// Finds all markers of a specific type in the block.
    /// </summary>
    private List<MarkerInfo> FindAllMarkersOfType(
        IReadOnlyList<MarkerInfo> markers,
        MarkerType type)
    {
        return markers.Where(m => m.Type == type).ToList();
    }

    /// <summary>
    /// Finds triggered action markers that the train has passed over but not yet triggered.
    /// Ensures each ActionTrigger marker only fires once when crossed by the specific train.
    /// </summary>
    private List<MarkerInfo> FindTriggeredActionMarkers(
        Guid layoutId,
        Guid trainId,
        IReadOnlyList<MarkerInfo> markers,
        float trainPosition,
        bool isForward)
    {
        var result = new List<MarkerInfo>();

        foreach (var marker in markers)
        {
            if (marker.Type == MarkerType.ActionTrigger)
            {
                // The key includes the layout and train, so each train fires a marker
                // independently.
                var markerKey = (layoutId, trainId, marker.MarkerId);

                // Distance the train has travelled past the marker in the direction of travel
                var offsetPastMarker = isForward 
                    ? trainPosition - marker.Position 
                    : marker.Position - trainPosition;

                // The marker fires only within 0.02 block units past it. Example: forward with the
                // marker at 0.5, a train at 0.51 fires it, while a train at 0.53 neither fires it
                // nor resets it. If one evaluation jumps over the whole window, the marker never
                // fires.
                if (offsetPastMarker >= 0f && offsetPastMarker < MarkerTriggerThreshold)
                {
                    // Try to add to set - returns true only if this is the first time
                    if (_triggeredMarkers.TryAdd(markerKey, true))
                    {
                        result.Add(marker);
                    }
                }
                else if (offsetPastMarker < -MarkerTriggerThreshold)
                {
                    // Marker is ahead of the train, remove from triggered set to allow retriggering
                    _triggeredMarkers.TryRemove(markerKey, out _);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Finds the next marker ahead of the train (within the same block).
    /// </summary>
    private MarkerInfo? FindNextMarkerAhead(
        IReadOnlyList<MarkerInfo> markers,
        float trainPosition,
        bool isForward)
    {
        foreach (var marker in markers)
        {
            // Any marker type counts here, and it is compared on the raw Position.
            if (isForward && marker.Position > trainPosition)
            {
                return marker;
            }
            else if (!isForward && marker.Position < trainPosition)
            {
                return marker;
            }
        }

        return null;
    }

    /// <summary>
    /// Calculates the effective speed limit from the block limit and the speed markers already passed.
    /// </summary>
    private int CalculateEffectiveSpeedLimitFromMarkers(
        List<MarkerInfo> speedMarkers,
        float trainPosition,
        string blockId,
        Guid layoutId,
        bool isForward)
    {
        // int.MaxValue means "no limit". Callers compare against it directly, so it must not be
        // replaced with zero or null.
        var effectiveLimit = int.MaxValue;

        // Check block speed limit first
        var blockSpeedLimit = GetBlockSpeedLimit(layoutId, blockId);
        if (blockSpeedLimit.HasValue)
        {
            effectiveLimit = blockSpeedLimit.Value;
        }

        // Apply the closest speed limit marker the train has already passed
        var applicableMarker = speedMarkers
            .Where(m => (isForward ? m.Position <= trainPosition : m.Position >= trainPosition) && m.TargetSpeed.HasValue)
            .OrderByDescending(m => isForward ? m.Position : -m.Position)
            .FirstOrDefault();

        if (applicableMarker != null)
        {
            if (applicableMarker.TargetSpeed.HasValue)
            {
                // A marker can only tighten the block limit, never loosen it.
                if (applicableMarker.TargetSpeed.Value < effectiveLimit)
                {
                    effectiveLimit = applicableMarker.TargetSpeed.Value;
                }
            }
        }

        return effectiveLimit;
    }

    /// <summary>
    /// Calculates braking distance in block-position units (0-1 scale).
    /// </summary>
    private float CalculateBrakingDistanceInBlockUnits(
        int currentSpeedMph,
        decimal decelerationRate,
        Guid layoutId,
        string blockId)
    {
        var brakingDistance = CalculateBrakingDistance(currentSpeedMph, decelerationRate);
        var blockLength = GetBlockLengthScaleFeet(layoutId, blockId);

        if (blockLength <= 0)
        {
            // If the block length is unknown or non-positive, braking is assumed to need half a
            // block whatever the speed.
            return 0.5f; // Default: half block
        }

        return (float)(brakingDistance / blockLength);
    }

    /// <summary>
    /// Calculates target speed needed to stop at a given block-position distance.
    /// </summary>
    private int CalculateTargetSpeedForDistance(
        float distanceInBlockUnits,
        decimal decelerationRate,
        Guid layoutId,
        string blockId)
    {
        var blockLength = GetBlockLengthScaleFeet(layoutId, blockId);
        // An unknown block uses the 100 ft default, so a distance of 0.25 becomes 25 ft.
        var distanceInScaleFeet = (decimal)(distanceInBlockUnits * (float)blockLength);

        // This guard also keeps Math.Sqrt from receiving a negative argument.
        if (distanceInScaleFeet <= 0 || decelerationRate <= 0)
        {
            return 0;
        }

        // Calculate target speed: v = sqrt(2 * a * d)
        var targetSpeedScaleFeetPerSecond = (float)Math.Sqrt((double)(2m * decelerationRate * distanceInScaleFeet));

        // Convert to mph
        return Math.Max(0, (int)(targetSpeedScaleFeetPerSecond / ScaleFeetPerSecondPerMph));
    }

    /// <summary>
    /// Gets the block length in scale feet.
    /// Returns 100 as a default if the layout or block is not found.
    /// </summary>
    /// <param name="layoutId">Layout that contains the block.</param>
    /// <param name="blockId">Block whose length is being queried.</param>
    /// <returns>Block length in scale feet. Defaults to 100 if not found.</returns>
    private decimal GetBlockLengthScaleFeet(Guid layoutId, string blockId)
    {
        var state = _simulationEngine.GetState(layoutId);
        if (state == null)
        {
            // The 100 ft default also applies to states that lack marker data, so braking and stop
            // offsets assume 100 ft blocks there.
            return 100m; // Default 100 scale feet
        }
        
        // Try to get from extended state
        if (state is LayoutSimulationStateWithMarkers statewithMarkers)
        {
            if (statewithMarkers.BlockLengths.TryGetValue(blockId, out var length))
            {
                return length;
            }
        }
        
        return 100m; // Default 100 scale feet
    }

    /// <summary>
    /// Gets the speed limit for a block.
    /// Returns <see langword="null"/> if no speed limit is configured or the layout is not found.
    /// </summary>
    /// <param name="layoutId">Layout that contains the block.</param>
    /// <param name="blockId">Block whose speed limit is being queried.</param>
    /// <returns>Block speed limit in mph, or <see langword="null"/> if not set.</returns>
    private int? GetBlockSpeedLimit(Guid layoutId, string blockId)
    {
        // A state without marker data has no block limits, so only markers can set a limit.
        var state = _simulationEngine.GetState(layoutId) as LayoutSimulationStateWithMarkers;
        
        if (state != null)
        {
            if (state.BlockSpeedLimits.TryGetValue(blockId, out var limit))
            {
                return limit;
            }
        }
        
        return null;
    }

    private void ExecuteActionHandler(
        Guid layoutId,
        Guid trainId,
        string blockId,
        MarkerInfo marker,
        int currentSpeedMph,
        string direction)
    {
        if (marker.ActionScript == null)
        {
            return;
        }

        // Split always returns at least one element, so the "default" fallback is never reached.
        // An ActionScript with no ':' uses the whole string as the type.
        var actionType = marker.ActionScript.Split(':').FirstOrDefault() ?? "default";
        
        // A marker whose type has no registered handler still appears in TriggeredActions, but
        // nothing runs.
        if (_actionHandlers.TryGetValue(actionType, out var handler))
        {
            try
            {
                var context = new MarkerActionContext
                {
                    LayoutId = layoutId,
                    TrainId = trainId,
                    BlockId = blockId,
                    MarkerId = marker.MarkerId,
                    MarkerPosition = marker.Position,
                    CurrentSpeedMph = currentSpeedMph,
                    Direction = direction,
                    ActionScript = marker.ActionScript,
                    SoundEffect = marker.SoundEffect,
                    LightingEffect = marker.LightingEffect
                };
                
                handler(context);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error executing action handler '{ActionType}' for marker {MarkerId}", 
                    actionType, marker.MarkerId);
            }
        }
    }

    /// <summary>
    /// Clears the triggered state of all ActionTrigger markers for a given train on the layout.
    /// Used when resetting or re-entering a block.
    /// </summary>
    /// <param name="layoutId">Layout containing the block.</param>
    /// <param name="trainId">Train to clear triggered markers for.</param>
    /// <param name="blockId">Block being reset or re-entered.</param>
    public void ClearTriggeredMarkersForBlock(Guid layoutId, Guid trainId, string blockId)
    {
        // All of this train's fired markers on the layout are cleared, in every block. The blockId
        // parameter does not narrow the set.
        var keysToRemove = _triggeredMarkers.Keys
            .Where(k => k.LayoutId == layoutId && k.TrainId == trainId)
            .ToList();

        // TryRemove tolerates keys already removed by a concurrent evaluation.
        foreach (var key in keysToRemove)
        {
            _triggeredMarkers.TryRemove(key, out _);
        }
    }
}

/// <summary>
/// Extended layout simulation state with marker information
/// </summary>
public class LayoutSimulationStateWithMarkers : LayoutSimulationState
{
    /// <summary>
    /// Gets or sets markers keyed by "layoutId:blockId" for faster lookup
    /// </summary>
    public Dictionary<string, List<MarkerInfo>> BlockMarkers { get; set; } = new();
    
    /// <summary>
    /// Gets or sets the length of each block in scale feet
    /// </summary>
    public Dictionary<string, decimal> BlockLengths { get; set; } = new();
    
    /// <summary>
    /// Gets or sets the speed limit for each block in mph
    /// </summary>
    public Dictionary<string, int> BlockSpeedLimits { get; set; } = new();
}
