/*
 * Log row for one fetch of a rule source, optionally linked to a document. Create validates the
 * organization id, URL, endpoint and byte count, trims strings, and turns blank optional text into
 * null. Success and HttpStatusCode are stored independently, so nothing ties a true Success to any
 * particular code. No method changes a row after creation.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

public class RuleSourceRetrieval : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    /// <summary>
    /// Null when no document id is passed to Create.
    /// </summary>
    public Guid? RuleSourceDocumentId { get; private set; }
    public string SourceUrl { get; private set; } = string.Empty;
    public string ApiEndpoint { get; private set; } = string.Empty;
    /// <summary>
    /// Supplied by the caller rather than stamped here.
    /// </summary>
    public DateTime RetrievedAt { get; private set; }
    public int? HttpStatusCode { get; private set; }
    public bool Success { get; private set; }
    /// <summary>
    /// Null means not given; zero is allowed, and a negative value throws in Create.
    /// </summary>
    public long? ResponseBytes { get; private set; }
    public string? ContentHash { get; private set; }
    public string? RawResponseMetadataJson { get; private set; }
    public string? ErrorMessage { get; private set; }

    public virtual RuleSourceDocument? Document { get; private set; }

    private RuleSourceRetrieval() { }

    public static RuleSourceRetrieval Create(
        Guid organizationId,
        string sourceUrl,
        string apiEndpoint,
        bool success,
        DateTime retrievedAt,
        Guid? ruleSourceDocumentId = null,
        int? httpStatusCode = null,
        long? responseBytes = null,
        string? contentHash = null,
        string? rawResponseMetadataJson = null,
        string? errorMessage = null)
    {
        // The checks run before trimming, so whitespace-only URL or endpoint values throw.
        if (organizationId == Guid.Empty)
            throw new ArgumentException("Organization id is required", nameof(organizationId));
        if (string.IsNullOrWhiteSpace(sourceUrl))
            throw new ArgumentException("Source URL is required", nameof(sourceUrl));
        if (string.IsNullOrWhiteSpace(apiEndpoint))
            throw new ArgumentException("API endpoint is required", nameof(apiEndpoint));
        if (responseBytes.HasValue && responseBytes.Value < 0)
            throw new ArgumentOutOfRangeException(nameof(responseBytes), "Response bytes cannot be negative");

        // rawResponseMetadataJson is stored as given, while a blank errorMessage becomes null even
        // when success is false.
        return new RuleSourceRetrieval
        {
            OrganizationId = organizationId,
            RuleSourceDocumentId = ruleSourceDocumentId,
            SourceUrl = sourceUrl.Trim(),
            ApiEndpoint = apiEndpoint.Trim(),
            RetrievedAt = retrievedAt,
            HttpStatusCode = httpStatusCode,
            Success = success,
            ResponseBytes = responseBytes,
            ContentHash = string.IsNullOrWhiteSpace(contentHash) ? null : contentHash.Trim(),
            RawResponseMetadataJson = rawResponseMetadataJson,
            ErrorMessage = string.IsNullOrWhiteSpace(errorMessage) ? null : errorMessage.Trim()
        };
    }
}
