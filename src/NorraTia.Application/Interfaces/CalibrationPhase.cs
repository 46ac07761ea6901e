namespace NorraTia.Application.Interfaces;

/// <summary>
/// Calibration state machine phase
/// </summary>
public enum CalibrationPhase
{
    /// <summary>
    /// Complete and Cancelled are the end phases; Completing comes just before Complete.
    /// </summary>
    Initializing,
    SettlingSpeed,
    MeasuringTransit,
    ChangingStep,
    ReversingDirection,
    Completing,
    Complete,
    Cancelled
}
