namespace NorraTia.Application.DTOs;

/// <summary>
/// A user's profile as shown to the user and, in search results, to others; the account fields
/// (email, MFA, last login) are set only for the user's own profile.
/// </summary>
public class UserProfileDto
{
    public Guid Id { get; set; }
    public string? Email { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? DisplayName { get; set; }
    public string? PhoneNumber { get; set; }
    public string? Bio { get; set; }
    public string? Location { get; set; }
    public string? Website { get; set; }
    public string? ProfilePictureUrl { get; set; }
    public Guid? OrganizationId { get; set; }
    public string? OrganizationName { get; set; }
    public string Role { get; set; } = string.Empty;
    public int FollowerCount { get; set; }
    public int FollowingCount { get; set; }
    public int TotalPoints { get; set; }
    public string UserRank { get; set; } = string.Empty;
    public DateTime? LastActivityAt { get; set; }
    public bool IsPublicProfile { get; set; }
    public Dictionary<string, string>? Preferences { get; set; }
    public bool IsEmailVerified { get; set; }
    public bool IsMfaEnabled { get; set; }
    public DateTime? LastLogin { get; set; }
    public DateTime? PasswordChangedDate { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}
