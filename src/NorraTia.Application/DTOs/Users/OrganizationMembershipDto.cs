using NorraTia.Domain.Enums;

namespace NorraTia.Application.DTOs.Users;

/// <summary>
/// Summary of an organization membership assigned to a user.
/// </summary>
public class OrganizationMembershipDto
{
    /// <summary>
    /// Identifies the membership record itself; OrganizationId below is the organization it points
    /// to.
    /// </summary>
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public string OrganizationName { get; set; } = string.Empty;
    public OrganizationRole Role { get; set; }
    public bool IsPrimary { get; set; }
    public DateTime JoinedAt { get; set; }
}
