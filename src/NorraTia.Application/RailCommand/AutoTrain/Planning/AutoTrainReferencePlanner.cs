/*
 * Turns an AutoTrain movement intent into a movement plan result. Plan rejects bad input first
 * with terminal results: empty ids, origin equal to target, a train that is already active, or no
 * route holding both blocks. Enumerate builds one candidate per matching route, with orientation,
 * span and the unsafe blockers from UnsafeBlockerTable. SpineOrder gives a deterministic order,
 * which the rule layer may rerank, and the first available candidate in that ranking is selected.
 * Each ranked candidate becomes an alternative, and conflicts from all candidates and from the
 * rule layer are deduplicated and sorted before the result is assembled.
 */
using NorraTia.RailCommand.Contracts;

namespace NorraTia.Application.RailCommand.AutoTrain.Planning;

/// <summary>
/// Deterministic reference planner: enumerates the routes that contain both the
/// origin and the target block, orders them, lets the rule layer rank and classify
/// them, and builds the typed movement plan.
/// </summary>
public sealed class AutoTrainReferencePlanner
{
    /// <summary>
    /// Fixed at construction. It is consulted for ranking, conflict classification, recommendation
    /// and reservation on every non-terminal plan.
    /// </summary>
    private readonly IPlannerRuleLayer _ruleLayer;

    public AutoTrainReferencePlanner(IPlannerRuleLayer? ruleLayer = null)
    {
        // A null argument falls back to NoRuleConsultingLayer.Instance, so _ruleLayer is never
        // null after construction.
        _ruleLayer = ruleLayer ?? NoRuleConsultingLayer.Instance;
    }

    /// <summary>
    /// Plans the intent against the world. An invalid intent, an already active
    /// train or a missing route yields a terminal plan that cannot run.
    /// </summary>
    public NorraTia.RailCommand.Contracts.AutoTrainMovementPlanResult Plan(
        PlanningWorld world,
        NorraTia.RailCommand.Contracts.AutoTrainMovementIntent intent,
        ResolvedPlannerWeights? weights = null)
    {
        ArgumentNullException.ThrowIfNull(world);
        ArgumentNullException.ThrowIfNull(intent);

        // Omitted weights fall back to ResolvedPlannerWeights.Defaults, and the resolved
        // ReservationPolicy is stamped on every alternative.
        var resolved = weights ?? ResolvedPlannerWeights.Defaults;

        // The comparison is ordinal, so "B1" and "b1" count as different blocks. The checks run in
        // order, so an invalid intent is reported before an already active train.
        if (string.IsNullOrEmpty(intent.TrainId) ||
            string.IsNullOrEmpty(intent.OriginBlockId) ||
            string.IsNullOrEmpty(intent.TargetBlockId) ||
            string.Equals(intent.OriginBlockId, intent.TargetBlockId, StringComparison.Ordinal))
        {
            return Terminal(intent, AutoTrainPlanValidity.InvalidIntent);
        }

        if (world.ActiveTrainIds.Contains(intent.TrainId))
        {
            return Terminal(intent, AutoTrainPlanValidity.TrainAlreadyActive);
        }

        // Zero candidates means that no route holds both blocks as exact ordinal matches.
        var candidates = Enumerate(world, intent);
        if (candidates.Count == 0)
        {
            return Terminal(intent, AutoTrainPlanValidity.NoRoute);
        }

        var ordered = SpineOrder(candidates);
        var ranked = _ruleLayer.OrderCandidates(ordered, world, intent, resolved);
        // The first available candidate in ranked order is selected. When none are available the
        // result is RouteBlocked, even though alternatives are still listed.
        var selected = ranked.FirstOrDefault(c => c.IsAvailable);
        // When nothing is available, selectedId is empty and SelectedOrientation later falls back
        // to Ambiguous.
        var selectedId = selected?.Route.RouteId ?? string.Empty;
        // Example: an available candidate requested from the Assistant surface gets
        // RequiresOperatorReview. That result still counts as runnable in canRun, but ActionsFor
        // offers RequestReview instead of ApproveRun.
        var validity = selected is null
            ? AutoTrainPlanValidity.RouteBlocked
            : intent.Requester.SourceSurface == AutoTrainSourceSurface.Assistant
                ? AutoTrainPlanValidity.RequiresOperatorReview
                : AutoTrainPlanValidity.Valid;
        // Blockers from every ranked candidate, not only the selected one, are merged with the
        // rule layer's classified conflicts. DistinctConflicts keeps the first instance of each
        // severity, code and element triple, and SortConflicts then orders the result.
        var conflicts = SortConflicts(DistinctConflicts(
            ranked.SelectMany(c => c.UnsafeBlockers).Concat(
                _ruleLayer.ClassifyConflicts(ranked, selectedId, world, intent, resolved))));

        var alternatives = new List<AutoTrainRouteAlternative>(ranked.Count);
        // i is the position in the rule layer's ranking, so PreferenceRank 0 is the top-ranked
        // route even when that route is unavailable.
        for (var i = 0; i < ranked.Count; i++)
        {
            var candidate = ranked[i];
            alternatives.Add(new AutoTrainRouteAlternative
            {
                RouteId = candidate.Route.RouteId,
                BlockIds = candidate.Route.BlockIds.ToList(),
                Orientation = candidate.Orientation,
                IsAvailable = candidate.IsAvailable,
                BlockerSummary = candidate.IsAvailable ? string.Empty : SummarizeBlockers(candidate.UnsafeBlockers),
                Span = candidate.Span,
                PreferenceRank = i,
                PreferenceScore = PreferenceScoreFrom(candidate.RuleCost),
                ReservationPolicy = resolved.ReservationPolicy,
                Conflicts = SortConflicts(candidate.UnsafeBlockers),
            });
        }

        var canRun = validity == AutoTrainPlanValidity.Valid || validity == AutoTrainPlanValidity.RequiresOperatorReview;
        // Unlike Terminal, this path consults the rule layer for RulesRecommendation and
        // ReservationDecision and also fills PseudoAddressPreview.
        return new AutoTrainMovementPlanResult
        {
            Intent = intent,
            Validity = validity,
            SelectedRouteId = selectedId,
            SelectedOrientation = selected?.Orientation ?? AutoTrainBlockOrientation.Ambiguous,
            CanRun = canRun,
            RouteAlternatives = alternatives,
            RulesRecommendation = _ruleLayer.BuildRecommendation(selectedId, ranked, conflicts, resolved),
            Conflicts = conflicts,
            ReservationDecision = _ruleLayer.BuildReservation(resolved),
            PseudoAddressPreview = BuildPseudoAddressPreview(world, intent),
            AvailableActions = ActionsFor(validity),
            ContractSchemaVersion = 1,
        };
    }

