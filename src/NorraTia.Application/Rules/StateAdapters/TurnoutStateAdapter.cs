/*
 * Wraps a TurnoutState as an IStatefulElement so rule expressions can read it by property name.
 * The element id comes from a separately supplied Guid rather than the state, and the element type
 * is always Turnout.
 */
using NorraTia.Domain.RailCommand.Rules;
using NorraTia.Domain.RailCommand.State;

namespace NorraTia.Application.Rules.StateAdapters;

/// <summary>
/// Exposes <see cref="TurnoutState"/> properties through the
/// <see cref="IStatefulElement"/> surface.
///
/// Properties:
///  - position            : current TurnoutPosition enum as string
///  - locked              : IsLocked
///  - lockedByRoute       : LockedByRouteId
///  - approachLocked      : IsApproachLocked
/// </summary>
public sealed class TurnoutStateAdapter : IStatefulElement
{
    /// <summary>
    /// Advertised camelCase names; each must have a lowercase twin in the GetProperty switch, or it
    /// will resolve to null.
    /// </summary>
    private static readonly IReadOnlyList<string> Props =
    [
        "position", "locked", "lockedByRoute", "approachLocked"
    ];

    private readonly Guid _id;
    private readonly TurnoutState _state;

    public TurnoutStateAdapter(Guid id, TurnoutState state)
    {
        _id = id;
        _state = state;
    }

    public string ElementId => _id.ToString();
    public ElementType ElementType => ElementType.Turnout;
    public IReadOnlyList<string> PropertyNames => Props;

    public object? GetProperty(string propertyName)
    {
        // Lowercasing first makes lookup case-insensitive, so "LockedByRoute" matches
        // "lockedbyroute". Position is returned as its enum name string, and unknown names yield
        // null.
        return propertyName.ToLowerInvariant() switch
        {
            "position" => _state.Position.ToString(),
            "locked" => _state.IsLocked,
            "lockedbyroute" => _state.LockedByRouteId,
            "approachlocked" => _state.IsApproachLocked,
            _ => null
        };
    }
}
