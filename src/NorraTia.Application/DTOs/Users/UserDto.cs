namespace NorraTia.Application.DTOs.Users;

/// <summary>
/// A user with the organizations they belong to.
/// </summary>
public class UserDto
{
    public Guid Id { get; set; }
    public string? UserName { get; set; }
    public string? Email { get; set; }
    public string? DisplayName { get; set; }
    public List<OrganizationMembershipDto> Organizations { get; set; } = new();
}
