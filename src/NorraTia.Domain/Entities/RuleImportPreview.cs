/*
 * Pending rulebook import held as the uploaded JSON plus diff, validation and per-rule decision
 * blobs, each filled in later by its own setter. MarkApplied stamps the apply time. Create sets
 * ExpiresAt seven days ahead, but no method in this class reads ExpiresAt or AppliedAt. Every
 * mutator refreshes UpdatedAt.
 */
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Preview of a pending rulebook import awaiting tenant admin approval. Expires after 7 days.
/// </summary>
public class RuleImportPreview : BaseEntity, ITenantEntity
{
    public Guid SystemRulebookId { get; private set; }
    public Guid OrganizationId { get; set; }
    public RuleImportSourceKind SourceKind { get; private set; }
    public RuleImportPayloadMode PayloadMode { get; private set; }

    /// <summary>Raw payload as uploaded.</summary>
    public string UploadedJsonBlob { get; private set; } = string.Empty;
    public string? DiffJsonBlob { get; private set; }
    public string? ValidationJsonBlob { get; private set; }
    public string? PerRuleDecisionsJson { get; private set; }
    public Guid? WebbAuthoringSessionId { get; private set; }
    public DateTime ExpiresAt { get; private set; }
    public DateTime? AppliedAt { get; private set; }

    public virtual SystemRulebook? SystemRulebook { get; private set; }

    private RuleImportPreview() { }

    public static RuleImportPreview Create(
        Guid systemRulebookId,
        Guid organizationId,
        RuleImportSourceKind sourceKind,
        RuleImportPayloadMode payloadMode,
        string uploadedJsonBlob,
        Guid? webbAuthoringSessionId = null)
    {
        // The rulebook id is checked, but organizationId is not.
        if (systemRulebookId == Guid.Empty)
            throw new ArgumentException("SystemRulebookId is required", nameof(systemRulebookId));

        if (string.IsNullOrWhiteSpace(uploadedJsonBlob))
            throw new ArgumentException("UploadedJsonBlob is required", nameof(uploadedJsonBlob));

        // ExpiresAt is exactly seven days after creation: a preview created at 10:00 UTC on day 1
        // expires at 10:00 UTC on day 8. CreatedAt and UpdatedAt are not set here.
        return new RuleImportPreview
        {
            SystemRulebookId = systemRulebookId,
            OrganizationId = organizationId,
            SourceKind = sourceKind,
            PayloadMode = payloadMode,
            UploadedJsonBlob = uploadedJsonBlob,
            WebbAuthoringSessionId = webbAuthoringSessionId,
            ExpiresAt = DateTime.UtcNow.AddDays(7)
        };
    }

    /// <summary>
    /// Each setter overwrites without validation, so a second call replaces the earlier blob, and
    /// null or empty values are accepted.
    /// </summary>
    public void SetDiff(string diffJsonBlob)
    {
        DiffJsonBlob = diffJsonBlob;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetValidation(string validationJsonBlob)
    {
        ValidationJsonBlob = validationJsonBlob;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetPerRuleDecisions(string perRuleDecisionsJson)
    {
        PerRuleDecisionsJson = perRuleDecisionsJson;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// There is no guard against a repeat call or an expired preview; calling again moves AppliedAt
    /// forward.
    /// </summary>
    public void MarkApplied()
    {
        AppliedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }
}
