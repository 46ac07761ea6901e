/*
 * Three enums with fixed numeric values; Ue5, Valid and Info are zero and therefore the
 * default-initialized values.
 */
namespace NorraTia.RailCommand.Contracts;

public enum AutoTrainSourceSurface
{
    Ue5 = 0,
    Web = 1,
    WebFallbackSim = 2,
    Assistant = 3,
}

public enum AutoTrainPlanValidity
{
    Valid = 0,
    InvalidIntent = 1,
    TrainAlreadyActive = 2,
    NoRoute = 3,
    RouteBlocked = 4,
    SimulationOnly = 5,
    RequiresOperatorReview = 6,
}

public enum AutoTrainConflictSeverity
{
    Info = 0,
    Warning = 1,
    UnsafeBlocker = 2,
}
