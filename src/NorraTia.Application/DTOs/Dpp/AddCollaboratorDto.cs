using NorraTia.Domain.Enums;

namespace NorraTia.Application.DTOs.Dpp;

/// <summary>
/// Details for adding a collaborator (creator, partner) to an organisation's outreach list.
/// </summary>
public class AddCollaboratorDto
{
    public Guid OrganizationId { get; set; }
    public string Name { get; set; } = string.Empty;
    public DppCollaboratorType Type { get; set; }
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public string? Company { get; set; }
    public string? Website { get; set; }
    public string? SocialHandles { get; set; }
    public int? FollowerCount { get; set; }
    public string? Notes { get; set; }
    public string? Tags { get; set; }
}
