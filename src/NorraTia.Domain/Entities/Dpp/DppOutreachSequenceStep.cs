using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Dpp;

/// <summary>
/// Individual step/email in an outreach sequence
/// </summary>
public class DppOutreachSequenceStep : BaseEntity
{
    public Guid SequenceId { get; private set; }
    public virtual DppOutreachSequence Sequence { get; private set; } = null!;

    /// <summary>
    /// Position within the sequence; uniqueness and gaps are not enforced here.
    /// </summary>
    public int Order { get; private set; }
    public string Name { get; private set; } = string.Empty;
    public string Subject { get; private set; } = string.Empty;

    /// <summary>
    /// HTML body of the email
    /// </summary>
    public string Body { get; private set; } = string.Empty;

    /// <summary>
    /// Plain text version of the email (fallback)
    /// </summary>
    public string? PlainTextBody { get; private set; }

    /// <summary>
    /// Days to wait after previous step (0 = immediate)
    /// </summary>
    public int DelayDays { get; private set; }

    /// <summary>
    /// Skip this step if the contact has replied
    /// </summary>
    public bool SkipIfReplied { get; private set; } = true;

    /// <summary>
    /// Skip this step if link was clicked
    /// </summary>
    public bool SkipIfClicked { get; private set; }

    /// <summary>
    /// Whether this step is active
    /// </summary>
    public bool IsActive { get; private set; } = true;

    /// <summary>
    /// A/B test variant (A or B) for split testing
    /// </summary>
    public string? AbTestVariant { get; private set; }

    /// <summary>
    /// Custom template variables (JSON object)
    /// e.g. {"greeting": "Hi", "cta_text": "Learn More", "cta_url": "https://..."}
    /// </summary>
    public string? TemplateVariables { get; private set; }

    // Statistics tracking
    public int Sent { get; private set; }
    /// <summary>
    /// Per-step counters, each raised by its own Increment method; no rate is stored.
    /// </summary>
    public int Opened { get; private set; }
    public int Clicked { get; private set; }
    public int Replied { get; private set; }
    public int Bounced { get; private set; }
    public int Unsubscribed { get; private set; }

    /// <summary>
    /// Public parameterless constructor for materialisation; Create validates and sets CreatedAt.
    /// </summary>
    public DppOutreachSequenceStep() { }

    /// <summary>
    /// Name, subject and body must be non-blank; name and subject are trimmed and the body is kept
    /// as given.
    /// </summary>
    public static DppOutreachSequenceStep Create(
        Guid sequenceId,
        int order,
        string name,
        string subject,
        string body,
        int delayDays = 1)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Step name is required", nameof(name));
        if (string.IsNullOrWhiteSpace(subject))
            throw new ArgumentException("Subject is required", nameof(subject));
        if (string.IsNullOrWhiteSpace(body))
            throw new ArgumentException("Body is required", nameof(body));

        // DelayDays is not range-checked here, unlike SetDelay, so a negative value can come in
        // through Create.
        return new DppOutreachSequenceStep
        {
            SequenceId = sequenceId,
            Order = order,
            Name = name.Trim(),
            Subject = subject.Trim(),
            Body = body,
            DelayDays = delayDays,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Blank name, subject or body is ignored; a non-null plain-text body, even empty, replaces the
    /// old one.
    /// </summary>
    public void UpdateContent(string? name = null, string? subject = null, string? body = null, string? plainTextBody = null)
    {
        if (!string.IsNullOrWhiteSpace(name))
            Name = name.Trim();
        if (!string.IsNullOrWhiteSpace(subject))
            Subject = subject.Trim();
        if (!string.IsNullOrWhiteSpace(body))
            Body = body;
        if (plainTextBody != null)
            PlainTextBody = plainTextBody;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetDelay(int delayDays)
    {
        // Zero is allowed and means the step goes out with no wait.
        if (delayDays < 0)
            throw new ArgumentException("Delay cannot be negative", nameof(delayDays));
        DelayDays = delayDays;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetSkipConditions(bool skipIfReplied, bool skipIfClicked)
    {
        SkipIfReplied = skipIfReplied;
        SkipIfClicked = skipIfClicked;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetOrder(int order)
    {
        Order = order;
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
    /// Stored as given; values other than A or B are not rejected.
    /// </summary>
    public void SetAbTestVariant(string? variant)
    {
        AbTestVariant = variant;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Counters can only go up; nothing here resets or lowers them.
    /// </summary>
    public void IncrementSent() { Sent++; UpdatedAt = DateTime.UtcNow; }
    public void IncrementOpened() { Opened++; UpdatedAt = DateTime.UtcNow; }
    public void IncrementClicked() { Clicked++; UpdatedAt = DateTime.UtcNow; }
    public void IncrementReplied() { Replied++; UpdatedAt = DateTime.UtcNow; }
    public void IncrementBounced() { Bounced++; UpdatedAt = DateTime.UtcNow; }
    public void IncrementUnsubscribed() { Unsubscribed++; UpdatedAt = DateTime.UtcNow; }
}
