/*
 * Records one security-related action against a user, with optional request details and the id of
 * whoever performed it. Both ids link to ApplicationUser rows. Severity defaults to "Medium", and
 * CreatedAt is never set in this class.
 */
using System.ComponentModel.DataAnnotations.Schema;
using NorraTia.Domain.Identity;

namespace NorraTia.Domain.Entities;

public class SecurityEvent
{
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public string EventType { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string? IpAddress { get; set; }
    public string? UserAgent { get; set; }
    public string? Metadata { get; set; }
    public string Severity { get; set; } = "Medium";
    public Guid? PerformedBy { get; set; }
    public DateTime CreatedAt { get; set; }

    [ForeignKey("UserId")]
    public ApplicationUser User { get; set; } = null!;

    [ForeignKey("PerformedBy")]
    public ApplicationUser? PerformedByUser { get; set; }
}
