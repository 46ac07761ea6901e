using NorraTia.Domain.Entities.RailCommand;

namespace NorraTia.Domain.RailCommand.Trains;

/// <summary>
/// One structural-integrity problem found in a train description's stored references to
/// rolling stock, groups, or other train descriptions. Immutable, never stored.
/// </summary>
/// <param name="Severity">Whether this should block the operation or only advise.</param>
/// <param name="Kind">What kind of problem this is (see
/// <see cref="TrainDescriptionRefKind"/>).</param>
/// <param name="DescriptionId">The train description the finding is about.</param>
/// <param name="NodeId">The specific <see cref="TrainDescriptionEntry"/> /
/// <see cref="PatternSlot"/> id, or the <see cref="TrainDescription"/>'s own id when
/// <paramref name="Kind"/> is a whole-description problem.</param>
/// <param name="Message">Short, user-facing wording.</param>
public sealed record TrainDescriptionReferenceFinding(
    TrainDescriptionRefSeverity Severity,
    TrainDescriptionRefKind Kind,
    Guid? DescriptionId,
    Guid? NodeId,
    string Message);
