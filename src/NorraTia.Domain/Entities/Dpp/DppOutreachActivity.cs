using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Dpp;

/// <summary>
/// Activity log for collaborator outreach - tracks all interactions
/// </summary>
public class DppOutreachActivity : BaseEntity
{
    /// <summary>
    /// Collaborator ID
    /// </summary>
    public Guid CollaboratorId { get; private set; }
    /// <summary>
    /// Required link; every activity belongs to a collaborator even when no campaign or contact is
    /// given.
    /// </summary>
    public virtual DppCollaborator Collaborator { get; private set; } = null!;

    /// <summary>
    /// Related campaign (optional)
    /// </summary>
    public Guid? CampaignId { get; private set; }
    public virtual DppOutreachCampaign? Campaign { get; private set; }

    /// <summary>
    /// Related outreach contact (optional)
    /// </summary>
    public Guid? OutreachContactId { get; private set; }
    public virtual DppOutreachContact? OutreachContact { get; private set; }

    /// <summary>
    /// Type of activity
    /// </summary>
    public DppOutreachActivityType ActivityType { get; private set; }

    /// <summary>
    /// Activity description/content
    /// </summary>
    public string Description { get; private set; } = string.Empty;

    /// <summary>
    /// Email subject (for email activities)
    /// </summary>
    public string? EmailSubject { get; private set; }

    /// <summary>
    /// Sequence step (for sequence activities)
    /// </summary>
    public int? SequenceStep { get; private set; }

    /// <summary>
    /// SendGrid message ID (for email tracking)
    /// </summary>
    public string? SendGridMessageId { get; private set; }

    /// <summary>
    /// IP address (for email open/click tracking)
    /// </summary>
    public string? IpAddress { get; private set; }

    /// <summary>
    /// User agent (for email open/click tracking)
    /// </summary>
    public string? UserAgent { get; private set; }

    /// <summary>
    /// Clicked URL (for link click tracking)
    /// </summary>
    public string? LinkUrl { get; private set; }

    /// <summary>
    /// JSON metadata for additional context
    /// </summary>
    public string? MetadataJson { get; private set; }

    /// <summary>
    /// When the activity occurred
    /// </summary>
    public DateTime OccurredAt { get; private set; }

    /// <summary>
    /// Public parameterless constructor for materialisation; the factories set OccurredAt and
    /// CreatedAt.
    /// </summary>
    public DppOutreachActivity() { }

    /// <summary>
    /// Base factory; OccurredAt is the call time, not the time reported by the mail provider.
    /// </summary>
    public static DppOutreachActivity Create(
        Guid collaboratorId,
        DppOutreachActivityType activityType,
        string description,
        Guid? campaignId = null,
        Guid? outreachContactId = null)
    {
        return new DppOutreachActivity
        {
            CollaboratorId = collaboratorId,
            CampaignId = campaignId,
            OutreachContactId = outreachContactId,
            ActivityType = activityType,
            Description = description,
            OccurredAt = DateTime.UtcNow,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Only this factory requires a campaign and contact and records the sequence step and provider
    /// message id.
    /// </summary>
    public static DppOutreachActivity CreateEmailSent(
        Guid collaboratorId,
        Guid campaignId,
        Guid outreachContactId,
        string emailSubject,
        int sequenceStep,
        string? sendGridMessageId = null)
    {
        var activity = Create(collaboratorId, DppOutreachActivityType.EmailSent,
            $"Email sent: {emailSubject}", campaignId, outreachContactId);
        activity.EmailSubject = emailSubject;
        activity.SequenceStep = sequenceStep;
        activity.SendGridMessageId = sendGridMessageId;
        return activity;
    }

    /// <summary>
    /// The subject is appended to the description only when given, e.g. "Email opened: Hello" or
    /// plain "Email opened".
    /// </summary>
    public static DppOutreachActivity CreateEmailOpened(
        Guid collaboratorId,
        Guid? campaignId,
        string? emailSubject,
        string? ipAddress = null,
        string? userAgent = null)
    {
        // No contact id is passed, so open events link only to the collaborator and campaign.
        var activity = Create(collaboratorId, DppOutreachActivityType.EmailOpened,
            $"Email opened{(emailSubject != null ? $": {emailSubject}" : "")}", campaignId);
        activity.EmailSubject = emailSubject;
        activity.IpAddress = ipAddress;
        activity.UserAgent = userAgent;
        return activity;
    }

    public static DppOutreachActivity CreateLinkClicked(
        Guid collaboratorId,
        Guid? campaignId,
        string linkUrl,
        string? ipAddress = null,
        string? userAgent = null)
    {
        // The clicked URL is stored in full in both the description and LinkUrl.
        var activity = Create(collaboratorId, DppOutreachActivityType.LinkClicked,
            $"Link clicked: {linkUrl}", campaignId);
        activity.LinkUrl = linkUrl;
        activity.IpAddress = ipAddress;
        activity.UserAgent = userAgent;
        return activity;
    }

    public static DppOutreachActivity CreateReplyReceived(
        Guid collaboratorId,
        Guid? campaignId)
    {
        return Create(collaboratorId, DppOutreachActivityType.ReplyReceived,
            "Reply received", campaignId);
    }

    /// <summary>
    /// Notes have no campaign or contact; the note text becomes the description.
    /// </summary>
    public static DppOutreachActivity CreateNote(
        Guid collaboratorId,
        string note)
    {
        return Create(collaboratorId, DppOutreachActivityType.Note, note);
    }

    /// <summary>
    /// Stored as given with no JSON check, and UpdatedAt is not touched.
    /// </summary>
    public void SetMetadata(string metadataJson)
    {
        MetadataJson = metadataJson;
    }
}
