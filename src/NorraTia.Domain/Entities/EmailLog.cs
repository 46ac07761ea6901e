/*
 * Logs one individually sent email and its delivery lifecycle, using a plain string Status rather
 * than an enum. Create starts each log as Queued. MarkAsSent, MarkAsFailed and MarkAsBounced
 * overwrite Status, while MarkAsOpened and MarkAsClicked set their timestamp only the first time
 * and leave Status alone.
 */
using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

public class EmailLog : BaseEntity
{
    public Guid? TemplateId { get; set; }
    public string ToEmail { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;
    public string BodyHtml { get; set; } = string.Empty;
    public string Status { get; set; } = "Queued"; // Queued, Sent, Failed, Bounced
    public string? SendGridMessageId { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Create stamps this at creation while the entry is still Queued, and MarkAsSent does not
    /// change it.
    /// </summary>
    public DateTime SentAt { get; set; } = DateTime.UtcNow;
    
    // Analytics fields
    public string? RenderedVariables { get; set; } // JSON of variables used
    public bool TrackingEnabled { get; set; }
    public bool TrackingConsented { get; set; }
    public Guid? SentBy { get; set; }
    public DateTime? OpenedAt { get; set; }
    public DateTime? ClickedAt { get; set; }
    public DateTime? BouncedAt { get; set; }

    // Navigation
    public virtual EmailTemplate? Template { get; set; }
    public virtual ApplicationUser? Sender { get; set; }

    public static EmailLog Create(string toEmail, string subject, string bodyHtml, 
        Guid? templateId = null, bool trackingEnabled = false, bool trackingConsented = false, Guid? sentBy = null)
    {
        return new EmailLog
        {
            TemplateId = templateId,
            ToEmail = toEmail,
            Subject = subject,
            BodyHtml = bodyHtml,
            Status = "Queued",
            TrackingEnabled = trackingEnabled,
            TrackingConsented = trackingConsented,
            SentBy = sentBy,
            SentAt = DateTime.UtcNow,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
    }

    public void MarkAsSent(string? sendGridMessageId = null)
    {
        Status = "Sent";
        // The message id is overwritten even when null is passed.
        SendGridMessageId = sendGridMessageId;
        UpdatedAt = DateTime.UtcNow;
    }

    public void MarkAsFailed(string errorMessage)
    {
        // ErrorMessage keeps the last failure text, and MarkAsSent does not clear it.
        Status = "Failed";
        ErrorMessage = errorMessage;
        UpdatedAt = DateTime.UtcNow;
    }
    
    public void MarkAsOpened()
    {
        // Only the first open is recorded. Later calls leave both OpenedAt and UpdatedAt
        // unchanged, so repeated open events have no effect.
        if (OpenedAt == null)
        {
            OpenedAt = DateTime.UtcNow;
            UpdatedAt = DateTime.UtcNow;
        }
    }
    
    public void MarkAsClicked()
    {
        if (ClickedAt == null)
        {
            ClickedAt = DateTime.UtcNow;
            UpdatedAt = DateTime.UtcNow;
        }
    }
    
    public void MarkAsBounced()
    {
        // Bounced replaces any earlier status, including Sent, and BouncedAt is restamped on every
        // call.
        Status = "Bounced";
        BouncedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }
}