    /// <summary>
    /// Non-runnable virtual throttle address preview, recorded only for a
    /// planning-only intent with a candidate address. Reports the first active
    /// train (by ordinal id) that already holds the address.
    /// </summary>
    private static AutoTrainPseudoAddressPreview? BuildPseudoAddressPreview(
        PlanningWorld world,
        AutoTrainMovementIntent intent)
    {
        // The preview is null unless the mode is PlanningOnly and the world supplies a candidate
        // address.
        if (intent.RequestedExecutionMode != AutoTrainExecutionMode.PlanningOnly ||
            world.CandidateVirtualThrottleAddress is not int candidate)
        {
            return null;
        }

        // Ordering the matching keys ordinally makes the reported train deterministic when several
        // active trains hold the same address.
        var collidingTrainId = world.ActiveTrainVirtualAddresses
            .Where(kvp => kvp.Value == candidate)
            .OrderBy(kvp => kvp.Key, StringComparer.Ordinal)
            .Select(kvp => kvp.Key)
            .FirstOrDefault();

        // FirstOrDefault over string keys yields null when no train holds the address, which is
        // the collision-free case.
        var isCollisionFree = collidingTrainId is null;

        return new AutoTrainPseudoAddressPreview
        {
            PseudoTrainId = intent.TrainId,
            VirtualThrottleAddress = candidate,
            IsCollisionFree = isCollisionFree,
            CollisionDetail = isCollisionFree
                ? string.Empty
                : $"Virtual throttle address {candidate} is already held by active train '{collidingTrainId}'.",
        };
    }

    /// <summary>
    /// Negating the cost makes a lower cost a higher score; for example, a cost of 3.5 gives -3.5.
    /// A null or zero cost gives 0.
    /// </summary>
    private static double PreferenceScoreFrom(decimal? ruleCost) =>
        ruleCost is decimal cost && cost != 0m ? (double)(-cost) : 0d;

    private static List<RankedCandidate> Enumerate(PlanningWorld world, AutoTrainMovementIntent intent)
    {
        var candidates = new List<RankedCandidate>();
        foreach (var route in world.Routes)
        {
            var originIndex = IndexOf(route.BlockIds, intent.OriginBlockId);
            var targetIndex = IndexOf(route.BlockIds, intent.TargetBlockId);
            // Routes missing either block are skipped. IndexOf returns the first occurrence, so a
            // block listed twice is measured from its first position.
            if (originIndex < 0 || targetIndex < 0 || originIndex == targetIndex)
            {
                continue;
            }

            // Orientation follows list order. With the origin at index 1 and the target at index
            // 4, the result is Forward with Span 3; swapping the positions gives Reverse with the
            // same span.
            var orientation = originIndex < targetIndex
                ? AutoTrainBlockOrientation.Forward
                : AutoTrainBlockOrientation.Reverse;
            var blockers = UnsafeBlockerTable.Evaluate(route, world, intent);
            // A candidate is available only when UnsafeBlockerTable reports no blockers for it.
            candidates.Add(new RankedCandidate
            {
                Route = route,
                Orientation = orientation,
                Span = Math.Abs(targetIndex - originIndex),
                IsAvailable = blockers.Count == 0,
                UnsafeBlockers = blockers,
            });
        }

        return candidates;
    }

