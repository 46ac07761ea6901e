/*
 * Exposes a rolling stock unit's most recent condition assessment, which may be absent, as a
 * RollingStockCondition element keyed by the unit's id.
 */
using System;
using System.Collections.Generic;
using NorraTia.Domain.Entities;
using NorraTia.Domain.RailCommand.Rules;

namespace NorraTia.Application.Rules.StateAdapters;

/// <summary>
/// Wraps the latest ConditionAssessment for a rolling stock unit for per-element
/// Rule Design rules. When no assessment exists, returns null for DOD property access.
/// </summary>
public sealed class RollingStockConditionAdapter : IStatefulElement
{
    private readonly Guid _rollingStockId;
    /// <summary>
    /// Null means the unit has no assessment; the adapter still answers every property in that
    /// case.
    /// </summary>
    private readonly ConditionAssessment? _latest;

    public RollingStockConditionAdapter(Guid rollingStockId, ConditionAssessment? latestAssessment)
    {
        _rollingStockId = rollingStockId;
        _latest = latestAssessment;
    }

    public string ElementId => _rollingStockId.ToString();
    public ElementType ElementType => ElementType.RollingStockCondition;

    private static readonly IReadOnlyList<string> Props = new[]
    {
        "rollingStockId", "hasAssessment", "assessedAt", "assessmentEra",
        "overallGrade", "mechanicalGrade", "cosmeticGrade", "operationalGrade",
    };

    public IReadOnlyList<string> PropertyNames => Props;

    /// <summary>
    /// rollingStockId returns the Guid itself, not the string ElementId. With no assessment,
    /// hasAssessment is false and every assessment-derived name yields null through the
    /// null-conditional access; otherwise era and the four grades come back as strings and
    /// assessedAt as stored.
    /// </summary>
    public object? GetProperty(string propertyName) => propertyName.ToLowerInvariant() switch
    {
        "rollingstockid" => _rollingStockId,
        "hasassessment" => _latest is not null,
        "assessedat" => _latest?.AssessedAt,
        "assessmentera" => _latest?.Era.ToString(),
        "overallgrade" => _latest?.OverallGrade.ToString(),
        "mechanicalgrade" => _latest?.MechanicalGrade.ToString(),
        "cosmeticgrade" => _latest?.CosmeticGrade.ToString(),
        "operationalgrade" => _latest?.OperationalGrade.ToString(),
        _ => null,
    };
}
