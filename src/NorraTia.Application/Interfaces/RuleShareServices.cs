using NorraTia.Application.DTOs.Rules;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Stored rulebook bundle, identified by CitationSlug + Version and its content hash.
/// </summary>
public sealed record RulebookBlobInfo(
    string BlobName,
    string CitationSlug,
    string Version,
    string ContentHash,
    string UploadedBy,
    DateTime UploadedAtUtc,
    long SizeBytes);

/// <summary>
/// Validation result of an imported rulebook bundle: the parsed bundle and the
/// issues found while validating it.
/// </summary>
public sealed record RuleImportValidationResult(
    RulebookBundleDto Bundle,
    IReadOnlyList<RuleValidationIssueDto> Issues);

/// <summary>
/// Runtime authority outcome (simulation only, physical or unavailable) with the reason for it.
/// </summary>
public sealed record RuntimeAuthority(
    RuntimeAuthorityOutcome Outcome,
    string Reason)
{
    /// <summary>
    /// Use when a command may only run against the simulator; the reason is carried so callers can
    /// show why hardware was not used.
    /// </summary>
    public static RuntimeAuthority SimOnly(string reason)
        => new(RuntimeAuthorityOutcome.SimOnly, reason);

    /// <summary>
    /// Grants real-hardware execution; callers must supply the reason that justified it.
    /// </summary>
    public static RuntimeAuthority Physical(string reason)
        => new(RuntimeAuthorityOutcome.Physical, reason);

    /// <summary>
    /// Neither simulation nor hardware is permitted; the reason explains the refusal.
    /// </summary>
    public static RuntimeAuthority Unavailable(string reason)
        => new(RuntimeAuthorityOutcome.Unavailable, reason);
}
