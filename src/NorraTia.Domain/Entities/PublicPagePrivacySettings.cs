using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Per-page privacy switches; the property initialisers and CreateDefault give the same starting
/// values.
/// </summary>
public class PublicPagePrivacySettings : BaseEntity
{
    public Guid PublicRailroadPageId { get; set; }
    public virtual PublicRailroadPage PublicRailroadPage { get; set; } = null!;

    /// <summary>
    /// Display Settings - What to Show Publicly
    /// </summary>
    public bool ShowRealName { get; set; } = false; // Show member name vs organization name only
    /// <summary>
    /// The default shows only the state, not the city or the exact address.
    /// </summary>
    public LocationDisplayLevel ShowLocation { get; set; } = LocationDisplayLevel.StateOnly;
    public bool ShowEmail { get; set; } = false;
    public bool ShowPhone { get; set; } = false;

    /// <summary>
    /// What Content is Visible
    /// </summary>
    public bool ShowRoster { get; set; } = true;
    public bool ShowValues { get; set; } = false; // Equipment values often kept private
    public bool ShowPurchaseInfo { get; set; } = false; // Purchase dates, where bought - private
    public bool ShowConditions { get; set; } = true;
    public bool ShowManufacturers { get; set; } = true;
    public bool ShowModelNumbers { get; set; } = true;
    public bool ShowAcquisitionDates { get; set; } = false;
    public bool ShowNotes { get; set; } = false;

    /// <summary>
    /// Photo Permissions
    /// </summary>
    public bool RequirePhotoApproval { get; set; } = true;
    public bool AllowPhotoDownloads { get; set; } = false;
    public bool WatermarkPhotos { get; set; } = true;
    public bool ShowPhotoMetadata { get; set; } = true;
    /// <summary>
    /// Kept off by default because photo locations could reveal where trains are kept.
    /// </summary>
    public bool ShowPhotoLocations { get; set; } = false; // Exact trains locations - security

    /// <summary>
    /// Visitor Permissions
    /// </summary>
    public bool AcceptVisitors { get; set; } = true;
    public bool RequireAppointment { get; set; } = true;
    public bool RequireScreening { get; set; } = true; // Registration form for visitors
    public bool ShowExactAddress { get; set; } = false;
    /// <summary>
    /// Off by default; contact goes through a form instead of direct messaging.
    /// </summary>
    public bool AllowMessaging { get; set; } = false; // Contact form instead

    /// <summary>
    /// Community Features
    /// </summary>
    public bool AllowComments { get; set; } = true;
    public bool AllowFollowers { get; set; } = true;
    public bool AllowSharing { get; set; } = true;
    public bool ShowActivityFeed { get; set; } = true;
    public bool ShowFollowerCount { get; set; } = true;

    /// <summary>
    /// Access Control
    /// </summary>
    public bool HideFromSearchEngines { get; set; } = false;
    /// <summary>
    /// These access restrictions are independent flags; this class does not define any order
    /// between them.
    /// </summary>
    public bool RequireLoginToView { get; set; } = false;
    public bool RestrictToFollowers { get; set; } = false;
    public bool RestrictToMembers { get; set; } = false; // Only show to NorraTia members

    /// <summary>
    /// Wishlist & Trading Privacy
    /// </summary>
    public bool ShowWishlistOnPublicPage { get; set; } = true;
    /// <summary>
    /// Anonymous claiming is on by default, while RequireEmailToClaim still asks for an email as an
    /// anti-spam step.
    /// </summary>
    public bool AllowAnonymousClaiming { get; set; } = true; // Don't require login to claim items
    public bool ShowWishlistPrices { get; set; } = true; // Show target prices to visitors
    public bool RequireEmailToClaim { get; set; } = true; // Anti-spam measure
    /// <summary>
    /// Off by default so that who claimed what stays hidden, which protects surprises.
    /// </summary>
    public bool ShowClaimedItems { get; set; } = false; // Show who claimed what (usually keep private to protect surprises)

    /// <summary>
    /// Create default privacy settings
    /// </summary>
    public static PublicPagePrivacySettings CreateDefault(Guid publicRailroadPageId)
    {
        // This repeats the initialiser defaults explicitly. Flags not listed here, such as
        // ShowManufacturers and RestrictToMembers, keep their initialiser values.
        return new PublicPagePrivacySettings
        {
            PublicRailroadPageId = publicRailroadPageId,
            ShowRealName = false, // Hide personal names, show org name
            ShowLocation = LocationDisplayLevel.StateOnly,
            ShowEmail = false,
            ShowPhone = false,
            ShowRoster = true,
            ShowValues = false,
            ShowPurchaseInfo = false,
            ShowConditions = true,
            RequirePhotoApproval = true,
            WatermarkPhotos = true,
            AllowPhotoDownloads = false,
            AcceptVisitors = true,
            RequireAppointment = true,
            RequireScreening = true,
            AllowComments = true,
            AllowFollowers = true,
            AllowSharing = true,
            ShowActivityFeed = true,

            // Wishlist & Trading Privacy 
            ShowWishlistOnPublicPage = true,
            AllowAnonymousClaiming = true,
            ShowWishlistPrices = true,
            RequireEmailToClaim = true,
            ShowClaimedItems = false,

            CreatedAt = DateTime.UtcNow
        };
    }
}
