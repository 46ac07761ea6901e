/*
 * Gives rules read access, by property name, to one RailroadFinancialState snapshot as a Financial
 * element: its fiscal quarter, era, status, and its amount and ratio fields.
 */
using System.Collections.Generic;
using NorraTia.Domain.Entities;
using NorraTia.Domain.RailCommand.Rules;

namespace NorraTia.Application.Rules.StateAdapters;

/// <summary>
/// Wraps a RailroadFinancialState snapshot for per-element Rule Design rules.
/// </summary>
public sealed class FinancialStateAdapter : IStatefulElement
{
    private readonly RailroadFinancialState _state;

    public FinancialStateAdapter(RailroadFinancialState state)
    {
        _state = state;
    }

    /// <summary>
    /// The element id is the snapshot's own Id, rendered as a string.
    /// </summary>
    public string ElementId => _state.Id.ToString();
    public ElementType ElementType => ElementType.Financial;

    /// <summary>
    /// GetProperty applies no unit conversion to any of these fields, so a rule comparing them must
    /// use numbers in the same units the snapshot stores.
    /// </summary>
    private static readonly IReadOnlyList<string> Props = new[]
    {
        "fiscalQuarter", "era", "status", "revenueMicroCents",
        "operatingExpenseMicroCents", "maintenanceExpenseMicroCents", "depreciationMicroCents",
        "interestExpenseMicroCents", "taxExpenseMicroCents", "netIncomeMicroCents",
        "cashEquivalentsMicroCents", "accountsReceivableMicroCents", "equipmentValueMicroCents",
        "accountsPayableMicroCents", "debtMicroCents", "equityMicroCents",
        "operatingRatioBasisPoints",
    };

    public IReadOnlyList<string> PropertyNames => Props;

    /// <summary>
    /// Only Era and Status are turned into strings; every other field is returned as its stored
    /// value. Matching ignores case, so "RevenueMicroCents" and "revenuemicrocents" are the same,
    /// and a name not listed gives null.
    /// </summary>
    public object? GetProperty(string propertyName) => propertyName.ToLowerInvariant() switch
    {
        "fiscalquarter" => _state.FiscalQuarter,
        "era" => _state.Era.ToString(),
        "status" => _state.Status.ToString(),
        "revenuemicrocents" => _state.RevenueMicroCents,
        "operatingexpensemicrocents" => _state.OperatingExpenseMicroCents,
        "maintenanceexpensemicrocents" => _state.MaintenanceExpenseMicroCents,
        "depreciationmicrocents" => _state.DepreciationMicroCents,
        "interestexpensemicrocents" => _state.InterestExpenseMicroCents,
        "taxexpensemicrocents" => _state.TaxExpenseMicroCents,
        "netincomemicrocents" => _state.NetIncomeMicroCents,
        "cashequivalentsmicrocents" => _state.CashEquivalentsMicroCents,
        "accountsreceivablemicrocents" => _state.AccountsReceivableMicroCents,
        "equipmentvaluemicrocents" => _state.EquipmentValueMicroCents,
        "accountspayablemicrocents" => _state.AccountsPayableMicroCents,
        "debtmicrocents" => _state.DebtMicroCents,
        "equitymicrocents" => _state.EquityMicroCents,
        "operatingratiobasispoints" => _state.OperatingRatioBasisPoints,
        _ => null,
    };
}
