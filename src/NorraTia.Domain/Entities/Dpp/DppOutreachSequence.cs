using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Dpp;

/// <summary>
/// Email sequence for outreach campaigns
/// </summary>
public class DppOutreachSequence : BaseEntity, ITenantEntity
{
    /// <summary>
    /// Tenant key; settable from outside, unlike the other properties.
    /// </summary>
    public Guid OrganizationId { get; set; }
    public virtual Organization Organization { get; private set; } = null!;

    public string Name { get; private set; } = string.Empty;
    public string? Description { get; private set; }
    public bool IsActive { get; private set; }
    public bool IsTemplate { get; private set; }
    /// <summary>
    /// IANA zone id used when no other zone is set.
    /// </summary>
    public string TimeZone { get; private set; } = "America/Los_Angeles";

    /// <summary>
    /// Sender name for emails in this sequence
    /// </summary>
    public string? SenderName { get; private set; }

    /// <summary>
    /// Sender email address for emails in this sequence
    /// </summary>
    public string? SenderEmail { get; private set; }

    /// <summary>
    /// Reply-to email address (if different from sender)
    /// </summary>
    public string? ReplyToEmail { get; private set; }

    /// <summary>
    /// Send schedule - days of week when emails can be sent (JSON array: ["Monday", "Tuesday", ...])
    /// Empty/null = all days allowed
    /// </summary>
    public string? SendDays { get; private set; }

    /// <summary>
    /// Send schedule - earliest time of day to send (HH:mm format, 24-hour)
    /// </summary>
    public string? SendTimeStart { get; private set; }

    /// <summary>
    /// Send schedule - latest time of day to send (HH:mm format, 24-hour)
    /// </summary>
    public string? SendTimeEnd { get; private set; }

    // Navigation
    public virtual ICollection<DppOutreachSequenceStep> Steps { get; private set; } = new List<DppOutreachSequenceStep>();

    public DppOutreachSequence() { }

    public static DppOutreachSequence Create(Guid organizationId, string name, string? description = null)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Sequence name is required", nameof(name));

        // New sequences start inactive and must be activated on purpose.
        return new DppOutreachSequence
        {
            OrganizationId = organizationId,
            Name = name.Trim(),
            Description = description,
            IsActive = false,
            CreatedAt = DateTime.UtcNow
        };
    }

    public void Update(string? name = null, string? description = null)
    {
        if (!string.IsNullOrWhiteSpace(name))
            Name = name.Trim();
        if (description != null)
            Description = description;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Email addresses are lower-cased with the invariant culture; passing null clears them.
    /// </summary>
    public void SetSenderInfo(string? senderName, string? senderEmail, string? replyToEmail = null)
    {
        SenderName = senderName;
        SenderEmail = senderEmail?.ToLowerInvariant();
        ReplyToEmail = replyToEmail?.ToLowerInvariant();
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// A null or empty timeZone keeps the current zone, but the other three are always overwritten,
    /// so null clears them; formats are not checked.
    /// </summary>
    public void SetSchedule(string? timeZone = null, string? sendDays = null, string? sendTimeStart = null, string? sendTimeEnd = null)
    {
        if (!string.IsNullOrEmpty(timeZone))
            TimeZone = timeZone;
        SendDays = sendDays;
        SendTimeStart = sendTimeStart;
        SendTimeEnd = sendTimeEnd;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Activate()
    {
        IsActive = true;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Deactivate()
    {
        IsActive = false;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// There is no method that clears IsTemplate.
    /// </summary>
    public void MarkAsTemplate()
    {
        IsTemplate = true;
        UpdatedAt = DateTime.UtcNow;
    }
}
