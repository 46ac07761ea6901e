/*
 * Presents one block's state as a Block element keyed by a caller-supplied Guid, so rules can read
 * by name its occupancy, reservation, lock, direction, power state and role.
 */
using System;
using System.Collections.Generic;
using NorraTia.Domain.RailCommand.Rules;
using NorraTia.Domain.RailCommand.State;

namespace NorraTia.Application.Rules.StateAdapters;

/// <summary>
/// Wraps a BlockState DOD struct into the IStatefulElement interface.
/// </summary>
public sealed class BlockStateAdapter : IStatefulElement
{
    private readonly Guid _id;
    private readonly BlockState _state;
    private readonly string _elementType;

    public BlockStateAdapter(Guid id, BlockState state, string? elementType = null)
    {
        _id = id;
        _state = state;
        // A null, empty or whitespace-only role falls back to "Mainline", so "element_type" never
        // yields null or blank.
        _elementType = string.IsNullOrWhiteSpace(elementType) ? "Mainline" : elementType;
    }

    public string ElementId => _id.ToString();
    public ElementType ElementType => ElementType.Block;

    private static readonly IReadOnlyList<string> Props = new[]
    {
        "occupied", "trainId", "speedLimit", "reserved", "reservedBy",
        "locked", "direction", "powerState", "element_type"
    };
    public IReadOnlyList<string> PropertyNames => Props;

    /// <summary>
    /// Lookup ignores case via ToLowerInvariant, so "ELEMENT_TYPE" also matches. Direction and
    /// PowerState come back as strings, other fields as stored, and unknown names as null.
    /// </summary>
    public object? GetProperty(string propertyName) => propertyName.ToLowerInvariant() switch
    {
        "occupied" => _state.IsOccupied,
        "trainid" => _state.OccupyingTrainId,
        "speedlimit" => _state.SpeedLimit,
        "reserved" => _state.IsReserved,
        "reservedby" => _state.ReservedByTrainId,
        "locked" => _state.IsLocked,
        "direction" => _state.Direction.ToString(),
        "powerstate" => _state.PowerState.ToString(),
        "element_type" => _elementType,
        _ => null,
    };
}
