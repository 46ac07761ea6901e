/*
 * Carries the outcome of previewing a rule import for one system rulebook: per-rule diff entries,
 * rulebook-level validation issues, and a count for each change category.
 */
namespace NorraTia.Application.DTOs.Rules;

public sealed record RuleImportPreviewDto(
    Guid Id,
    Guid SystemRulebookId,
    string PayloadMode,
    DateTime ExpiresAt,
    DateTime? AppliedAt,
    IReadOnlyList<RuleDiffEntryDto> DiffEntries,
    IReadOnlyList<RuleValidationIssueDto> RulebookLevelIssues,
    int CountAdded,
    int CountCosmetic,
    int CountSemantic,
    int CountRetired,
    int CountUnclassified);
