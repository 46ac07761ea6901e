using NorraTia.Domain.RailCommand.Rules;
using NorraTia.Domain.RailCommand.State;

namespace NorraTia.Application.Rules.StateAdapters;

/// <summary>
/// Exposes live <see cref="TrainState"/> properties through the <see cref="IStatefulElement"/>
/// surface so the expression evaluator can bind reference paths like
/// <c>instances[unit=train_42].speed</c>.
///
/// Property names are lowercase-first identifiers that match the evaluator's
/// member-access spelling; lookup is case-insensitive. Returns <c>null</c> when
/// a property name is not recognized (so the binder can produce a clean "null"
/// rather than a runtime exception).
/// </summary>
public sealed class TrainStateAdapter : IStatefulElement
{
    /// <summary>
    /// Names that <see cref="GetProperty"/> recognizes, advertised to rule
    /// editors so they can populate IntelliSense without hardcoding the list.
    /// Kept in lockstep with the switch below.
    /// </summary>
    private static readonly IReadOnlyList<string> Props =
    [
        "id", "name", "speed", "direction",
        "classification", "priority", "tonnage", "length",
        "locomotiveCount", "carCount",
        "hasAirBrakes", "hasCaboose", "isExtra",
        "currentBlock",
        "flags", "hpPerTon", "brakePercentage", "authorityType",
        "scheduleName"
    ];

    private readonly TrainState _state;

    public TrainStateAdapter(TrainState state) { _state = state; }

    /// <summary>
    /// Id is rendered as text because the element surface identifies every element kind by string.
    /// </summary>
    public string ElementId => _state.TrainId.ToString();
    public ElementType ElementType => ElementType.Unit;
    public IReadOnlyList<string> PropertyNames => Props;

    /// <summary>
    /// Adding a property here means adding the same name to Props, or editors will not be offered
    /// it.
    /// </summary>
    public object? GetProperty(string propertyName)
    {
        // Lowercasing the name lets "Speed", "speed" and "SPEED" reach the same arm, so every arm
        // must be spelled all-lowercase even where the advertised name is camelCase, such as
        // "locomotiveCount" here matching "locomotivecount".
        return propertyName.ToLowerInvariant() switch
        {
            "id" => _state.TrainId,
            "name" => _state.Name,
            "speed" => _state.Speed,
            "direction" => _state.Direction.ToString(),
            "classification" => _state.Classification,
            "priority" => _state.Priority,
            "tonnage" => _state.Tonnage,
            "length" => _state.Length,
            "locomotivecount" => _state.Units.Count(u => u.IsLocomotive),
            "carcount" => _state.Units.Count(u => !u.IsLocomotive),
            "hasairbrakes" => _state.HasAirBrakes,
            "hascaboose" => _state.HasCaboose,
            "isextra" => _state.IsExtra,
            "currentblock" => _state.BlockId,
            "flags" => _state.Flags,
            "hpperton" => _state.HpPerTon,
            "brakepercentage" => _state.BrakePercentage,
            "authoritytype" => _state.AuthorityType,
            "schedulename" => _state.ScheduleName,
            _ => null
        };
    }
}
