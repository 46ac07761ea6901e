namespace NorraTia.RailCommand.Contracts;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Pure planning result for one move: selected orientation and route, zero or more
/// alternatives, conflicts, readiness recommendation, reservation preview, and allowed
/// actions. This type deliberately has no UI/tkp property and no production-command
/// property. SelectedRouteHighlight may choose a presentation style.
/// </summary>
public sealed record AutoTrainMovementPlanResult
{
    /// <summary>Normalized request that produced this deterministic plan.</summary>
    public required AutoTrainMovementIntent Intent { get; init; }

    /// <summary>Overall plan state: valid, blocked by conflict, unresolved, or contradictory.</summary>
    public AutoTrainPlanValidity Validity { get; init; } =
        AutoTrainPlanValidity.InvalidIntent;

    /// <summary>Selected route handle; empty when no route is selected.</summary>
    public string? SelectedRouteId { get; init; } = string.Empty;

    /// <summary>
    /// Selected final stop attitude; blocked or unresolved alternatives are facts,
    /// not an executable recommendation.
    /// </summary>
    public AutoTrainBlockOrientation SelectedOrientation { get; init; }

    /// <summary>
    /// Planner can already allow the selected route/orientation pair in its selected mode.
    /// </summary>
    public bool CanRun { get; init; }

    /// <summary>Visual selected-route emphasis.</summary>
    public AutoTrainRouteHighlight? SelectedRouteHighlight { get; init; }

    /// <summary>
    /// All admissible alternatives. Empty means no admitted route; blocking alternatives
    /// remain facts but are not directly executable.
    /// </summary>
    public IReadOnlyList<AutoTrainRouteAlternative> RouteAlternatives { get; init; } =
        new List<AutoTrainRouteAlternative>();

    /// <summary>Accept/Redirect/Exception rules outcome.</summary>
    public AutoTrainRulesRecommendation? RulesRecommendation { get; init; }

    /// <summary>Why an alternative is unavailable, unknown, reserved, or ReservedRed.</summary>
    public IReadOnlyList<AutoTrainConflict> Conflicts { get; init; } =
        new List<AutoTrainConflict>();

    /// <summary>Reservation acquisition/denial/release state as known by this read model.</summary>
    public AutoTrainReservationDecision? ReservationDecision { get; init; } =
        new AutoTrainReservationDecision();

    /// <summary>Modes legal after readiness.</summary>
    public IReadOnlyList<AutoTrainExecutionModeOption> ExecutionModeOptions { get; init; } =
        new List<AutoTrainExecutionModeOption>();

    /// <summary>Pseudo-address preview for the resolved movement, when one can be formed.</summary>
    public AutoTrainPseudoAddressPreview? PseudoAddressPreview { get; init; }

    /// <summary>Allowed operator/service actions derived from this exact plan result.</summary>
    public IReadOnlyList<AutoTrainPlanAction> AvailableActions { get; init; } =
        new List<AutoTrainPlanAction>();

    /// <summary>Additive plan-result contract version.</summary>
    public int ContractSchemaVersion { get; init; } = 1;

    /// <inheritdoc />
    public bool Equals(AutoTrainMovementPlanResult? other)
    {
        // Record equality would compare the list properties by reference, so this override
        // compares RouteAlternatives, Conflicts, ExecutionModeOptions and AvailableActions element
        // by element, in order. Two plans holding the same items in a different order are not
        // equal.
        return other is not null &&
               Intent == other.Intent &&
               Validity == other.Validity &&
               SelectedRouteId == other.SelectedRouteId &&
               SelectedOrientation == other.SelectedOrientation &&
               CanRun == other.CanRun &&
               Equals(SelectedRouteHighlight, other.SelectedRouteHighlight) &&
               RouteAlternatives.SequenceEqual(other.RouteAlternatives) &&
               Equals(RulesRecommendation, other.RulesRecommendation) &&
               Conflicts.SequenceEqual(other.Conflicts) &&
               ReservationDecision == other.ReservationDecision &&
               ExecutionModeOptions.SequenceEqual(other.ExecutionModeOptions) &&
               Equals(PseudoAddressPreview, other.PseudoAddressPreview) &&
               AvailableActions.SequenceEqual(other.AvailableActions) &&
               ContractSchemaVersion == other.ContractSchemaVersion;
    }

    /// <inheritdoc />
    public override int GetHashCode()
    {
        // Every value added here must also be compared in Equals, so that equal plans always get
        // equal hashes. Values compared in Equals but left out here only make collisions more
        // likely.
        HashCode hash = new();
        hash.Add(Intent);
        hash.Add(Validity);
        hash.Add(SelectedRouteId);
        hash.Add(SelectedOrientation);
        hash.Add(CanRun);
        // ReservationDecision may be null, and HashCode.Add accepts a null value.
        hash.Add(ReservationDecision);
        hash.Add(ContractSchemaVersion);
        // The lists are hashed in order, matching SequenceEqual in Equals. ExecutionModeOptions,
        // SelectedRouteHighlight, RulesRecommendation and PseudoAddressPreview are not hashed, so
        // plans that differ only in those share a hash.
        foreach (AutoTrainRouteAlternative alternative in RouteAlternatives)
        {
            hash.Add(alternative);
        }

        // Conflicts is hashed after RouteAlternatives with no length marker between them. Moving
        // an item from one list to the other can give the same hash while Equals still tells the
        // plans apart.
        foreach (AutoTrainConflict conflict in Conflicts)
        {
            hash.Add(conflict);
        }

        foreach (AutoTrainPlanAction action in AvailableActions)
        {
            hash.Add(action);
        }

        // The hash reads the lists as they are now. A list that is changed after the plan has been
        // used as a dictionary key leaves that key unreachable.
        return hash.ToHashCode();
    }
}
