using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Domain.ValueObjects;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for evaluating layout markers and determining train actions.
/// Markers trigger behaviors like braking, sound, lighting based on position.
/// </summary>
public interface IMarkerActionEvaluator
{
    /// <summary>
    /// Evaluate markers ahead of a train and determine if actions should trigger.
    /// Called during train movement update loop.
    /// </summary>
    /// <param name="train">Train being evaluated</param>
    /// <param name="markers">Markers for the layout</param>
    /// <param name="lookAheadDistanceScaleInch">How far ahead to look for markers</param>
    /// <returns>Evaluation result with commands to execute</returns>
    MarkerEvaluationResult EvaluateMarkers(
        Train train,
        IEnumerable<MarkerInfo> markers,
        float lookAheadDistanceScaleInch);

    /// <summary>
    /// Check if a train has passed a marker (so actions can trigger once).
    /// </summary>
    /// <param name="trainId">Train ID</param>
    /// <param name="markerId">Marker ID</param>
    /// <returns>True if train has already passed this marker</returns>
    bool HasPassedMarker(Guid trainId, Guid markerId);

    /// <summary>
    /// Record that a train has passed a marker (for action triggers).
    /// </summary>
    /// <param name="trainId">Train ID</param>
    /// <param name="markerId">Marker ID</param>
    void RecordMarkerPass(Guid trainId, Guid markerId);

    /// <summary>
    /// Clear marker pass record (e.g., on train reverse or block change).
    /// </summary>
    /// <param name="trainId">Train ID</param>
    void ClearMarkerPasses(Guid trainId);
}

/// <summary>
/// Result of marker evaluation with commands to execute.
/// </summary>
public class MarkerEvaluationResult
{
    /// <summary>
    /// True if train should start braking (approaching a stop).
    /// </summary>
    public bool ShouldBrake { get; init; }

    /// <summary>
    /// True if train should come to a full stop.
    /// </summary>
    public bool ShouldStop { get; init; }

    /// <summary>
    /// Target speed if braking (mph).
    /// </summary>
    public int? TargetSpeedMph { get; init; }

    /// <summary>
    /// Distance to the stop point in scale inches.
    /// </summary>
    public float? DistanceToStop { get; init; }

    /// <summary>
    /// Next marker ahead (null if none in look-ahead range).
    /// </summary>
    public MarkerInfo? NextMarkerAhead { get; init; }

    /// <summary>
    /// List of action triggers for the current marker.
    /// </summary>
    public List<MarkerActionTrigger> TriggeredActions { get; init; } = new();

    /// <summary>
    /// True if train is at a platform (should stop).
    /// </summary>
    public bool AtPlatform { get; init; }

    /// <summary>
    /// Speed limit from markers (lowest wins).
    /// </summary>
    public int EffectiveSpeedLimit { get; init; } = int.MaxValue;

    /// <summary>
    /// Create a no-action result.
    /// </summary>
    public static MarkerEvaluationResult NoAction(int speedLimit = int.MaxValue)
    {
        // Returns no braking, no stop and no triggers; the limit defaults to int.MaxValue, meaning
        // unrestricted.
        return new MarkerEvaluationResult
        {
            ShouldBrake = false,
            ShouldStop = false,
            EffectiveSpeedLimit = speedLimit
        };
    }
}

/// <summary>
/// Minimal marker info for evaluation (avoids exposing full Marker entity).
/// </summary>
public class MarkerInfo
{
    /// <summary>
    /// Position is in scale inches, matching the look-ahead distance passed to EvaluateMarkers.
    /// </summary>
    public Guid MarkerId { get; init; }
    public MarkerType Type { get; init; }
    public float Position { get; init; }
    public string? Direction { get; init; }
    public int? TargetSpeed { get; init; }
    public string? ActionScript { get; init; }
    public string? SoundEffect { get; init; }
    public string? LightingEffect { get; init; }
    public string? AppliesTo { get; init; }
    public string? Formula { get; init; }
    /// <summary>
    /// Nullable because it exists only once Formula has been evaluated.
    /// </summary>
    public float? CalculatedPosition { get; init; }
}

/// <summary>
/// Action trigger from a marker.
/// </summary>
public class MarkerActionTrigger
{
    /// <summary>
    /// Carries the marker's position so the trigger stays usable after the train moves on.
    /// </summary>
    public Guid MarkerId { get; init; }
    public float MarkerPosition { get; init; }
    public string? ActionScript { get; init; }
    public string? SoundEffect { get; init; }
    public string? LightingEffect { get; init; }
}

/// <summary>
/// Context for executing marker actions.
/// </summary>
public class MarkerActionContext
{
    /// <summary>
    /// Everything an action handler needs, so it does not read back into the train or layout.
    /// </summary>
    public Guid LayoutId { get; init; }
    public Guid TrainId { get; init; }
    public Guid MarkerId { get; init; }
    public float MarkerPosition { get; init; }
    public int CurrentSpeedMph { get; init; }
    /// <summary>
    /// BlockId and Direction default to empty text rather than null.
    /// </summary>
    public string BlockId { get; init; } = string.Empty;
    public string Direction { get; init; } = string.Empty;
    public string? ActionScript { get; init; }
    public string? SoundEffect { get; init; }
    public string? LightingEffect { get; init; }
}
