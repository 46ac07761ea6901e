/*
 * Defines a rule layer that a planner can consult to reorder ranked candidates, classify conflicts
 * for a selected route, optionally produce a rules recommendation, and build a reservation
 * decision from resolved weights. The identity implementation keeps the spine's result: it returns
 * the input order, reports no conflicts and no recommendation, and copies the reservation policy
 * fields from the weights.
 */
using NorraTia.RailCommand.Contracts;

namespace NorraTia.Application.RailCommand.AutoTrain.Planning;

/// <summary>
/// RuleFlow-RYH: Beratungsschicht über dem unveränderten Spine (ADR-03).
/// Der <see cref="NoRuleConsultingLayer"/> liefert den standardmäßig aktiven
/// Identitätspfad; wirksame Hausregeln überschreiben sie belegkonform.
/// </summary>
public interface IPlannerRuleLayer
{
    IReadOnlyList<RankedCandidate> OrderCandidates(
        IReadOnlyList<RankedCandidate> spineOrdered,
        PlanningWorld world,
        AutoTrainMovementIntent intent,
        ResolvedPlannerWeights weights);

    IReadOnlyList<AutoTrainConflict> ClassifyConflicts(
        IReadOnlyList<RankedCandidate> rankedCandidates,
        string selectedRouteId,
        PlanningWorld world,
        AutoTrainMovementIntent intent,
        ResolvedPlannerWeights weights);

    /// <summary>
    /// A null result means the layer has no recommendation to add.
    /// </summary>
    AutoTrainRulesRecommendation? BuildRecommendation(
        string selectedRouteId,
        IReadOnlyList<RankedCandidate> rankedCandidates,
        IReadOnlyList<AutoTrainConflict> planConflicts,
        ResolvedPlannerWeights weights);

    AutoTrainReservationDecision BuildReservation(ResolvedPlannerWeights weights);
}

/// <summary>RuleFlow-RYH: Identitätsebene (ADR-03 / tooling-log.md 2026-05-09).</summary>
public sealed class NoRuleConsultingLayer : IPlannerRuleLayer
{
    /// <summary>
    /// The class has no fields, so this single shared instance can serve every caller.
    /// </summary>
    public static readonly NoRuleConsultingLayer Instance = new();

    /// <summary>
    /// Returns the same list reference it was given, so the spine order is kept.
    /// </summary>
    public IReadOnlyList<RankedCandidate> OrderCandidates(
        IReadOnlyList<RankedCandidate> spineOrdered,
        PlanningWorld world,
        AutoTrainMovementIntent intent,
        ResolvedPlannerWeights weights) => spineOrdered;

    /// <summary>
    /// Creates a new empty list on each call.
    /// </summary>
    public IReadOnlyList<AutoTrainConflict> ClassifyConflicts(
        IReadOnlyList<RankedCandidate> rankedCandidates,
        string selectedRouteId,
        PlanningWorld world,
        AutoTrainMovementIntent intent,
        ResolvedPlannerWeights weights) => new List<AutoTrainConflict>();

    public AutoTrainRulesRecommendation? BuildRecommendation(
        string selectedRouteId,
        IReadOnlyList<RankedCandidate> rankedCandidates,
        IReadOnlyList<AutoTrainConflict> planConflicts,
        ResolvedPlannerWeights weights) => null;

    /// <summary>
    /// Copies only Policy and ReservationPolicyName and ignores every other weight. With Defaults,
    /// this gives Auto and an empty name.
    /// </summary>
    public AutoTrainReservationDecision BuildReservation(ResolvedPlannerWeights weights) =>
        new()
        {
            Policy = weights.ReservationPolicy,
            ReservationPolicyName = weights.ReservationPolicyName
        };
}
