/*
 * Makes one RailroadOrganizationalState snapshot readable by name as an OrgMorale element,
 * covering its as-of value, trigger reason, four reputation scores, four departmental morale
 * values and board confidence.
 */
using System.Collections.Generic;
using NorraTia.Domain.Entities;
using NorraTia.Domain.RailCommand.Rules;

namespace NorraTia.Application.Rules.StateAdapters;

/// <summary>
/// Wraps a RailroadOrganizationalState snapshot for per-element Rule Design rules.
/// </summary>
public sealed class OrgMoraleStateAdapter : IStatefulElement
{
    private readonly RailroadOrganizationalState _state;

    public OrgMoraleStateAdapter(RailroadOrganizationalState state)
    {
        _state = state;
    }

    /// <summary>
    /// Identity comes from the snapshot's Id.
    /// </summary>
    public string ElementId => _state.Id.ToString();
    public ElementType ElementType => ElementType.OrgMorale;

    private static readonly IReadOnlyList<string> Props = new[]
    {
        "asOf", "triggerReason", "onTimeReputation", "safetyReputation",
        "serviceReputation", "financialReputation",
        "operationsMorale", "maintenanceMorale", "dispatchMorale", "managementMorale",
        "boardConfidence",
    };

    public IReadOnlyList<string> PropertyNames => Props;

    /// <summary>
    /// Every value, including asOf and triggerReason, is returned exactly as stored, with no
    /// conversion to string. Names are matched ignoring case, and a name not listed returns null.
    /// </summary>
    public object? GetProperty(string propertyName) => propertyName.ToLowerInvariant() switch
    {
        "asof" => _state.AsOf,
        "triggerreason" => _state.TriggerReason,
        "ontimereputation" => _state.OnTimeReputation,
        "safetyreputation" => _state.SafetyReputation,
        "servicereputation" => _state.ServiceReputation,
        "financialreputation" => _state.FinancialReputation,
        "operationsmorale" => _state.OperationsMorale,
        "maintenancemorale" => _state.MaintenanceMorale,
        "dispatchmorale" => _state.DispatchMorale,
        "managementmorale" => _state.ManagementMorale,
        "boardconfidence" => _state.BoardConfidence,
        _ => null,
    };
}
