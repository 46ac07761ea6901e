/*
 * Plain property containers for train-controller data: route entries, signal assignments,
 * per-state speed limits and signal requests, timed element operations, macro steps, a recursive
 * condition tree, indicator positions, position-control settings, block signal references and
 * timetable stops. They hold no logic. StateOperationsDto groups ElementOperationDto items under
 * an integer state, and ConditionTreeDto nests itself through Children.
 */
using System.Collections.Generic;

namespace NorraTia.Application.DTOs.TrainController;

public class CabinetRouteEntryDto
{
    public string? RouteId { get; set; }
    public string? RouteName { get; set; }
    public int Priority { get; set; }
}

public class CabinetSignalAssignmentDto
{
    public string? SignalElementId { get; set; }
    public string? SignalName { get; set; }
    public string? AssignmentType { get; set; }
}

public class SpeedLimitDto
{
    public int State { get; set; }
    public int MaxSpeedMph { get; set; }
}

public class SignalRequestDto
{
    public int State { get; set; }
    public bool RequestYellow { get; set; }
}

public class ElementOperationDto
{
    public string? TargetElementId { get; set; }
    public int DesiredState { get; set; }
    public bool Lock { get; set; }
    public int DelayMs { get; set; }
}

public class MacroStepDto
{
    public int StepIndex { get; set; }
    public string? TargetElementId { get; set; }
    public int DesiredState { get; set; }
    public int DelayMs { get; set; }
    public string? Comment { get; set; }
}

/// <summary>
/// Type starts as an empty string, so it is non-null on a new instance. Children starts null, so
/// code walking the tree must check for null as well as for an empty list, and the type puts no
/// limit on nesting depth.
/// </summary>
public class ConditionTreeDto
{
    public string Type { get; set; } = string.Empty;
    public string? ElementId { get; set; }
    public int? RequiredState { get; set; }
    public List<ConditionTreeDto>? Children { get; set; }
}

public class IndicatorPositionDto
{
    public string? IndicatorId { get; set; }
    public int DistanceMm { get; set; }
    /// <summary>
    /// Alignment starts as "Head" but is nullable, so it can still be set to null.
    /// </summary>
    public string? Alignment { get; set; } = "Head";
}

public class PositionControlDto
{
    public bool Enabled { get; set; }
    public int DelayMs { get; set; }
    public bool FeedbackEnabled { get; set; }
    public string? FailureAction { get; set; }
}

public class BlockSignalRefDto
{
    public string? SignalElementId { get; set; }
    public string SignalType { get; set; } = string.Empty;
    public int Direction { get; set; }
}

public class StateOperationsDto
{
    public int State { get; set; }
    /// <summary>
    /// Operations starts as an empty list, so items can be added to a new instance without a null
    /// check.
    /// </summary>
    public List<ElementOperationDto> Operations { get; set; } = new();
}

public class TimetableEntryDto
{
    public string? StationName { get; set; }
    public string? ArrivalTime { get; set; }
    public string? DepartureTime { get; set; }
    public int? StopDurationMs { get; set; }
}