    private static int IndexOf(IReadOnlyList<string> blocks, string blockId)
    {
        for (var i = 0; i < blocks.Count; i++)
        {
            if (string.Equals(blocks[i], blockId, StringComparison.Ordinal))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Shortest span comes first, then fewer total blocks, then available before blocked, since
    /// true sorts first when descending. The ordinal route id breaks any remaining tie. Example:
    /// two routes with span 2 and 5 or 7 blocks put the 5-block route first.
    /// </summary>
    private static IReadOnlyList<RankedCandidate> SpineOrder(IEnumerable<RankedCandidate> candidates) =>
        candidates
            .OrderBy(c => c.Span)
            .ThenBy(c => c.Route.BlockIds.Count)
            .ThenByDescending(c => c.IsAvailable)
            .ThenBy(c => c.Route.RouteId, StringComparer.Ordinal)
            .ToList();

    /// <summary>
    /// Higher Severity values come first, then Code and ElementId in ordinal order.
    /// </summary>
    private static IReadOnlyList<AutoTrainConflict> SortConflicts(IEnumerable<AutoTrainConflict> conflicts) =>
        conflicts
            .OrderByDescending(c => (int)c.Severity)
            .ThenBy(c => c.Code, StringComparer.Ordinal)
            .ThenBy(c => c.ElementId, StringComparer.Ordinal)
            .ToList();

    /// <summary>
    /// Lazily yields only the first conflict seen for each severity, code and element id triple, in
    /// input order. Because blockers are concatenated before the rule layer's conflicts, a blocker
    /// instance wins over an equal classified conflict.
    /// </summary>
    private static IEnumerable<AutoTrainConflict> DistinctConflicts(IEnumerable<AutoTrainConflict> conflicts)
    {
        var seen = new HashSet<(int, string, string)>();
        foreach (var conflict in conflicts)
        {
            if (seen.Add(((int)conflict.Severity, conflict.Code, conflict.ElementId)))
            {
                yield return conflict;
            }
        }
    }

    /// <summary>
    /// Codes are listed in sorted order and joined by "; " without removing repeats. Two blockers
    /// with the same code on different elements therefore show that code twice.
    /// </summary>
    private static string SummarizeBlockers(IReadOnlyList<AutoTrainConflict> blockers) =>
        blockers.Count == 0
            ? string.Empty
            : string.Join("; ", SortConflicts(blockers).Select(b => b.Code));

    /// <summary>
    /// Only Valid offers ApproveRun, and only RequiresOperatorReview offers RequestReview. Every
    /// other validity, including RouteBlocked and the terminal ones, offers just Cancel.
    /// </summary>
    private static IReadOnlyList<AutoTrainPlanAction> ActionsFor(AutoTrainPlanValidity validity) =>
        validity switch
        {
            AutoTrainPlanValidity.Valid => new List<AutoTrainPlanAction>
            {
                AutoTrainPlanAction.ApproveRun,
                AutoTrainPlanAction.Cancel,
                AutoTrainPlanAction.Edit,
            },
            AutoTrainPlanValidity.RequiresOperatorReview => new List<AutoTrainPlanAction>
            {
                AutoTrainPlanAction.Cancel,
                AutoTrainPlanAction.Edit,
                AutoTrainPlanAction.RequestReview,
            },
            _ => new List<AutoTrainPlanAction> { AutoTrainPlanAction.Cancel },
        };

    /// <summary>
    /// Terminal results never consult the rule layer; they carry empty route and conflict lists, a
    /// default reservation decision and CanRun false.
    /// </summary>
    private static AutoTrainMovementPlanResult Terminal(
        NorraTia.RailCommand.Contracts.AutoTrainMovementIntent intent,
        NorraTia.RailCommand.Contracts.AutoTrainPlanValidity validity) =>
        new()
        {
            Intent = intent,
            Validity = validity,
            SelectedRouteId = string.Empty,
            SelectedOrientation = AutoTrainBlockOrientation.Ambiguous,
            CanRun = false,
            RouteAlternatives = new List<AutoTrainRouteAlternative>(),
            Conflicts = new List<AutoTrainConflict>(),
            ReservationDecision = new AutoTrainReservationDecision(),
            AvailableActions = ActionsFor(validity),
            ContractSchemaVersion = 1,
        };
}
