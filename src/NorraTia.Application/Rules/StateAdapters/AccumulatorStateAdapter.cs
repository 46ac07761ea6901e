/*
 * Exposes one AccumulatorState to rule evaluation as an IStatefulElement of type Accumulator, so
 * rules can read its fields by name.
 */
using System.Collections.Generic;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.RailCommand.Rules;

namespace NorraTia.Application.Rules.StateAdapters;

/// <summary>
/// Wraps an AccumulatorState metric for per-element Rule Design rules.
/// </summary>
public sealed class AccumulatorStateAdapter : IStatefulElement
{
    private readonly AccumulatorState _state;

    public AccumulatorStateAdapter(AccumulatorState state)
    {
        _state = state;
    }

    public string ElementId => _state.Id.ToString();
    public ElementType ElementType => ElementType.Accumulator;

    /// <summary>
    /// These are camelCase names, but GetProperty lowercases its argument first, so
    /// "lastUpdatedSimTime", "LASTUPDATEDSIMTIME" and "lastupdatedsimtime" all reach the same
    /// field.
    /// </summary>
    private static readonly IReadOnlyList<string> Props = new[]
    {
        "key", "scope", "value", "entityType", "entityId", "layoutId", "carrierId",
        "lastUpdatedSimTime", "organizationId",
    };
    public IReadOnlyList<string> PropertyNames => Props;

    /// <summary>
    /// Scope is returned as its string form and every other field as stored. Any name not in the
    /// list yields null rather than throwing.
    /// </summary>
    public object? GetProperty(string propertyName) => propertyName.ToLowerInvariant() switch
    {
        "key" => _state.Key,
        "scope" => _state.Scope.ToString(),
        "value" => _state.Value,
        "entitytype" => _state.EntityType,
        "entityid" => _state.EntityId,
        "layoutid" => _state.LayoutId,
        "carrierid" => _state.CarrierId,
        "lastupdatedsimtime" => _state.LastUpdatedSimTime,
        "organizationid" => _state.OrganizationId,
        _ => null,
    };
}
