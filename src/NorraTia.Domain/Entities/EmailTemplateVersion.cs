/*
 * Captures a point-in-time copy of a template's Version, Subject and BodyHtml, together with who
 * changed it and why. CreateSnapshot reads the template's current values, so to keep the content
 * from before an edit it must be called before the template is changed.
 */
using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

public class EmailTemplateVersion : BaseEntity
{
    public Guid TemplateId { get; set; }
    public int Version { get; set; }
    public string Subject { get; set; } = string.Empty;
    public string BodyHtml { get; set; } = string.Empty;
    public DateTime ChangedAt { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// A required Guid that CreateSnapshot takes as a parameter, so every snapshot names the user
    /// id behind the change.
    /// </summary>
    public Guid ChangedBy { get; set; }
    public string? ChangeReason { get; set; }

    // Navigation
    public virtual EmailTemplate Template { get; set; } = null!;
    public virtual ApplicationUser ChangedByUser { get; set; } = null!;

    public static EmailTemplateVersion CreateSnapshot(EmailTemplate template, Guid changedBy, string? reason = null)
    {
        return new EmailTemplateVersion
        {
            TemplateId = template.Id,
            Version = template.Version,
            Subject = template.Subject,
            BodyHtml = template.BodyHtml,
            ChangedBy = changedBy,
            ChangedAt = DateTime.UtcNow,
            ChangeReason = reason,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
    }
}
