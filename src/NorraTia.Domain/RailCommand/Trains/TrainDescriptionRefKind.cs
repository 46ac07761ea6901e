namespace NorraTia.Domain.RailCommand.Trains;

/// <summary>
/// Kind of broken reference found in a train description.
/// </summary>
public enum TrainDescriptionRefKind
{
    DanglingNodeReference = 0,
    OrphanedExcludeEntry = 1,
    OrphanedIncludeEntry = 2,
    DanglingPatternReference = 3,
    NestedAcrossLayouts = 4
}
