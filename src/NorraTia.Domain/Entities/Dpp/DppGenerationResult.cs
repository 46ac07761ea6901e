/*
 * Holds one output variation of a generation job, placed by ResultIndex, as text, a temporary URL
 * with optional expiry, or a linked asset. The two Create overloads differ only in whether a
 * temporary URL and MIME type are set up front. Linking an asset clears the temporary URL and its
 * expiry, so the result then points only at the asset. Further setters record provider metadata, a
 * quality score, selection state, and a user rating with feedback.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Dpp;

/// <summary>
/// Represents a single generated content variation.
/// </summary>
public class DppGenerationResult : BaseEntity
{
    public Guid GenerationJobId { get; private set; }
    /// <summary>
    /// Create sets only GenerationJobId; this navigation is declared non-null for when it is loaded
    /// with the job.
    /// </summary>
    public virtual DppGenerationJob GenerationJob { get; private set; } = null!;

    public int ResultIndex { get; private set; }

    public string? TextContent { get; private set; }
    public Guid? AssetId { get; private set; }
    public virtual DppAsset? Asset { get; private set; }

    public string? TemporaryUrl { get; private set; }
    public DateTime? UrlExpiresAt { get; private set; }

    public string? ProviderMetadataJson { get; private set; }

    public decimal? QualityScore { get; private set; }

    public bool IsSelected { get; private set; }
    public int? UserRating { get; private set; }
    public string? UserFeedback { get; private set; }
    public string? MimeType { get; private set; }

    public DppGenerationResult()
    {
    }

    public static DppGenerationResult Create(Guid generationJobId, int resultIndex)
    {
        return new DppGenerationResult
        {
            GenerationJobId = generationJobId,
            ResultIndex = resultIndex,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// The result index defaults to 0 when the caller gives none.
    /// </summary>
    public static DppGenerationResult Create(Guid generationJobId, string temporaryUrl, string mimeType, int resultIndex = 0)
    {
        return new DppGenerationResult
        {
            GenerationJobId = generationJobId,
            TemporaryUrl = temporaryUrl,
            MimeType = mimeType,
            ResultIndex = resultIndex,
            CreatedAt = DateTime.UtcNow
        };
    }

    public void SetTextContent(string content)
    {
        TextContent = content;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Omitting expiresAt clears any expiry recorded with an earlier URL.
    /// </summary>
    public void SetTemporaryUrl(string url, DateTime? expiresAt = null)
    {
        TemporaryUrl = url;
        UrlExpiresAt = expiresAt;
        UpdatedAt = DateTime.UtcNow;
    }

    public void LinkToAsset(Guid assetId)
    {
        AssetId = assetId;
        TemporaryUrl = null;
        UrlExpiresAt = null;
        UpdatedAt = DateTime.UtcNow;
    }

    public void LinkAsset(Guid assetId)
    {
        LinkToAsset(assetId);
    }

    public void SetProviderMetadata(string metadataJson)
    {
        ProviderMetadataJson = metadataJson;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetQualityScore(decimal score)
    {
        // Scores are pinned to 0 to 100, e.g. 120 is stored as 100.
        QualityScore = Math.Clamp(score, 0m, 100m);
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Only this result's flag changes; other results of the same job keep their own IsSelected.
    /// </summary>
    public void Select()
    {
        IsSelected = true;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Deselect()
    {
        IsSelected = false;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetUserFeedback(int? rating, string? feedback)
    {
        // A null rating is allowed and clears an earlier one, while 0 or 6 throws before any field
        // changes.
        if (rating.HasValue && (rating < 1 || rating > 5))
            throw new ArgumentException("Rating must be between 1 and 5", nameof(rating));

        UserRating = rating;
        UserFeedback = feedback;
        UpdatedAt = DateTime.UtcNow;
    }
}
