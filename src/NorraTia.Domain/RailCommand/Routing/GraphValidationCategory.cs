namespace NorraTia.Domain.RailCommand.Routing;

/// <summary>
/// Category of a track-graph validation finding.
/// </summary>
public enum GraphValidationCategory
{
    MalformedReversingConfig = 0,
    UnconditionedTurnoutLeg = 1,
    OverConditionedFixedCrossing = 2,
    UnconditionedSlip = 3,
    PartiallyConditionedSlip = 4
}
