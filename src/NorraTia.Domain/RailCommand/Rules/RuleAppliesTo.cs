namespace NorraTia.Domain.RailCommand.Rules;

/// <summary>
/// Contextual applicability for a rule. An empty list matches any value; a populated
/// list matches only those values. The default (all-null) is unrestricted.
/// </summary>
public sealed class RuleAppliesTo
{
    /// <summary>Operator roles the rule applies to, e.g. ["Engineer"].</summary>
    public IReadOnlyList<string>? Roles { get; init; }

    /// <summary>Train classes the rule applies to, e.g. ["Passenger", "Freight"].</summary>
    public IReadOnlyList<string>? TrainClasses { get; init; }

    /// <summary>Signalling systems the rule applies to, e.g. ["ABS", "CTC"].</summary>
    public IReadOnlyList<string>? SignalingSystems { get; init; }

    /// <summary>Operating phases the rule applies to, e.g. ["Approach", "Station_Stop"].</summary>
    public IReadOnlyList<string>? OperatingPhases { get; init; }

    /// <summary>Weather conditions the rule applies to, e.g. ["rain", "snow", "fog"].</summary>
    public IReadOnlyList<string>? Weather { get; init; }

    /// <summary>Locomotive feature flags the rule considers, e.g. ["has_pneumatic_sander"].</summary>
    public IReadOnlyList<string>? Features { get; init; }

    /// <summary>True when no restriction is configured, i.e. the rule applies everywhere.</summary>
    public bool IsUnrestricted =>
        IsNullOrEmpty(Roles) &&
        IsNullOrEmpty(TrainClasses) &&
        IsNullOrEmpty(SignalingSystems) &&
        IsNullOrEmpty(OperatingPhases) &&
        IsNullOrEmpty(Weather) &&
        IsNullOrEmpty(Features);

    /// <summary>
    /// Null and an empty list are treated the same, so an explicitly empty list does not restrict
    /// the rule.
    /// </summary>
    private static bool IsNullOrEmpty(IReadOnlyList<string>? list) => list is null || list.Count == 0;
}
