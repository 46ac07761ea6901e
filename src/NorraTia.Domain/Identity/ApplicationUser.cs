using NorraTia.Domain.Entities;
using Microsoft.AspNetCore.Identity;

namespace NorraTia.Domain.Identity;

/// <summary>
/// Application user extending ASP.NET Identity with profile, login, organization membership
/// and billing properties.
/// </summary>
public class ApplicationUser : IdentityUser<Guid>
{
    /// <summary>
    /// Starts empty rather than null, yet PrimaryOrganizationId still uses ?. in case a loader sets
    /// null.
    /// </summary>
    public virtual ICollection<OrganizationMembership> Memberships { get; set; } = new List<OrganizationMembership>();

    /// <summary>
    /// Organization of the user's primary, non-deleted membership.
    /// Derived from the memberships rather than stored.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public Guid? PrimaryOrganizationId =>
        Memberships?.FirstOrDefault(m => m.IsPrimary && !m.DeletedAt.HasValue)?.OrganizationId;

    // Waitlist tracking
    public int? WaitlistPosition { get; set; }
    /// <summary>
    /// Null when the user never joined the waitlist.
    /// </summary>
    public DateTime? WaitlistJoinedAt { get; set; }
    public bool IsActivated { get; set; }
    public Guid? CreatedFromWaitlistId { get; set; }

    // User Profile Fields
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? DisplayName { get; set; }

    /// <summary>
    /// Shares its value with _profileImageUrl through the two property setters.
    /// </summary>
    private string? _profilePictureUrl;

    public string? ProfilePictureUrl
    {
        get => _profilePictureUrl;
        set
        {
            // Each setter writes both fields, so ProfilePictureUrl and ProfileImageUrl always read
            // the same value whichever is set.
            _profilePictureUrl = value;
            _profileImageUrl = value;
        }
    }

    private string? _profileImageUrl;

    public string? ProfileImageUrl
    {
        get => _profileImageUrl;
        set
        {
            // The mirror of the ProfilePictureUrl setter; changing one setter without the other
            // lets the two names disagree.
            _profileImageUrl = value;
            _profilePictureUrl = value;
        }
    }

    public string? Bio { get; set; }
    public string? Location { get; set; }
    public string? Website { get; set; }
    /// <summary>
    /// Stored counts, not derived from a relation, so the code that follows users must keep them
    /// current.
    /// </summary>
    public int FollowerCount { get; set; }
    public int FollowingCount { get; set; }
    public int TotalPoints { get; set; }
    public DateTime? LastActivityAt { get; set; }

    // User preferences stored as JSON
    public Dictionary<string, string>? Preferences { get; set; }

    // Email verification status (IsEmailVerified mirrors IdentityUser.EmailConfirmed; derived alias)
    public bool IsEmailVerified => EmailConfirmed;

    // Profile visibility
    public bool IsPublicProfile { get; set; } = true;

    // Email verification alias mapping to IdentityUser.EmailConfirmed
    public bool EmailVerified
    {
        // A read-write alias over EmailConfirmed; setting it sets the Identity flag itself.
        get => EmailConfirmed;
        set => EmailConfirmed = value;
    }

    // User rank/level
    public string UserRank { get; set; } = "Novice";

    // Audit tracking
    public DateTime? UpdatedAt { get; set; }
    public string? UpdatedBy { get; set; }

    // Refresh token for JWT authentication
    public string? RefreshToken { get; set; }
    public DateTime? RefreshTokenExpiryTime { get; set; }

    // MFA
    public bool IsMfaEnabled { get; set; }
    public string? MfaSecret { get; set; }

    // Creation timestamp
    public DateTime CreatedAt { get; set; }

    // Last login timestamp
    public DateTime? LastLoginAt { get; set; }

    /// <summary>Alias for LastLoginAt.</summary>
    public DateTime? LastLoginDate { get => LastLoginAt; set => LastLoginAt = value; }

    // Account lockout tracking
    public int FailedLoginAttempts { get; set; }
    public DateTime? PasswordChangedDate { get; set; }
    public DateTime? LockoutEndDateUtc { get; set; }

    // Email verification
    public string? EmailVerificationToken { get; set; }

    // Password reset
    public string? PasswordResetToken { get; set; }
    public DateTime? PasswordResetTokenExpiry { get; set; }

    // === Billing bindings ===
    public string? StripeCustomerId { get; set; }
    public string? StripeSubscriptionId { get; set; }

    /// <summary>
    /// Defaults to "User". This string is separate from Identity role membership.
    /// </summary>
    public string Role { get; set; } = "User";

    // === Methods ===
    public void UpdateProfile(string firstName, string lastName, string? bio, string? location, string? website)
    {
        // No value is validated; the strings are stored as given.
        FirstName = firstName;
        LastName = lastName;
        Bio = bio;
        Location = location;
        Website = website;
        // Stamped in UTC.
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateEmail(string email)
    {
        // UserName is kept equal to Email, so a login by user name follows the new address.
        Email = email;
        UserName = email;
        // The normalized fields are upper-cased invariantly for Identity's lookups; email must not
        // be null or ToUpperInvariant throws.
        NormalizedEmail = email.ToUpperInvariant();
        NormalizedUserName = email.ToUpperInvariant();
        UpdatedAt = DateTime.UtcNow;
    }

    public void VerifyEmail()
    {
        // Clearing the token means it cannot confirm the address a second time.
        EmailConfirmed = true;
        EmailVerificationToken = null;
        UpdatedAt = DateTime.UtcNow;
    }

    // === Navigation properties ===
    public virtual ICollection<UserSession> Sessions { get; set; } = new List<UserSession>();
}

/// <summary>
/// User session tracking model.
/// </summary>
public class UserSession
{
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public string? DeviceInfo { get; set; }
    public string? IpAddress { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime LastActivityAt { get; set; }
    public DateTime? ExpiresAt { get; set; }
    /// <summary>
    /// IsActive and ExpiresAt are separate; a session past ExpiresAt is not marked inactive by this
    /// class.
    /// </summary>
    public bool IsActive { get; set; }

    public virtual ApplicationUser? User { get; set; }
}
