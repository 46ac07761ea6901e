/*
 * Wraps one RouteState so rules can read, by name, its status, whether it is active, and how many
 * turnouts and blocks it has locked.
 */
using System;
using System.Collections.Generic;
using NorraTia.Domain.RailCommand.Rules;
using NorraTia.Domain.RailCommand.State;

namespace NorraTia.Application.Rules.StateAdapters;

/// <summary>
/// Wraps a RouteState DOD struct into the IStatefulElement interface.
/// </summary>
public sealed class RouteStateAdapter : IStatefulElement
{
    private readonly RouteState _state;

    public RouteStateAdapter(RouteState state) => _state = state;

    public string ElementId => _state.RouteId.ToString();
    public ElementType ElementType => ElementType.Route;

    private static readonly IReadOnlyList<string> Props = new[] { "state", "active", "turnoutCount", "blockCount" };
    public IReadOnlyList<string> PropertyNames => Props;

    /// <summary>
    /// turnoutCount and blockCount are the sizes of the locked-id collections, e.g. three locked
    /// turnouts give 3. Status is returned as a string, and unknown names give null.
    /// </summary>
    public object? GetProperty(string propertyName) => propertyName.ToLowerInvariant() switch
    {
        "state" => _state.Status.ToString(),
        "active" => _state.IsActive,
        "turnoutcount" => _state.LockedTurnoutIds.Count,
        "blockcount" => _state.LockedBlockIds.Count,
        _ => null,
    };
}
