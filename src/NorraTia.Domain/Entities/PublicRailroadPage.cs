using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// The public page of one organization; it is tenant-scoped through OrganizationId.
/// </summary>
public class PublicRailroadPage : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public virtual Organization Organization { get; set; } = null!;

    /// <summary>
    /// SEO-friendly URL slug (e.g., "springfield-model-railroad")
    /// Public URL: {baseUrl}/railroad/springfield-model-railroad
    /// </summary>
    public string UrlSlug { get; set; } = string.Empty;

    /// <summary>
    /// Custom vanity URL (optional, e.g., "springfield-railroad")
    /// Public URL: {baseUrl}/r/springfield-railroad
    /// </summary>
    public string? VanityUrl { get; set; }

    /// <summary>
    /// Custom subdomain (optional, premium feature)
    /// Public URL: https://{subdomain}.{baseDomain}
    /// </summary>
    public string? CustomSubdomain { get; set; }

    /// <summary>
    /// Publication Status
    /// </summary>
    public bool IsPublished { get; set; }
    public DateTime? PublishedAt { get; set; }
    public DateTime? LastModifiedAt { get; set; }

    /// <summary>
    /// Header Information
    /// </summary>
    public string RailroadName { get; set; } = string.Empty;
    public string? Tagline { get; set; } // e.g., "HO Scale Railroad in Springfield, IL"
    public string? Description { get; set; } // Full description with formatting

    /// <summary>
    /// Layout Details
    /// </summary>
    public string? Era { get; set; } // e.g., "1950s", "Modern", "1930s-1960s"
    public string? Scale { get; set; } // e.g., "HO", "N", "O", "G"
    public string? Region { get; set; } // e.g., "Southern California", "New England"
    public string? Theme { get; set; } // e.g., "Prototypical D&RGW", "Freelance", "Real-World Railroad"

    /// <summary>
    /// Layout Style
    /// </summary>
    public string? LayoutStyle { get; set; } // e.g., "24x18 ft", "Multi-deck around walls"
    public string? ConstructionStatus { get; set; } // e.g., "Finished", "Under Construction", "Expanding"

    /// <summary>
    /// Technical Details
    /// </summary>
    public string? LayoutDimensions { get; set; }
    public string? ControlSystem { get; set; } // DCC, Analog, etc.
    public string? TrackPlanUrl { get; set; } // Photo or diagram URL

    /// <summary>
    /// Special Features
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? SpecialFeatures { get; set; } // JSON array of notable features

    /// <summary>
    /// Photo Gallery Settings
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? HeaderImageUrl { get; set; } // Main header photo
    [System.Text.Json.Serialization.JsonIgnore]
    public string? LogoUrl { get; set; } // Club/organization logo
    [System.Text.Json.Serialization.JsonIgnore]
    public string? PrimaryColor { get; set; } // Hex color for theming
    [System.Text.Json.Serialization.JsonIgnore]
    public string? SecondaryColor { get; set; }
    [System.Text.Json.Serialization.JsonIgnore]
    public string? FontFamily { get; set; } // Google Font choice

    /// <summary>
    /// Visitor Information
    /// </summary>
    public bool AcceptVisitors { get; set; }
    public bool RequireAppointment { get; set; }
    public string? ContactEmail { get; set; }
    public string? ContactPhone { get; set; }
    public string? GeneralLocation { get; set; } // City/State or "Contact for address"
    public string? VisitorGuidelines { get; set; }

    /// <summary>
    /// SEO & Social Media
    /// </summary>
    public string? MetaDescription { get; set; }
    [System.Text.Json.Serialization.JsonIgnore]
    public string? MetaKeywords { get; set; }
    [System.Text.Json.Serialization.JsonIgnore]
    public string? OpenGraphImageUrl { get; set; }
    public string? TwitterHandle { get; set; }
    [System.Text.Json.Serialization.JsonIgnore]
    public string? FacebookUrl { get; set; }
    [System.Text.Json.Serialization.JsonIgnore]
    public string? InstagramUrl { get; set; }
    [System.Text.Json.Serialization.JsonIgnore]
    public string? YouTubeUrl { get; set; }

    /// <summary>
    /// Page Generation Settings
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string ThemeName { get; set; } = "Classic"; // Classic, Modern, Heritage, etc.
    [System.Text.Json.Serialization.JsonIgnore]
    public string LayoutTemplate { get; set; } = "Grid"; // Grid, Timeline, Gallery, Minimal
    public bool EnableComments { get; set; } = true;
    public bool ModerateComments { get; set; } = true;
    public bool EnableGuestbook { get; set; } = true;
    public bool EnableNewsletter { get; set; }
    public bool ShowAnalytics { get; set; }
    public bool RemoveBranding { get; set; }

    /// <summary>
    /// Custom content sections
    /// </summary>
    public virtual ICollection<PublicPageSection> Sections { get; set; } = new List<PublicPageSection>();

    /// <summary>
    /// Featured photos to display on public page
    /// </summary>
    public virtual ICollection<PublicPagePhoto> Photos { get; set; } = new List<PublicPagePhoto>();

    /// <summary>
    /// Privacy and visibility settings
    /// </summary>
    public virtual PublicPagePrivacySettings? PrivacySettings { get; set; }

    /// <summary>
    /// Analytics & Engagement
    /// </summary>
    public int TotalViews { get; set; }
    public int UniqueVisitors { get; set; }
    public int FollowerCount { get; set; }
    public DateTime? LastViewedAt { get; set; }

    /// <summary>
    /// Followers, comments and engagement
    /// </summary>
    public virtual ICollection<PublicPageFollower> Followers { get; set; } = new List<PublicPageFollower>();
    public virtual ICollection<PublicPageComment> Comments { get; set; } = new List<PublicPageComment>();
    public virtual ICollection<PublicPageAnalytic> Analytics { get; set; } = new List<PublicPageAnalytic>();

    /// <summary>
    /// The slug is lower-cased here but not otherwise checked; uniqueness has to be enforced
    /// elsewhere.
    /// </summary>
    public static PublicRailroadPage Create(
    Guid organizationId,
    string railroadName,
    string urlSlug)
    {
        return new PublicRailroadPage
        {
            OrganizationId = organizationId,
            RailroadName = railroadName,
            UrlSlug = urlSlug.ToLowerInvariant(),
            IsPublished = false,
            ThemeName = "Classic",
            LayoutTemplate = "Grid",
            EnableComments = true,
            ModerateComments = true,
            EnableGuestbook = true,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// PublishedAt keeps the first publication time across unpublish and republish; LastModifiedAt
    /// is refreshed every time.
    /// </summary>
    public void Publish()
    {
        IsPublished = true;
        PublishedAt ??= DateTime.UtcNow;
        LastModifiedAt = DateTime.UtcNow;
    }

    public void Unpublish()
    {
        IsPublished = false;
        LastModifiedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Uniqueness is decided by the caller. This changes neither UpdatedAt nor LastModifiedAt.
    /// </summary>
    public void RecordView(bool isUniqueVisitor = false)
    {
        TotalViews++;
        if (isUniqueVisitor)
        {
            UniqueVisitors++;
        }
        LastViewedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Precedence is custom subdomain, then vanity URL, then slug. An empty string counts the same
    /// as null for each.
    /// </summary>
    public string GetPublicUrl(string baseUrl, string? baseDomain = null)
    {
        if (string.IsNullOrEmpty(baseUrl))
            throw new ArgumentNullException(nameof(baseUrl));

        // If custom subdomain is set, use it
        if (!string.IsNullOrEmpty(CustomSubdomain))
        {
            // Use provided baseDomain, or extract from baseUrl as fallback (for backward compatibility)
            var domain = baseDomain;
            if (string.IsNullOrEmpty(domain))
            {
                var uri = new Uri(baseUrl);
                domain = uri.Host.StartsWith("www.", StringComparison.OrdinalIgnoreCase)
                    ? uri.Host[4..]
                    : uri.Host;
                if (uri.Port != 443 && uri.Port != 80)
                    domain = $"{domain}:{uri.Port}";
            }
            // The subdomain URL always uses https, even when baseUrl is http.
            return $"https://{CustomSubdomain}.{domain}";
        }

        // If vanity URL is set, use it
        if (!string.IsNullOrEmpty(VanityUrl))
        {
            // baseUrl is joined as given, so a trailing slash produces "//r/".
            return $"{baseUrl}/r/{VanityUrl}";
        }

        // Default slug-based URL
        return $"{baseUrl}/railroad/{UrlSlug}";
    }
}
