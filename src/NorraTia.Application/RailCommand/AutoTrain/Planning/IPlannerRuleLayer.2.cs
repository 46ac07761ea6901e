using NorraTia.RailCommand.Contracts;

namespace NorraTia.Application.RailCommand.AutoTrain.Planning;

/// <summary>
/// Rule layer applied to the planner's candidate routes: orders candidates,
/// classifies conflicts and builds the recommendation and reservation decision.
/// </summary>
public interface IPlannerRuleLayer
{
    /// <summary>
    /// Takes the spine-ordered candidates and returns them ordered again under the rules for the
    /// given intent and weights.
    /// </summary>
    IReadOnlyList<RankedCandidate> OrderCandidates(
        IReadOnlyList<RankedCandidate> spineOrdered,
        PlanningWorld world,
        AutoTrainMovementIntent intent,
        ResolvedPlannerWeights weights);

    /// <summary>
    /// Conflicts are classified relative to selectedRouteId, which is expected to be one of the
    /// ranked candidates.
    /// </summary>
    IReadOnlyList<AutoTrainConflict> ClassifyConflicts(
        IReadOnlyList<RankedCandidate> rankedCandidates,
        string selectedRouteId,
        PlanningWorld world,
        AutoTrainMovementIntent intent,
        ResolvedPlannerWeights weights);

    /// <summary>
    /// Builds the recommendation from the selected route, the ranking and the conflicts from
    /// ClassifyConflicts, so it runs after that step.
    /// </summary>
    AutoTrainRulesRecommendation BuildRecommendation(
        string selectedRouteId,
        IReadOnlyList<RankedCandidate> rankedCandidates,
        IReadOnlyList<AutoTrainConflict> planConflicts,
        ResolvedPlannerWeights weights);

    /// <summary>
    /// The reservation decision depends only on the resolved weights.
    /// </summary>
    AutoTrainReservationDecision BuildReservation(ResolvedPlannerWeights weights);
}
