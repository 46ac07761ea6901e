namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for evaluating layout markers during simulation
/// Markers trigger actions when trains pass through them (e.g., announcements, sound effects)
/// </summary>
public interface IMarkerEvaluationService
{
    /// <summary>
    /// Evaluate markers as train moves along a block
    /// </summary>
    /// <param name="layoutId">Layout ID</param>
    /// <param name="trainId">Train/rolling stock ID</param>
    /// <param name="blockId">Current block ID</param>
    /// <param name="trainPosition">Current train position (0.0 to 1.0)</param>
    /// <param name="currentSpeedMph">Train speed in mph</param>
    /// <param name="direction">Train direction (North/South/East/West or N/S/E/W)</param>
    /// <returns>Evaluation result with triggered markers and actions</returns>
    MarkerEvaluationResult EvaluateMarkers(
        Guid layoutId,
        Guid trainId,
        string blockId,
        float trainPosition,
        int currentSpeedMph,
        string direction);

    /// <summary>
    /// Calculate stop position based on stop markers
    /// Accounts for train length - train stops when front marker reaches target
    /// </summary>
    /// <param name="layoutId">Layout ID</param>
    /// <param name="blockId">Target block ID</param>
    /// <param name="trainId">Train/rolling stock ID</param>
    /// <param name="trainLengthScaleFeet">Optional train length override (in scale feet)</param>
    /// <returns>Stop position (0.0 to 1.0) in block</returns>
    float CalculateStopPosition(Guid layoutId, string blockId, Guid trainId, decimal? trainLengthScaleFeet = null);

    /// <summary>
    /// Calculate braking distance for deceleration
    /// Uses physics: distance = (v0² - v1²) / (2 * deceleration)
    /// Converts mph to scale feet per second
    /// </summary>
    /// <param name="currentSpeedMph">Current speed in mph</param>
    /// <param name="decelerationRate">Deceleration rate (ft/s²)</param>
    /// <returns>Braking distance in scale feet</returns>
    decimal CalculateBrakingDistance(int currentSpeedMph, decimal decelerationRate);

    /// <summary>
    /// Get speed limit at current position
    /// </summary>
    /// <param name="layoutId">Layout ID</param>
    /// <param name="blockId">Block ID</param>
    /// <param name="position">Position along block (0.0 to 1.0)</param>
    /// <param name="direction">Train direction</param>
    /// <returns>Current speed limit in mph</returns>
    int GetEffectiveSpeedLimit(Guid layoutId, string blockId, float position, string direction);

    /// <summary>
    /// Get all markers in a block
    /// </summary>
    /// <param name="layoutId">Layout ID</param>
    /// <param name="blockId">Block ID</param>
    /// <param name="direction">Direction filter (null for all directions)</param>
    /// <returns>List of markers sorted by position</returns>
    IReadOnlyList<MarkerInfo> GetMarkersForBlock(Guid layoutId, string blockId, string direction);

    /// <summary>
    /// Register custom action handler for markers
    /// </summary>
    /// <param name="actionType">Action type identifier</param>
    /// <param name="handler">Action handler function (nullable)</param>
    void RegisterActionHandler(string actionType, Action<MarkerActionContext>? handler);
}
