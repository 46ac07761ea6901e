/*
 * Write-once audit row summarising one rulebook import apply: counts per outcome, the archived
 * payload, warnings, the duration and who applied it. Create is the only construction path and the
 * only place that sets values, apart from the public OrganizationId setter. AppliedAt is taken
 * from the server clock, not from the caller.
 */
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Per-tenant audit row of every rulebook-import apply (even no-op).
/// Decoupled from SystemRulebook so re-imports of the same version still produce rows.
/// </summary>
public class RuleImportAudit : BaseEntity, ITenantEntity
{
    public Guid SystemRulebookId { get; private set; }
    public Guid OrganizationId { get; set; }
    public Guid? PreviewId { get; private set; }
    public RuleImportSourceKind SourceKind { get; private set; }
    public RuleImportPayloadMode PayloadMode { get; private set; }

    /// <summary>Archive of the original payload.</summary>
    public string JsonArchiveBlob { get; private set; } = string.Empty;
    /// <summary>
    /// The counts are stored as passed and are not checked for negatives or against each other.
    /// </summary>
    public int CountAdded { get; private set; }
    public int CountCosmetic { get; private set; }
    public int CountSemantic { get; private set; }
    public int CountRetired { get; private set; }
    public int CountSkipped { get; private set; }
    public int CountValidationWarningsApplied { get; private set; }
    public string? WarningsJsonBlob { get; private set; }
    /// <summary>
    /// Caller-measured duration in milliseconds, stored without range checks.
    /// </summary>
    public int DurationMs { get; private set; }
    public DateTime AppliedAt { get; private set; }
    public string AppliedBy { get; private set; } = string.Empty;

    private RuleImportAudit() { }

    public static RuleImportAudit Create(
        Guid systemRulebookId,
        Guid organizationId,
        Guid? previewId,
        RuleImportSourceKind sourceKind,
        RuleImportPayloadMode payloadMode,
        string jsonArchiveBlob,
        int countAdded,
        int countCosmetic,
        int countSemantic,
        int countRetired,
        int countSkipped,
        int countValidationWarningsApplied,
        string? warningsJsonBlob,
        int durationMs,
        string appliedBy)
    {
        // appliedBy is the only validated argument: null throws ArgumentNullException, and empty
        // or whitespace throws ArgumentException. Ids, the payload and the counts pass through
        // unchecked, so an empty rulebook id or an empty archive is accepted.
        ArgumentException.ThrowIfNullOrWhiteSpace(appliedBy);

        // appliedBy is stored untrimmed; CreatedAt and UpdatedAt are not assigned here, and
        // AppliedAt comes from UtcNow.
        return new RuleImportAudit
        {
            SystemRulebookId = systemRulebookId,
            OrganizationId = organizationId,
            PreviewId = previewId,
            SourceKind = sourceKind,
            PayloadMode = payloadMode,
            JsonArchiveBlob = jsonArchiveBlob,
            CountAdded = countAdded,
            CountCosmetic = countCosmetic,
            CountSemantic = countSemantic,
            CountRetired = countRetired,
            CountSkipped = countSkipped,
            CountValidationWarningsApplied = countValidationWarningsApplied,
            WarningsJsonBlob = warningsJsonBlob,
            DurationMs = durationMs,
            AppliedAt = DateTime.UtcNow,
            AppliedBy = appliedBy
        };
    }
}
