/*
 * Holds one archive record tied to an organization, with plain properties only. Its nullable dates
 * stay null until a value is assigned.
 */
namespace NorraTia.Application.DTOs;

public class ArchiveDto
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public string Title { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? Category { get; set; }
    public DateTime? ArchiveDate { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public DateTime? DeletedAt { get; set; }
}
