/*
 * Exposes a signal's aspect data as a Signal element under a caller-supplied Guid, so rules can
 * read its aspect, name, speed limit, stop flags, system code and rule reference by name.
 */
using System;
using System.Collections.Generic;
using NorraTia.Domain.RailCommand.Rules;
using NorraTia.Domain.RailCommand.State;

namespace NorraTia.Application.Rules.StateAdapters;

/// <summary>
/// Wraps a SignalState DOD struct into the IStatefulElement interface.
/// </summary>
public sealed class SignalStateAdapter : IStatefulElement
{
    private readonly Guid _id;
    private readonly SignalState _state;

    public SignalStateAdapter(Guid id, SignalState state)
    {
        _id = id;
        _state = state;
    }

    public string ElementId => _id.ToString();
    public ElementType ElementType => ElementType.Signal;

    private static readonly IReadOnlyList<string> Props = new[] { "aspect", "aspectName", "maxSpeedMph", "isStop", "isAbsolute", "systemCode", "ruleReference" };
    public IReadOnlyList<string> PropertyNames => Props;

    /// <summary>
    /// The "aspect" name returns AspectCode, while "aspectName" returns AspectName. All values come
    /// back as stored, matching ignores case, and unknown names give null.
    /// </summary>
    public object? GetProperty(string propertyName) => propertyName.ToLowerInvariant() switch
    {
        "aspect" => _state.AspectCode,
        "aspectname" => _state.AspectName,
        "maxspeedmph" => _state.MaxSpeedMph,
        "isstop" => _state.IsStop,
        "isabsolute" => _state.IsAbsolute,
        "systemcode" => _state.SystemCode,
        "rulereference" => _state.RuleReference,
        _ => null,
    };
}
