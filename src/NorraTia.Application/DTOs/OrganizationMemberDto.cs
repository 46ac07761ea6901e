/*
 * One user's membership in an organization: membership and user ids, email and display name, role
 * and status enums, a primary flag, extra permission names, and join and optional invite times.
 */
using NorraTia.Domain.Enums;

namespace NorraTia.Application.DTOs;

public class OrganizationMemberDto
{
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public string UserEmail { get; set; } = string.Empty;
    public string UserDisplayName { get; set; } = string.Empty;
    public OrganizationRole Role { get; set; }
    public MemberStatus Status { get; set; }
    public bool IsPrimary { get; set; }
    public List<string> CustomPermissions { get; set; } = new();
    public DateTime JoinedAt { get; set; }
    public DateTime? InvitedAt { get; set; }
}
