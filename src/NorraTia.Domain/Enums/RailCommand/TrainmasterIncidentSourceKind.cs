/*
 * Names what raised a trainmaster incident. None is 0, the value an unset field holds, and Manual
 * and ManualReport are separate values.
 */
namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// What raised a trainmaster incident.
/// </summary>
public enum TrainmasterIncidentSourceKind
{
    None = 0,
    MapIncidentMarker = 1,
    Manual = 2,
    RouteBlockageDetection = 3,
    PredictionClearBlockage = 4,
    BadOrder = 5,
    HosViolation = 6,
    OperationsEvent = 7,
    BrakeTestFailure = 8,
    ManualReport = 9
}
