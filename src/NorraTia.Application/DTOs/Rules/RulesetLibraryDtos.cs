/*
 * Immutable records describing a ruleset for a library view, the rules it holds, and problems
 * found while validating a rule import. Init-only properties fix their values at construction, and
 * record equality compares instances by value rather than by reference.
 */
namespace NorraTia.Application.DTOs.Rules;

public sealed record RulesetMetadataDto
{
    public Guid RulesetId { get; init; }
    public string Name { get; init; } = string.Empty;
    public string Edition { get; init; } = string.Empty;
    public string Citation { get; init; } = string.Empty;
    public string Era { get; init; } = string.Empty;
    public string Jurisdiction { get; init; } = string.Empty;
    public string? Publisher { get; init; }
    public string AspectParadigm { get; init; } = string.Empty;
    /// <summary>
    /// Status is plain text here rather than an enum, unlike the severity in the validation issue
    /// record.
    /// </summary>
    public string Status { get; init; } = string.Empty;
    public DateOnly EffectiveFrom { get; init; }
    public DateOnly? EffectiveTo { get; init; }
    public int RuleCount { get; init; }
    public int BoundLayoutCount { get; init; }
}

public sealed record RulesetRuleDto
{
    public Guid Id { get; init; }
    public Guid SystemRulebookId { get; init; }
    public string RuleNumber { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string? Description { get; init; }
    public string TriggerType { get; init; } = string.Empty;
    public string ActionType { get; init; } = string.Empty;
    public int Priority { get; init; }
    public bool IsActive { get; init; }
    public string ConditionExpressionText { get; init; } = string.Empty;
    public string? ActionParamsJson { get; init; }
    public string? AppliesToJson { get; init; }
    public DateOnly? EffectiveFrom { get; init; }
    public DateOnly? EffectiveTo { get; init; }
}

/// <summary>
/// The four values are supplied through the positional constructor. Domain.Enums resolves against
/// the enclosing NorraTia namespace because no using directive brings it in.
/// </summary>
public sealed record RuleValidationIssueDto(
    string Path,
    Domain.Enums.RuleImportValidationSeverity Severity,
    string Code,
    string Message);
