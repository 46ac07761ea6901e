namespace NorraTia.Application.DTOs.Users;

/// <summary>
/// A user found by the user search.
/// </summary>
public class UserSearchResultDto
{
    public Guid Id { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string? PhotoUrl { get; set; }
    public string? Username { get; set; }
    public bool IsOrganizationMember { get; set; }
    public string? OrganizationRole { get; set; }
}
