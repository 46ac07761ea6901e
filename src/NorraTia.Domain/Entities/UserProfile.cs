using NorraTia.Domain.Enums;
using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Represents a user's profile information, social features, and persona state.
/// Supports both social profile functionality and career persona tracking.
/// </summary>
public class UserProfile : BaseEntity
{
    /// <summary>
    /// Links to the ApplicationUser account
    /// </summary>
    public Guid UserId { get; set; }

    /// <summary>
    /// Navigation property to the ApplicationUser
    /// </summary>
    public virtual ApplicationUser User { get; set; } = null!;

    /// <summary>
    /// Display name (may differ from username for privacy)
    /// </summary>
    public string DisplayName { get; set; } = string.Empty;

    /// <summary>
    /// Unique username for social profile URL and @mentions
    /// </summary>
    public string Username { get; set; } = string.Empty;

    /// <summary>
    /// Whether to show in user directory and allow profile visits
    /// </summary>
    public bool IsPublic { get; set; } = true;

    // === Profile Information ===

    /// <summary>
    /// User's bio/description (markdown supported)
    /// </summary>
    public string? Bio { get; set; }

    /// <summary>
    /// Profile picture URL
    /// </summary>
    public string? AvatarUrl { get; set; }

    /// <summary>
    /// Header/cover image URL
    /// </summary>
    public string? HeaderImageUrl { get; set; }

    /// <summary>
    /// User's location (e.g., "Vancouver, BC" or "City, Country")
    /// </summary>
    public string? Location { get; set; }

    /// <summary>
    /// User's website URL
    /// </summary>
    public string? WebsiteUrl { get; set; }

    // === Railroad Interests ===

    /// <summary>
    /// JSON array of interests: ["modeling", "plastic-modeling", "photography", etc.]
    /// </summary>
    public string? Interests { get; set; }

    /// <summary>
    /// JSON array of favorite railroads: ["CN", "Via Rail", "BNSF"]
    /// </summary>
    public string? FavoriteRailroads { get; set; }

    /// <summary>
    /// JSON array of modeling scales: ["N", "HO", "O"]
    /// </summary>
    public string? ModelingScales { get; set; }

    /// <summary>
    /// JSON array of eras: ["Steam", "Early Diesel", "Modern", "Transition"]
    /// </summary>
    public string? ModelingEras { get; set; }

    /// <summary>
    /// Years in railroad hobby/career
    /// </summary>
    public int? YearsInHobby { get; set; }

    // === Social Links ===

    /// <summary>
    /// JSON object of social media links: {"instagram": "@username", "youtube": "channel-url"}
    /// </summary>
    public string? SocialLinks { get; set; }

    // === Privacy Settings ===

    /// <summary>
    /// JSON object of privacy settings
    /// </summary>
    public string? PrivacySettings { get; set; }

    // === Verification & Status ===

    /// <summary>
    /// Admin-verified profile (shows verification badge)
    /// </summary>
    public bool IsVerified { get; set; } = false;

    /// <summary>
    /// Featured on main user directory
    /// </summary>
    public bool IsFeatured { get; set; } = false;

    /// <summary>
    /// Profile completion percentage (calculated field)
    /// </summary>
    public int CompletionPercentage { get; set; } = 0;

    // === Social Stats (cached for performance) ===

    /// <summary>
    /// Cached follower count
    /// </summary>
    public int FollowerCount { get; set; } = 0;

    /// <summary>
    /// Cached following count
    /// </summary>
    public int FollowingCount { get; set; } = 0;

    /// <summary>
    /// Cached posts count
    /// </summary>
    public int PostCount { get; set; } = 0;

    /// <summary>
    /// Cached likes received count
    /// </summary>
    public int LikesReceivedCount { get; set; } = 0;

    /// <summary>
    /// Cached profile views count
    /// </summary>
    public int ProfileViews { get; set; } = 0;

    // === Timestamps ===

    /// <summary>
    /// Last profile update/view
    /// </summary>
    public DateTime? LastActivityAt { get; set; }

    // === Navigation Properties ===

    /// <summary>
    /// Users following this profile
    /// </summary>
    public virtual ICollection<UserFollow> Followers { get; set; } = new List<UserFollow>();

    /// <summary>
    /// Users this profile is following
    /// </summary>
    public virtual ICollection<UserFollow> Following { get; set; } = new List<UserFollow>();

    /// <summary>
    /// Selected career persona (determines initial layout and domain focus)
    /// </summary>
    public TrainingPersona TrainingPersona { get; set; } = TrainingPersona.PlantManager;

    /// <summary>
    /// When the user completed the initial onboarding/persona selection
    /// </summary>
    public DateTime? TrainingOnboardingCompletedAt { get; set; }

    // === Methods ===

    public static UserProfile Create(Guid userId, string username, string displayName)
    {
        // The username is stored lowercased with the invariant culture, so the same name in
        // different casing maps to one value. Null or empty input is not rejected, and a null
        // username throws NullReferenceException. The display name is kept as given.
        return new UserProfile
        {
            UserId = userId,
            Username = username.ToLowerInvariant(),
            DisplayName = displayName,
            IsPublic = true,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Ten fields each weigh 10%, using integer division. For example, 7 filled fields gives 70.
    /// AvatarUrl is counted but HeaderImageUrl and WebsiteUrl are not. The JSON fields count as
    /// filled even when they hold an empty array such as "[]".
    /// </summary>
    public void CalculateCompletion()
    {
        // If a field is added or removed below, this count must change with it, or the percentage
        // will no longer top out at 100.
        var totalFields = 10; // Total important fields
        var completedFields = 0;

        if (!string.IsNullOrEmpty(DisplayName)) completedFields++;
        if (!string.IsNullOrEmpty(Bio)) completedFields++;
        if (!string.IsNullOrEmpty(AvatarUrl)) completedFields++;
        if (!string.IsNullOrEmpty(Location)) completedFields++;
        if (!string.IsNullOrEmpty(Interests)) completedFields++;
        if (!string.IsNullOrEmpty(FavoriteRailroads)) completedFields++;
        if (!string.IsNullOrEmpty(ModelingScales)) completedFields++;
        if (!string.IsNullOrEmpty(ModelingEras)) completedFields++;
        if (YearsInHobby.HasValue) completedFields++;
        if (!string.IsNullOrEmpty(SocialLinks)) completedFields++;

        CompletionPercentage = (completedFields * 100) / totalFields;
    }

    /// <summary>
    /// Increments the counter only. LastActivityAt is not touched.
    /// </summary>
    public void RecordView()
    {
        ProfileViews++;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateActivity()
    {
        LastActivityAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Choosing a persona also marks onboarding complete. Calling it again moves the completion
    /// time forward.
    /// </summary>
    public void SetTrainingPersona(TrainingPersona persona)
    {
        TrainingPersona = persona;
        TrainingOnboardingCompletedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Derived from the timestamp. The TrainingPersona default of PlantManager does not by itself
    /// mean onboarding happened.
    /// </summary>
    public bool HasCompletedTrainingOnboarding => TrainingOnboardingCompletedAt.HasValue;
}
