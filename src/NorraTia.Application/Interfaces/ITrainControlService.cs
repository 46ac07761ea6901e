/*
 * Keeps per-train control state under a layout id and train id: odometer, a speed profile for
 * converting between DCC speed steps and mph, brake intensity, start delay, engine function maps
 * and states, maintenance intervals, and resource levels. Several updates take the current speed
 * in whole mph and an elapsed TimeSpan. ProcessTick takes only a layout id and elapsed time, so it
 * covers a whole layout in one call.
 */
namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for train speed control, odometer, brake, and functions.
/// </summary>
public interface ITrainControlService
{
    // Odometer
    decimal GetOdometer(Guid layoutId, Guid trainId);
    void ResetOdometer(Guid layoutId, Guid trainId);
    /// <summary>
    /// Speed arrives as whole mph, but the odometer is read back as a decimal.
    /// </summary>
    void UpdateOdometer(Guid layoutId, Guid trainId, int currentSpeedMph, TimeSpan elapsed);

    // Speed Conversion
    void SetSpeedProfile(Guid layoutId, Guid trainId, SpeedProfile profile);
    SpeedProfile GetSpeedProfile(Guid layoutId, Guid trainId);
    /// <summary>
    /// Both conversion directions take a layout id and train id, so the step-to-mph mapping is per
    /// train rather than global.
    /// </summary>
    int DccStepToMph(Guid layoutId, Guid trainId, int dccStep);
    int MphToDccStep(Guid layoutId, Guid trainId, int targetMph);

    // Brake Intensity
    void SetBrakeIntensity(Guid layoutId, Guid trainId, decimal intensity);
    decimal GetBrakeIntensity(Guid layoutId, Guid trainId);
    void ApplyEmergencyBrake(Guid layoutId, Guid trainId);

    // Start Delay
    void SetStartDelay(Guid layoutId, Guid trainId, int delayMs);
    int GetStartDelay(Guid layoutId, Guid trainId);

    // Engine Functions
    void SetFunctionMap(Guid layoutId, Guid trainId, EngineFunctionMap functionMap);
    EngineFunctionMap GetFunctionMap(Guid layoutId, Guid trainId);
    void ToggleFunction(Guid layoutId, Guid trainId, int functionNumber, bool active);
    IReadOnlyDictionary<int, bool> GetFunctionStates(Guid layoutId, Guid trainId);
    /// <summary>
    /// Auto-triggered functions are keyed off a TrainEvent value passed in by the caller.
    /// </summary>
    void ProcessAutoTriggers(Guid layoutId, Guid trainId, TrainEvent trainEvent);

    // Maintenance Triggers
    TrainMaintenanceStatus GetMaintenanceStatus(Guid layoutId, Guid trainId);
    void SetMaintenanceIntervals(Guid layoutId, Guid trainId, MaintenanceIntervals intervals);
    void RecordMaintenance(Guid layoutId, Guid trainId, string maintenanceType);
    void UpdateRuntime(Guid layoutId, Guid trainId, TimeSpan elapsed);

    // Resource Consumption
    ResourceLevels GetResourceLevels(Guid layoutId, Guid trainId);
    /// <summary>
    /// The refill amount is a decimal quantity of one ResourceType.
    /// </summary>
    void RefillResource(Guid layoutId, Guid trainId, ResourceType resource, decimal amount);
    void UpdateConsumption(Guid layoutId, Guid trainId, int currentSpeedMph, TimeSpan elapsed);

    // Combined tick processing
    void ProcessTick(Guid layoutId, TimeSpan elapsed);
}
