using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Dpp;

/// <summary>
/// Represents a media asset (image, video, or animated GIF) in the DPP library.
/// </summary>
public class DppAsset : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public virtual Organization Organization { get; private set; } = null!;

    /// <summary>
    /// User-defined name for the asset
    /// </summary>
    public string Name { get; private set; } = string.Empty;

    /// <summary>
    /// Type of asset: Image, Video, or Gif
    /// </summary>
    public DppAssetType AssetType { get; private set; }

    /// <summary>
    /// Asset category
    /// </summary>
    public DppAssetCategory Category { get; private set; }

    /// <summary>
    /// URL to the original file in Azure Blob Storage
    /// </summary>
    public string BlobUrl { get; private set; } = string.Empty;

    /// <summary>
    /// Original filename when uploaded
    /// </summary>
    public string? FileName { get; private set; }

    /// <summary>
    /// File size in bytes
    /// </summary>
    public long FileSizeBytes { get; private set; }

    /// <summary>
    /// MIME type (e.g., image/jpeg, video/mp4)
    /// </summary>
    public string? MimeType { get; private set; }

    /// <summary>
    /// Media width in pixels (for images and videos)
    /// </summary>
    public int? Width { get; private set; }

    /// <summary>
    /// Media height in pixels (for images and videos)
    /// </summary>
    public int? Height { get; private set; }

    /// <summary>
    /// Video duration in seconds (for videos only)
    /// </summary>
    public int? DurationSeconds { get; private set; }

    /// <summary>
    /// Optional folder for organization
    /// </summary>
    public Guid? FolderId { get; private set; }
    public virtual DppAssetFolder? Folder { get; private set; }

    /// <summary>
    /// Alt text for accessibility (required for Google image assets)
    /// </summary>
    public string? AltText { get; private set; }

    /// <summary>
    /// Notes/settings for this asset
    /// </summary>
    public string? Notes { get; private set; }

    /// <summary>
    /// Usage count across all DPP content
    /// </summary>
    public int UsageCount { get; private set; }

    /// <summary>
    /// Thumbnail URL for videos/gifs (first frame extract)
    /// </summary>
    public string? ThumbnailUrl { get; private set; }

    /// <summary>
    /// Compliance notes based on platform requirements
    /// </summary>
    public string? ComplianceNotes { get; private set; }

    /// <summary>
    /// Whether asset meets Meta/Facebook requirements
    /// </summary>
    public bool IsMetaCompliant { get; private set; } = true;

    /// <summary>
    /// Whether asset meets Google requirements
    /// </summary>
    public bool IsGoogleCompliant { get; private set; } = true;

    /// <summary>
    /// Whether asset meets Reddit requirements
    /// </summary>
    public bool IsRedditCompliant { get; private set; } = true;

    /// <summary>
    /// Whether asset meets LinkedIn requirements
    /// </summary>
    public bool IsLinkedInCompliant { get; private set; } = true;

    /// <summary>
    /// Whether asset meets Pinterest requirements
    /// </summary>
    public bool IsPinterestCompliant { get; private set; } = true;

    /// <summary>
    /// Whether asset meets TikTok requirements
    /// </summary>
    public bool IsTikTokCompliant { get; private set; } = true;

    /// <summary>
    /// Whether asset meets X (Twitter) requirements
    /// </summary>
    public bool IsXCompliant { get; private set; } = true;

    // ==================== Video Metadata (Expanded) ====================

    /// <summary>
    /// Aspect ratio as string (e.g., "16:9", "9:16", "1:1", "4:5")
    /// </summary>
    public string? AspectRatio { get; private set; }

    /// <summary>
    /// Aspect ratio category for quick filtering
    /// </summary>
    public DppAspectRatioCategory AspectRatioCategory { get; private set; }

    /// <summary>
    /// Video codec (e.g., H.264, H.265, AV1)
    /// </summary>
    public string? VideoCodec { get; private set; }

    /// <summary>
    /// Audio codec (e.g., AAC, MP3)
    /// </summary>
    public string? AudioCodec { get; private set; }

    /// <summary>
    /// Frame rate in FPS
    /// </summary>
    public decimal? FrameRate { get; private set; }

    /// <summary>
    /// Video bitrate in kbps
    /// </summary>
    public int? Bitrate { get; private set; }

    // ==================== Platform-Specific Asset References ====================

    /// <summary>
    /// Google Asset resource name (for reference after upload)
    /// </summary>
    public string? GoogleAssetResourceName { get; private set; }

    /// <summary>
    /// Meta/Facebook Asset ID reference
    /// </summary>
    public string? MetaAssetId { get; private set; }

    /// <summary>
    /// LinkedIn Asset URN reference
    /// </summary>
    public string? LinkedInAssetUrn { get; private set; }

    /// <summary>
    /// Pinterest Media ID reference
    /// </summary>
    public string? PinterestMediaId { get; private set; }

    /// <summary>
    /// TikTok Asset ID reference
    /// </summary>
    public string? TikTokAssetId { get; private set; }

    /// <summary>
    /// X Media ID reference
    /// </summary>
    public string? XMediaId { get; private set; }

    /// <summary>
    /// Reddit Media ID reference
    /// </summary>
    public string? RedditMediaId { get; private set; }

    /// <summary>
    /// Tags for organization and search
    /// </summary>
    public virtual ICollection<DppAssetTag> Tags { get; private set; } = new List<DppAssetTag>();

    /// <summary>
    /// Parameterless constructor for materialization; new assets should go through Create so the
    /// name and blob URL checks run.
    /// </summary>
    public DppAsset() { }

    /// <summary>
    /// Creates a new DPP asset
    /// </summary>
    public static DppAsset Create(
        Guid organizationId,
        string name,
        DppAssetType assetType,
        DppAssetCategory category,
        string blobUrl,
        string? fileName = null,
        long fileSizeBytes = 0,
        string? mimeType = null)
    {
        // Whitespace-only names are rejected here, and the stored name is trimmed, so "  Logo "
        // becomes "Logo".
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Asset name is required", nameof(name));
        
        if (string.IsNullOrWhiteSpace(blobUrl))
            throw new ArgumentException("Blob URL is required", nameof(blobUrl));

        // Width, height, duration, aspect ratio and platform IDs start empty; every compliance
        // flag starts true until SetCompliance or SetAllPlatformCompliance lowers it.
        return new DppAsset
        {
            OrganizationId = organizationId,
            Name = name.Trim(),
            AssetType = assetType,
            Category = category,
            BlobUrl = blobUrl,
            FileName = fileName,
            FileSizeBytes = fileSizeBytes,
            MimeType = mimeType,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Updates asset metadata
    /// </summary>
    public void UpdateMetadata(
        string? name = null,
        DppAssetCategory? category = null,
        string? altText = null,
        string? notes = null)
    {
        // A null or blank name keeps the current one, but alt text and notes are always
        // overwritten, so omitting them clears them.
        if (!string.IsNullOrWhiteSpace(name))
            Name = name.Trim();
        
        if (category.HasValue)
            Category = category.Value;
        
        AltText = altText;
        Notes = notes;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Sets media dimensions
    /// </summary>
    public void SetDimensions(int width, int height)
    {
        Width = width;
        Height = height;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Sets video duration
    /// </summary>
    public void SetDuration(int durationSeconds)
    {
        DurationSeconds = durationSeconds;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Sets thumbnail URL
    /// </summary>
    public void SetThumbnail(string thumbnailUrl)
    {
        ThumbnailUrl = thumbnailUrl;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Moves asset to a folder
    /// </summary>
    public void MoveToFolder(Guid? folderId)
    {
        FolderId = folderId;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Increments usage count
    /// </summary>
    public void IncrementUsage()
    {
        UsageCount++;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Marks compliance for platforms
    /// </summary>
    public void SetCompliance(
        bool? metaCompliant = null,
        bool? googleCompliant = null,
        bool? redditCompliant = null,
        string? complianceNotes = null)
    {
        // Only flags that are passed change; the notes are replaced on every call, even by null.
        if (metaCompliant.HasValue) IsMetaCompliant = metaCompliant.Value;
        if (googleCompliant.HasValue) IsGoogleCompliant = googleCompliant.Value;
        if (redditCompliant.HasValue) IsRedditCompliant = redditCompliant.Value;
        ComplianceNotes = complianceNotes;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Updates blob URL (for migrations or CDN changes)
    /// </summary>
    public void UpdateBlobUrl(string newBlobUrl)
    {
        if (string.IsNullOrWhiteSpace(newBlobUrl))
            throw new ArgumentException("Blob URL is required", nameof(newBlobUrl));

        BlobUrl = newBlobUrl;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Sets aspect ratio and category
    /// </summary>
    public void SetAspectRatio(string aspectRatio, DppAspectRatioCategory category)
    {
        AspectRatio = aspectRatio;
        AspectRatioCategory = category;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Calculates aspect ratio from width/height
    /// </summary>
    public void CalculateAspectRatio()
    {
        // Without both dimensions, or with a zero one, nothing is written and UpdatedAt is left as
        // it was.
        if (Width == null || Height == null || Width == 0 || Height == 0)
            return;

        // Example: 1920 x 1080 gives 1.777..., which lands in the 16:9 band; 1200 x 628 gives
        // about 1.91 and is labelled "1.91:1".
        var ratio = (decimal)Width.Value / Height.Value;

        // Common aspect ratios with tolerance
        if (Math.Abs(ratio - 1.0m) < 0.1m)
        {
            AspectRatio = "1:1";
            AspectRatioCategory = DppAspectRatioCategory.Square;
        }
        else if (ratio > 1.5m && ratio < 2.0m)
        {
            // The band is open at both ends, so exactly 1.5 or 2.0 falls through to the raw "W:H"
            // label below.
            AspectRatio = ratio > 1.8m ? "1.91:1" : "16:9";
            AspectRatioCategory = DppAspectRatioCategory.Landscape;
        }
        else if (ratio >= 3.5m)
        {
            // Ratios from 2.0 up to just under 3.5 also miss this branch and get the raw label,
            // e.g. 3000 x 1000 becomes "3000:1000".
            AspectRatio = "4:1";
            AspectRatioCategory = DppAspectRatioCategory.Wide;
        }
        else if (ratio < 1.0m)
        {
            // Ratios from 0.9 up to 1.0 were already caught as square, so this branch only sees
            // values below 0.9; 1080 x 1920 gives 0.5625 and is "9:16", 1080 x 1350 gives 0.8 and
            // is "4:5".
            AspectRatio = ratio < 0.7m ? "9:16" : "4:5";
            AspectRatioCategory = DppAspectRatioCategory.Portrait;
        }
        else
        {
            // Only reached for ratios between 1.1 and 1.5, or 2.0 to 3.5, or exactly 1.5 or 2.0,
            // all above 1, so the category here is in practice Landscape.
            AspectRatio = $"{Width}:{Height}";
            AspectRatioCategory = ratio > 1.0m ? DppAspectRatioCategory.Landscape : DppAspectRatioCategory.Portrait;
        }

        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Sets video technical specs
    /// </summary>
    public void SetVideoSpecs(string? videoCodec, string? audioCodec, decimal? frameRate, int? bitrate)
    {
        VideoCodec = videoCodec;
        AudioCodec = audioCodec;
        FrameRate = frameRate;
        Bitrate = bitrate;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Sets platform-specific asset reference after upload
    /// </summary>
    public void SetPlatformAssetId(DppPlatform platform, string assetId)
    {
        // The three Reddit platform values share one stored ID, so setting any of them overwrites
        // the others. A platform not listed changes nothing but still bumps UpdatedAt.
        switch (platform)
        {
            case DppPlatform.Google:
                GoogleAssetResourceName = assetId;
                break;
            case DppPlatform.Meta:
                MetaAssetId = assetId;
                break;
            case DppPlatform.LinkedIn:
                LinkedInAssetUrn = assetId;
                break;
            case DppPlatform.Pinterest:
                PinterestMediaId = assetId;
                break;
            case DppPlatform.TikTok:
                TikTokAssetId = assetId;
                break;
            case DppPlatform.X:
                XMediaId = assetId;
                break;
            case DppPlatform.Reddit:
            case DppPlatform.RedditAds:
            case DppPlatform.RedditContent:
                RedditMediaId = assetId;
                break;
        }
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Gets platform-specific asset ID
    /// </summary>
    public string? GetPlatformAssetId(DppPlatform platform)
    {
        // Mirrors SetPlatformAssetId; an unlisted platform gives null.
        return platform switch
        {
            DppPlatform.Google => GoogleAssetResourceName,
            DppPlatform.Meta => MetaAssetId,
            DppPlatform.LinkedIn => LinkedInAssetUrn,
            DppPlatform.Pinterest => PinterestMediaId,
            DppPlatform.TikTok => TikTokAssetId,
            DppPlatform.X => XMediaId,
            DppPlatform.Reddit or DppPlatform.RedditAds or DppPlatform.RedditContent => RedditMediaId,
            _ => null
        };
    }

    /// <summary>
    /// Sets platform compliance flags
    /// </summary>
    public void SetAllPlatformCompliance(
        bool? linkedIn = null,
        bool? pinterest = null,
        bool? tikTok = null,
        bool? x = null)
    {
        // Covers the four platforms SetCompliance does not; only the flags that are passed change,
        // and no notes are touched.
        if (linkedIn.HasValue) IsLinkedInCompliant = linkedIn.Value;
        if (pinterest.HasValue) IsPinterestCompliant = pinterest.Value;
        if (tikTok.HasValue) IsTikTokCompliant = tikTok.Value;
        if (x.HasValue) IsXCompliant = x.Value;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Checks if asset is compliant for a specific platform
    /// </summary>
    public bool IsCompliantFor(DppPlatform platform)
    {
        // An unlisted platform counts as compliant because no flag exists for it.
        return platform switch
        {
            DppPlatform.Google => IsGoogleCompliant,
            DppPlatform.Meta => IsMetaCompliant,
            DppPlatform.LinkedIn => IsLinkedInCompliant,
            DppPlatform.Pinterest => IsPinterestCompliant,
            DppPlatform.TikTok => IsTikTokCompliant,
            DppPlatform.X => IsXCompliant,
            DppPlatform.Reddit or DppPlatform.RedditAds or DppPlatform.RedditContent => IsRedditCompliant,
            _ => true
        };
    }
}
