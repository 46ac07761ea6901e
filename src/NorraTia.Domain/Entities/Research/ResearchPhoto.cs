/*
 * Describes one photo attached to an entity, recording where it came from, its license, its
 * attribution needs, any local copies and, for contributed photos, contributor and detection
 * details. Three factories set origin, license and attribution together. External photos reference
 * a source and start uncached, while user uploads and contributions point at local storage under a
 * user-granted license. CanCacheLocally decides by origin or license whether SetLocalStorage may
 * proceed. SetAttribution stores a credit line and forces attribution on.
 */
namespace NorraTia.Domain.Entities.Research;

using NorraTia.SharedKernel;

/// <summary>
/// Photo related to an entity (equipment, location, company).
/// Enhanced with license tracking and NorraTia contribution support.
/// </summary>
public class ResearchPhoto : BaseEntity
{
    public string EntityType { get; private set; } = string.Empty;
    public Guid EntityId { get; private set; }

    public Guid? SourceId { get; private set; }
    public PhotoOrigin PhotoOrigin { get; private set; }
    public Guid? UploadedByUserId { get; private set; }
    public string OriginalUrl { get; private set; } = string.Empty;
    public string? Caption { get; private set; }
    public string? Photographer { get; private set; }
    public DateTime? DateTaken { get; private set; }
    public string? Location { get; private set; }
    public string? Era { get; private set; }

    // License tracking
    public PhotoLicenseType LicenseType { get; private set; }
    public string? LicenseUrl { get; private set; }
    /// <summary>
    /// Defaults to true. Each factory then sets it from the license or from the contributor's
    /// attribution preference.
    /// </summary>
    public bool AttributionRequired { get; private set; } = true;
    public string? AttributionText { get; private set; }

    // Local storage
    public string? LocalStorageUrl { get; private set; }
    public string? ThumbnailUrl { get; private set; }
    /// <summary>
    /// True once a local copy is recorded, either at creation for uploads and contributions or
    /// later through SetLocalStorage.
    /// </summary>
    public bool IsCachedLocally { get; private set; }

    // Navigation
    public ResearchSource? Source { get; private set; }
    public Guid? ResearchSourceId { get; private set; }
    public virtual ResearchSource? ResearchSource { get; private set; }

    // NorraTia Contribution Columns
    public string? ContributorDisplayName { get; private set; }
    public Guid? ContributorUserId { get; private set; }
    /// <summary>
    /// Defaults to Anonymous for photos built by the other two factories. Only
    /// CreateFromContribution sets it from the caller.
    /// </summary>
    public NorraTia.Domain.Enums.ContributionAttribution AttributionPreference { get; private set; } = NorraTia.Domain.Enums.ContributionAttribution.Anonymous;
    public bool? IsModel { get; private set; }
    public string? DetectedScale { get; private set; }
    public string? DetectedReportingMark { get; private set; }
    public string? DetectedRoadNumber { get; private set; }
    public string? DetectedOrientation { get; private set; }
    /// <summary>
    /// Stored as supplied to CreateFromContribution. Nothing in this class computes it.
    /// </summary>
    public string? PerceptualHash { get; private set; }

    private ResearchPhoto() { }

    /// <summary>
    /// Creates a photo from external source (Flickr, Wikimedia, etc.).
    /// </summary>
    public static ResearchPhoto CreateFromExternal(
        string entityType,
        Guid entityId,
        string originalUrl,
        Guid sourceId,
        string? caption = null,
        string? era = null,
        string? photographer = null,
        PhotoLicenseType licenseType = PhotoLicenseType.Unknown)
    {
        // AttributionRequired follows the license, and only PublicDomain clears it. So the default
        // Unknown license still requires attribution.
        return new ResearchPhoto
        {
            EntityType = entityType,
            EntityId = entityId,
            SourceId = sourceId,
            PhotoOrigin = PhotoOrigin.External,
            OriginalUrl = originalUrl,
            Caption = caption,
            Era = era,
            Photographer = photographer,
            LicenseType = licenseType,
            AttributionRequired = licenseType != PhotoLicenseType.PublicDomain,
            IsCachedLocally = false
        };
    }

