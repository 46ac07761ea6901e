/*
 * Carries the inputs for authoring a rule as an immutable record, dispatched as an ICommand whose
 * reply is a Result wrapping AuthorSystemRuleResult; omitted optional arguments default to null,
 * and Priority defaults to 100.
 */
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain;
using NorraTia.SharedKernel;
namespace NorraTia.Application.Commands.Rules;
/// <summary>
/// Author a base-system rule.
/// </summary>
public sealed record AuthorSystemRuleCommand(
    Guid SystemRulebookId,
    string RuleNumber,
    string Name,
    string TriggerType,
    string ActionType,
    string ConditionExpressionText,
    string? Description = null,
    string? PrimarySourceSectionNumber = null,
    DateOnly? EffectiveFrom = null,
    DateOnly? EffectiveTo = null,
    int Priority = 100,
    string? ActionParamsJson = null,
    string? CaseyMetadataJson = null,
    string? CaseyConversationId = null)
    : ICommand<Result<AuthorSystemRuleResult>>;
/// <summary>
/// Payload returned inside the Result when the command is handled.
/// </summary>
public sealed class AuthorSystemRuleResult
{
    public Guid SystemRuleId { get; init; }
    public bool Created { get; init; }
    /// <summary>
    /// Starts as an empty array rather than null when no initializer sets it, so callers can
    /// enumerate it directly.
    /// </summary>
    public IReadOnlyList<string> ValidationErrors { get; init; } = Array.Empty<string>();
}
