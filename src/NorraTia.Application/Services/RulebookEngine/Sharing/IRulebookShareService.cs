namespace NorraTia.Application.Services.RulebookEngine.Sharing;

/// <summary>
/// A single row that failed schema validation during import. Surfaced to the Founder so they
/// can fix and re-paste without dumping a JSON Schema validation slurry in their face.
/// </summary>
public sealed record RuleImportError
{
    /// <summary>
    /// The rule number is echoed back so the operator can find the failing row in the pasted
    /// document. Several errors may share one number.
    /// </summary>
    public required string RuleNumber { get; init; }
    /// <summary>
    /// This holds a short readable reason for that row. The envelope-level parse failure is
    /// reported in the preview instead, not through this record.
    /// </summary>
    public required string Error { get; init; }
}

/// <summary>
/// Result of running an import through schema + duplicate-check gates. The UI uses this to
/// render a preview before the operator commits the import.
/// </summary>
public sealed record RulebookImportPreview
{
    /// <summary>True when the document parsed at all. False means the envelope-level shape was
    /// unreadable (corrupted paste, wrong file). Distinct from row-level errors which still
    /// allow the operator to see the rest of the file.</summary>
    public bool ParseSucceeded { get; init; }

    /// <summary>The parser's complaint when <see cref="ParseSucceeded"/> is false.</summary>
    public string? ParseError { get; init; }

    /// <summary>The successfully-parsed envelope. Null when parse failed.</summary>
    public RulebookExportEnvelope? Envelope { get; init; }

    /// <summary>Rule numbers whose payload failed schema validation. Empty when all pass.</summary>
    public IReadOnlyList<RuleImportError> ValidationErrors { get; init; } = Array.Empty<RuleImportError>();

    /// <summary>Non-null when importing would create a duplicate active rule_number. The
    /// preview is still valid — the operator needs to see what's colliding and choose.</summary>
    public string? ConflictMessage { get; init; }

    /// <summary>Non-fatal heads-up worth surfacing (e.g. "Chapter 99 is in Track A reference
    /// slice; only Track B is implemented"). Empty in the common case.</summary>
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
}