    /// <summary>
    /// Creates a photo uploaded by a user locally.
    /// </summary>
    public static ResearchPhoto CreateFromUserUpload(
        string entityType,
        Guid entityId,
        Guid uploadedByUserId,
        string localStorageUrl,
        string? caption = null)
    {
        // OriginalUrl and LocalStorageUrl both point at the uploaded copy, so the photo counts as
        // cached from the start.
        return new ResearchPhoto
        {
            EntityType = entityType,
            EntityId = entityId,
            PhotoOrigin = PhotoOrigin.UserUpload,
            UploadedByUserId = uploadedByUserId,
            OriginalUrl = localStorageUrl,
            LocalStorageUrl = localStorageUrl,
            Caption = caption,
            LicenseType = PhotoLicenseType.UserGranted,
            AttributionRequired = false,
            IsCachedLocally = true
        };
    }

    /// <summary>
    /// Creates a photo contributed by a NorraTia user via the Contribute wizard.
    /// The photo is uploaded locally and needs attribution based on the user's preference.
    /// </summary>
    public static ResearchPhoto CreateFromContribution(
        string entityType,
        Guid entityId,
        Guid contributorUserId,
        string localStorageUrl,
        NorraTia.Domain.Enums.ContributionAttribution attribution,
        string? displayName = null,
        string? caption = null,
        bool? isModel = null,
        string? detectedScale = null,
        string? detectedReportingMark = null,
        string? detectedRoadNumber = null,
        string? detectedOrientation = null,
        string? perceptualHash = null)
    {
        // The attribution choice drives two fields. Anonymous turns AttributionRequired off and
        // discards displayName, while any other choice keeps the name and requires attribution.
        // UploadedByUserId and ContributorUserId both receive the contributor id.
        return new ResearchPhoto
        {
            EntityType = entityType,
            EntityId = entityId,
            PhotoOrigin = PhotoOrigin.UserUpload,
            UploadedByUserId = contributorUserId,
            ContributorUserId = contributorUserId,
            OriginalUrl = localStorageUrl,
            LocalStorageUrl = localStorageUrl,
            Caption = caption,
            LicenseType = PhotoLicenseType.UserGranted,
            AttributionRequired = attribution != NorraTia.Domain.Enums.ContributionAttribution.Anonymous,
            AttributionPreference = attribution,
            ContributorDisplayName = attribution == NorraTia.Domain.Enums.ContributionAttribution.Anonymous ? null : displayName,
            IsCachedLocally = true,
            IsModel = isModel,
            DetectedScale = detectedScale,
            DetectedReportingMark = detectedReportingMark,
            DetectedRoadNumber = detectedRoadNumber,
            DetectedOrientation = detectedOrientation,
            PerceptualHash = perceptualHash
        };
    }

    public void RepointEntity(string entityType, Guid entityId)
    {
        if (string.IsNullOrWhiteSpace(entityType)) throw new ArgumentException("Entity type cannot be empty", nameof(entityType));
        EntityType = entityType;
        EntityId = entityId;
    }

    /// <summary>
    /// Either test is enough. UserUpload or NorraTia origin passes whatever the license; otherwise
    /// the license must be one of the five listed. For example, an external photo with an Unknown
    /// license returns false.
    /// </summary>
    public bool CanCacheLocally()
    {
        return PhotoOrigin == PhotoOrigin.UserUpload ||
               PhotoOrigin == PhotoOrigin.NorraTia ||
               LicenseType == PhotoLicenseType.PublicDomain ||
               LicenseType == PhotoLicenseType.CcBy ||
               LicenseType == PhotoLicenseType.CcBySa ||
               LicenseType == PhotoLicenseType.CcByNc ||
               LicenseType == PhotoLicenseType.FairUse;
    }

    /// <summary>
    /// Throws before changing anything when caching is not allowed, so a refused call leaves
    /// LocalStorageUrl, ThumbnailUrl and IsCachedLocally as they were. Leaving out thumbnailUrl on
    /// an allowed call clears any earlier thumbnail.
    /// </summary>
    public void SetLocalStorage(string localStorageUrl, string? thumbnailUrl = null)
    {
        if (!CanCacheLocally())
            throw new InvalidOperationException("Cannot cache photo locally due to license restrictions");

        LocalStorageUrl = localStorageUrl;
        ThumbnailUrl = thumbnailUrl;
        IsCachedLocally = true;
    }

    /// <summary>
    /// Marks attribution as required even for public-domain or anonymous photos, and replaces any
    /// earlier text.
    /// </summary>
    public void SetAttribution(string attributionText)
    {
        AttributionText = attributionText;
        AttributionRequired = true;
    }
}
