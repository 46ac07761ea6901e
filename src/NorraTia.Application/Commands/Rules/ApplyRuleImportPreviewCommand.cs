using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Rules;

/// <summary>
/// Applies a rule import preview using the per-rule decisions, keyed by rule code.
/// </summary>
public sealed record ApplyRuleImportPreviewCommand(
    Guid PreviewId,
    string AppliedBy,
    IReadOnlyDictionary<string, PerRuleDecision> PerRuleDecisions) : ICommand<Result<ApplyRuleImportPreviewResult>>;

/// <summary>
/// One per-rule choice: whether to apply it, and optional overrides of the
/// change kind and the effective date range.
/// </summary>
public sealed record PerRuleDecision(
    bool Apply,
    string? ChangeKindOverride = null,
    DateOnly? EffectiveFromOverride = null,
    DateOnly? EffectiveToOverride = null);

/// <summary>
/// The counts split the applied rules by change kind, with CountSkipped for those not applied.
/// AuditId refers to the audit record for this application.
/// </summary>
public sealed record ApplyRuleImportPreviewResult(
    Guid AuditId,
    int CountAdded,
    int CountCosmetic,
    int CountSemantic,
    int CountRetired,
    int CountSkipped);
