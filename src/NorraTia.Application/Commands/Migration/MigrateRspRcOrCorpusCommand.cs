using System.ComponentModel.DataAnnotations;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Migration;

/// <summary>
/// Command that migrates a rule corpus into system rulebooks.
/// <c>CorpusRoot</c> is required; <c>ResearchRoot</c> is optional.
/// Returns a <c>Result&lt;T&gt;</c> carrying the
/// <see cref="MigrateRspRcOrCorpusResult"/> DTO.
/// </summary>
public sealed record MigrateRspRcOrCorpusCommand(
    [property: Required]
    [property: StringLength(4096, MinimumLength = 1)]
    string CorpusRoot,

    [property: StringLength(4096)]
    string? ResearchRoot = null
) : ICommand<Result<MigrateRspRcOrCorpusResult>>;

/// <summary>
/// Per-variant outcome carrying the SystemRulebook id and the
/// add/skip counters.
/// </summary>
public sealed record MigratedVariant(
    string DisplayName,
    Guid SystemRulebookId,
    int RulesAdded,
    int RulesSkipped);

/// <summary>
/// Outcome of a corpus migration: one entry per migrated variant.
/// </summary>
public sealed record MigrateRspRcOrCorpusResult(IReadOnlyList<MigratedVariant> Variants);
