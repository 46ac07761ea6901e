/*
 * Defines a reusable email template identified by a slug Name, with subject, HTML body, activation
 * and version state, and links to its version snapshots and send logs. Create builds an active
 * template at version 1 and validates it before returning, so any instance from Create has all
 * five text fields non-blank.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

public class EmailTemplate : BaseEntity
{
    public string Name { get; set; } = string.Empty;               // Slug (e.g., "user-welcome")
    public string FriendlyName { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;           // Kept as string — no Enum for categories
    public string Subject { get; set; } = string.Empty;
    public string BodyHtml { get; set; } = string.Empty;
    public string? Variables { get; set; }                        // JSON: available template vars
    public bool IsSystemTemplate { get; set; }
    public bool IsActive { get; set; } = true;
    /// <summary>
    /// Starts at 1. EmailTemplateVersion.CreateSnapshot copies this number, so it identifies which
    /// content a snapshot holds.
    /// </summary>
    public int Version { get; set; } = 1;
    
    // Plan-aware template locking (comma-separated tier names)
    public string? AllowedPlanTiers { get; set; }

    // Navigation
    public virtual ICollection<EmailTemplateVersion> Versions { get; set; } = new List<EmailTemplateVersion>();
    public virtual ICollection<EmailLog> EmailLogs { get; set; } = new List<EmailLog>();

    public static EmailTemplate Create(
        string name, string friendlyName, string category, string subject, string bodyHtml,
        bool isSystemTemplate = false, string? createdBy = null)
    {
        var template = new EmailTemplate
        {
            Name = name,
            FriendlyName = friendlyName,
            Category = category,
            Subject = subject,
            BodyHtml = bodyHtml,
            IsSystemTemplate = isSystemTemplate,
            IsActive = true,
            Version = 1,
            CreatedBy = createdBy,
            UpdatedBy = createdBy,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
        // Validation runs on the built object, so a blank field throws ArgumentException and
        // nothing is returned.
        template.Validate();
        return template;
    }

    private void Validate()
    {
        // Checks run in declaration order and the first blank field wins. A template with both a
        // blank FriendlyName and a blank Subject, for example, reports FriendlyName.
        if (string.IsNullOrWhiteSpace(Name))
            throw new ArgumentException("Template name is required", nameof(Name));
        if (string.IsNullOrWhiteSpace(FriendlyName))
            throw new ArgumentException("Friendly name is required", nameof(FriendlyName));
        if (string.IsNullOrWhiteSpace(Category))
            throw new ArgumentException("Category is required", nameof(Category));
        if (string.IsNullOrWhiteSpace(Subject))
            throw new ArgumentException("Subject is required", nameof(Subject));
        if (string.IsNullOrWhiteSpace(BodyHtml))
            throw new ArgumentException("Body HTML is required", nameof(BodyHtml));
    }
}
