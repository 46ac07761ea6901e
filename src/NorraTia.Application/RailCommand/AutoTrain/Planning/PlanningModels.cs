using NorraTia.RailCommand.Contracts;

namespace NorraTia.Application.RailCommand.AutoTrain.Planning;

/// <summary>RuleFlow-RYH: Rules-Weight-Profil + Reservation-Policy.</summary>
/// <param name="ReservationPolicy">Normalisiert (auto / front_to_back / reverse_to_back).</param>
/// <param name="ReservationPolicyName">Benannter Resolver-Slot (z. B.
/// "prioritize_standing_cars"); leer = alter Verhalten (unverändert).</param>
/// <param name="ClassPriority">Geordnete Vorziehgruppen (Parameter-Map
/// "class_priority", CSV); leer = alte Ziel-Ordnung.</param>
/// <param name="NonDefaultResolvedValues">Wins-bislang (P41-P57) ohne
/// feuernde Regel; forensisch für die resolved_values-/Drop-Detection-Sammlung.</param>
/// <param name="ReservationPolicySource">"artifact" (kontrollierte
/// Konfigurationsoberfläche) | "code" (RVI-30-Fallback) | "" (Defaults);
/// forensisch (PlanningResult.ResolverParameterMap policy_source).</param>
public sealed record ResolvedPlannerWeights
{
    /// <summary>
    /// Default track-type weights; a record built without initializers keeps these exact values, so
    /// Defaults and new() carry the same profile.
    /// </summary>
    public decimal WSiding { get; init; } = 1000m;
    public decimal WYard { get; init; } = 2000m;
    public decimal WIndustrial { get; init; } = 1500m;
    public decimal WOccupied { get; init; } = 5000m;
    public decimal WLocked { get; init; } = 10000m;
    public decimal WTurnoutRealign { get; init; } = 1m;
    /// <summary>
    /// Zero by default, so the class term adds nothing to a cost unless a resolved profile sets it.
    /// </summary>
    public decimal WClass { get; init; } = 0m;
    public AutoTrainReservationPolicy ReservationPolicy { get; init; } =
        AutoTrainReservationPolicy.Auto;
    public string ReservationPolicyName { get; init; } = string.Empty;
    /// <summary>
    /// Empty list means no class priority groups; never null unless a caller sets it so explicitly.
    /// </summary>
    public IReadOnlyList<string> ClassPriority { get; init; } = new List<string>();
    public IReadOnlyList<ResolvedRuleValue> NonDefaultResolvedValues { get; init; } =
        new List<ResolvedRuleValue>();
    public string ReservationPolicySource { get; init; } = string.Empty;
    /// <summary>
    /// One shared instance; being a record with init-only properties, callers derive variants with
    /// a with-expression instead of changing it.
    /// </summary>
    public static ResolvedPlannerWeights Defaults { get; } = new();
}

// Einzelner Wert, der den Resolver mappbar verstellt hat
// (action_type=SetResolverWeight|SetReservationPolicy); ValueToken = Mapping-Token.
public sealed record ResolvedRuleValue(string ActionType, string ValueToken);

/// <summary>Ein bewerteter Zielkorridor im Kandidatenvektor.</summary>
public sealed record RankedCandidate
{
    public required PlanningRoute Route { get; init; }
    public AutoTrainBlockOrientation Orientation { get; init; }
    public int Span { get; init; }
    /// <summary>
    /// Candidates default to available; only an explicit false marks one unusable.
    /// </summary>
    public bool IsAvailable { get; init; } = true;
    public IReadOnlyList<AutoTrainConflict> UnsafeBlockers { get; init; } =
        new List<AutoTrainConflict>();
    /// <summary>
    /// Null when no rule layer assigned a cost; kept distinct from a computed cost of zero.
    /// </summary>
    public decimal? RuleCost { get; init; }
}
