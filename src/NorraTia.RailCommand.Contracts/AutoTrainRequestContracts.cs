/*
 * Four enums with explicit numeric values, so stored or serialized numbers stay fixed if members
 * move; each zero member is what an uninitialized field holds.
 */
namespace NorraTia.RailCommand.Contracts;

public enum AutoTrainBlockOrientation
{
    Unspecified = 0,
    Forward = 1,
    Reverse = 2,
    Ambiguous = 3,
}

public enum AutoTrainReservationPolicy
{
    None = 0,
    FullRoute = 1,
    Progressive = 2,
    Custom = 3,
    Auto = 4,
}

public enum AutoTrainExecutionMode
{
    Automatic = 0,
    HumanDrivenUnderAuthority = 1,
    PlanningOnly = 2,
}

public enum AutoTrainPlanAction
{
    ApproveRun = 0,
    Cancel = 1,
    SaveAsSchedule = 2,
    SimulationOnly = 3,
    Edit = 4,
    RequestReview = 5,
}
