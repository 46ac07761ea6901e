/*
 * Tracks one external rule source document through a status field. Create sets Discovered,
 * MarkRetrieved sets Retrieved, MarkImported sets Imported, MarkFailed sets Failed with a message,
 * and Supersede sets Superseded. No method checks the current status, so any order of transitions
 * is accepted, and none of them updates UpdatedAt. Required text is validated and trimmed, blank
 * optional text becomes null, and sections and retrievals hang off the document as navigation
 * collections.
 */
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

public class RuleSourceDocument : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    /// <summary>
    /// Set only by Create; RefreshMetadata leaves it unchanged.
    /// </summary>
    public string DocumentKey { get; private set; } = string.Empty;
    public string Title { get; private set; } = string.Empty;
    /// <summary>
    /// SourceType and RightsStatus are also fixed at creation, since no method changes them.
    /// </summary>
    public RuleSourceType SourceType { get; private set; }
    public RuleRightsStatus RightsStatus { get; private set; }
    public string? Publisher { get; private set; }
    public int? TitleNumber { get; private set; }
    public string? TitleName { get; private set; }
    public string? PartNumber { get; private set; }
    public string? PartName { get; private set; }
    public string Jurisdiction { get; private set; } = string.Empty;
    public string SourceUrl { get; private set; } = string.Empty;
    public string? ApiEndpoint { get; private set; }
    public DateOnly? EffectiveDate { get; private set; }
    /// <summary>
    /// Starts as the creation time, then takes the caller's value in MarkRetrieved.
    /// </summary>
    public DateTime RetrievedAt { get; private set; }
    public DateTime? LastImportedAt { get; private set; }
    public RuleSourceDocumentStatus Status { get; private set; }
    /// <summary>
    /// Stays 0 until MarkImported runs.
    /// </summary>
    public int SectionCount { get; private set; }
    public string? ContentHash { get; private set; }
    public string? RawMetadataJson { get; private set; }
    /// <summary>
    /// Set by MarkFailed; cleared by MarkRetrieved and MarkImported.
    /// </summary>
    public string? ErrorMessage { get; private set; }

    public virtual ICollection<RuleSourceSection> Sections { get; private set; } = new List<RuleSourceSection>();
    public virtual ICollection<RuleSourceRetrieval> Retrievals { get; private set; } = new List<RuleSourceRetrieval>();

    private RuleSourceDocument() { }

    public static RuleSourceDocument Create(
        Guid organizationId,
        string documentKey,
        string title,
        RuleSourceType sourceType,
        RuleRightsStatus rightsStatus,
        string jurisdiction,
        string sourceUrl,
        string? apiEndpoint = null,
        DateOnly? effectiveDate = null,
        string? publisher = null,
        int? titleNumber = null,
        string? titleName = null,
        string? partNumber = null,
        string? partName = null,
        string? rawMetadataJson = null)
    {
        // These validations run before any trimming, so whitespace-only values throw.
        if (organizationId == Guid.Empty)
            throw new ArgumentException("Organization id is required", nameof(organizationId));
        if (string.IsNullOrWhiteSpace(documentKey))
            throw new ArgumentException("Document key is required", nameof(documentKey));
        if (string.IsNullOrWhiteSpace(title))
            throw new ArgumentException("Title is required", nameof(title));
        if (string.IsNullOrWhiteSpace(jurisdiction))
            throw new ArgumentException("Jurisdiction is required", nameof(jurisdiction));
        if (string.IsNullOrWhiteSpace(sourceUrl))
            throw new ArgumentException("Source URL is required", nameof(sourceUrl));

        // RetrievedAt starts at creation time, and ContentHash stays null until MarkRetrieved or
        // MarkImported supplies one.
        return new RuleSourceDocument
        {
            OrganizationId = organizationId,
            DocumentKey = documentKey.Trim(),
            Title = title.Trim(),
            SourceType = sourceType,
            RightsStatus = rightsStatus,
            Jurisdiction = jurisdiction.Trim(),
            SourceUrl = sourceUrl.Trim(),
            ApiEndpoint = string.IsNullOrWhiteSpace(apiEndpoint) ? null : apiEndpoint.Trim(),
            EffectiveDate = effectiveDate,
            Publisher = string.IsNullOrWhiteSpace(publisher) ? null : publisher.Trim(),
            TitleNumber = titleNumber,
            TitleName = string.IsNullOrWhiteSpace(titleName) ? null : titleName.Trim(),
            PartNumber = string.IsNullOrWhiteSpace(partNumber) ? null : partNumber.Trim(),
            PartName = string.IsNullOrWhiteSpace(partName) ? null : partName.Trim(),
            RetrievedAt = DateTime.UtcNow,
            Status = RuleSourceDocumentStatus.Discovered,
            RawMetadataJson = rawMetadataJson
        };
    }

    /// <summary>
    /// A blank contentHash sets the hash to null, whereas MarkImported keeps the old hash on blank
    /// input. A null rawMetadataJson keeps the existing metadata.
    /// </summary>
    public void MarkRetrieved(DateTime retrievedAt, string contentHash, string? rawMetadataJson = null)
    {
        RetrievedAt = retrievedAt;
        ContentHash = string.IsNullOrWhiteSpace(contentHash) ? null : contentHash.Trim();
        RawMetadataJson = rawMetadataJson ?? RawMetadataJson;
        Status = RuleSourceDocumentStatus.Retrieved;
        // Clearing the error means a successful retrieval wipes the message from an earlier
        // MarkFailed.
        ErrorMessage = null;
    }

    /// <summary>
    /// Replaces every metadata field, so optional arguments left out are cleared; for example,
    /// RefreshMetadata(t, j, u) sets Publisher and PartName to null. The exception is
    /// rawMetadataJson, where null keeps the previous value. DocumentKey, SourceType, RightsStatus
    /// and Status are not changed.
    /// </summary>
    public void RefreshMetadata(
        string title,
        string jurisdiction,
        string sourceUrl,
        string? apiEndpoint = null,
        DateOnly? effectiveDate = null,
        string? publisher = null,
        int? titleNumber = null,
        string? titleName = null,
        string? partNumber = null,
        string? partName = null,
        string? rawMetadataJson = null)
    {
        if (string.IsNullOrWhiteSpace(title))
            throw new ArgumentException("Title is required", nameof(title));
        if (string.IsNullOrWhiteSpace(jurisdiction))
            throw new ArgumentException("Jurisdiction is required", nameof(jurisdiction));
        if (string.IsNullOrWhiteSpace(sourceUrl))
            throw new ArgumentException("Source URL is required", nameof(sourceUrl));

        Title = title.Trim();
        Jurisdiction = jurisdiction.Trim();
        SourceUrl = sourceUrl.Trim();
        ApiEndpoint = string.IsNullOrWhiteSpace(apiEndpoint) ? null : apiEndpoint.Trim();
        EffectiveDate = effectiveDate;
        Publisher = string.IsNullOrWhiteSpace(publisher) ? null : publisher.Trim();
        TitleNumber = titleNumber;
        TitleName = string.IsNullOrWhiteSpace(titleName) ? null : titleName.Trim();
        PartNumber = string.IsNullOrWhiteSpace(partNumber) ? null : partNumber.Trim();
        PartName = string.IsNullOrWhiteSpace(partName) ? null : partName.Trim();
        RawMetadataJson = rawMetadataJson ?? RawMetadataJson;
    }

    public void MarkImported(int sectionCount, string? contentHash = null)
    {
        // Zero sections is accepted; only negative counts throw.
        if (sectionCount < 0)
            throw new ArgumentOutOfRangeException(nameof(sectionCount), "Section count cannot be negative");

        SectionCount = sectionCount;
        // A blank hash keeps the previously stored one instead of clearing it.
        ContentHash = string.IsNullOrWhiteSpace(contentHash) ? ContentHash : contentHash.Trim();
        // Uses server time, unlike RetrievedAt, which the caller supplies.
        LastImportedAt = DateTime.UtcNow;
        Status = RuleSourceDocumentStatus.Imported;
        ErrorMessage = null;
    }

    /// <summary>
    /// SectionCount, ContentHash and LastImportedAt from an earlier import are left as they were,
    /// so a failed re-import still shows the last successful values.
    /// </summary>
    public void MarkFailed(string errorMessage)
    {
        Status = RuleSourceDocumentStatus.Failed;
        // A blank message is replaced with "Import failed", so the Failed status always carries
        // text.
        ErrorMessage = string.IsNullOrWhiteSpace(errorMessage) ? "Import failed" : errorMessage.Trim();
    }

    public void Supersede()
    {
        // Only the status changes; ErrorMessage and all counts stay as they were.
        Status = RuleSourceDocumentStatus.Superseded;
    }
}
