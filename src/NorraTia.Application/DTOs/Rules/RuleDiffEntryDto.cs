using NorraTia.Domain.Enums;

namespace NorraTia.Application.DTOs.Rules;

/// <summary>
/// Display projection of a single
/// <see cref="NorraTia.Domain.Entities.Reference.SystemRulebookDiffEntry"/>
/// row. Surfaced through the bundle-admin Diff view so Super Admins can
/// audit AI-proposed revision changes before approving / rejecting.
///
/// Buckets:
///   - <see cref="RuleDiffBucket.KeepActive"/> — rule is unchanged or
///     minor-text-only changed; the existing row stays live. Old* and
///     New* projections are literally identical.
///   - <see cref="RuleDiffBucket.Supersede"/> — rule changed in a
///     material way (new condition / flipped verdict / substantive
///     description rewrite). Old* is the version being closed; New* is
///     the proposed replacement.
///   - <see cref="RuleDiffBucket.Retire"/> — rule no longer present in
///     the new revision. Old* populated; New* null. Super Admin can
///     flip the inline ChangeKind / RetiredAt to SupersedesEffectiveTo
///     if needed (Q11).
///   - <see cref="RuleDiffBucket.Add"/> — new rule. Old* null; New*
///     populated.
/// </summary>
public sealed record RuleDiffEntryDto(
    string RuleNumber,
    RuleDiffBucket Bucket,

    // Old* / New* projection pairs — Old* null when Bucket == Add,
    // New* null when Bucket == Retire.
    string? OldName,
    string? NewName,
    string? OldDescription,
    string? NewDescription,
    string? OldConditionExpressionText,
    string? NewConditionExpressionText,
    DateOnly? OldEffectiveFrom,
    DateOnly? NewEffectiveFrom,
    DateOnly? OldEffectiveTo,
    DateOnly? NewEffectiveTo,

    /// <summary>
    /// AI-suggested lifecycle hint (Q11). Examples: "Add", "Retire",
    /// "Supersedes", "Keep" — the Payload column. Super Admin may
    /// override on approval.
    /// </summary>
    string ChangeKindHint,

    /// <summary>
    /// AI-suggested retirement date (Q11). Populated when the AI flags
    /// "this rule is retired in this revision". Null otherwise.
    /// </summary>
    DateOnly? RetiredAtHint,

    /// <summary>
    /// AI-suggested end-of-window date for a same-number add
    /// (Q11). Populated when the AI flags a Supersedes entry.
    /// </summary>
    DateOnly? SupersedesEffectiveToHint,

    /// <summary>
    /// Vocabulary checks. Empty when the rule passes. Same
    /// shape as <see cref="NorraTia.Domain.Entities.Reference.SystemRulebookDiffEntry.ValidationIssuesJson"/>.
    /// </summary>
    IReadOnlyList<RuleValidationIssueDto> ValidationIssues);
