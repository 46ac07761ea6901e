using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Dpp;

/// <summary>
/// Individual contact record within an outreach campaign
/// </summary>
public class DppOutreachContact : BaseEntity
{
    /// <summary>
    /// Campaign ID
    /// </summary>
    public Guid CampaignId { get; private set; }
    /// <summary>
    /// Required links to the campaign and the collaborator being reached.
    /// </summary>
    public virtual DppOutreachCampaign Campaign { get; private set; } = null!;

    /// <summary>
    /// Collaborator ID
    /// </summary>
    public Guid CollaboratorId { get; private set; }
    public virtual DppCollaborator Collaborator { get; private set; } = null!;

    /// <summary>
    /// Outreach status
    /// </summary>
    public DppOutreachStatus Status { get; private set; }

    /// <summary>
    /// Current step in sequence (0-indexed)
    /// </summary>
    public int CurrentStep { get; private set; }

    /// <summary>
    /// Next scheduled email time
    /// </summary>
    public DateTime? NextEmailAt { get; private set; }

    /// <summary>
    /// Whether sequence is paused
    /// </summary>
    public bool IsPaused { get; private set; }

    /// <summary>
    /// Reason for pausing (if paused)
    /// </summary>
    public string? PauseReason { get; private set; }

    /// <summary>
    /// Last email sent timestamp
    /// </summary>
    public DateTime? LastEmailSentAt { get; private set; }

    /// <summary>
    /// Last email opened timestamp
    /// </summary>
    public DateTime? LastEmailOpenedAt { get; private set; }

    /// <summary>
    /// Last link clicked timestamp
    /// </summary>
    public DateTime? LastLinkClickedAt { get; private set; }

    /// <summary>
    /// Reply received timestamp
    /// </summary>
    public DateTime? RepliedAt { get; private set; }

    /// <summary>
    /// Custom personalization data (JSON)
    /// </summary>
    public string? PersonalizationJson { get; private set; }

    /// <summary>
    /// Notes about this contact
    /// </summary>
    public string? Notes { get; private set; }

    /// <summary>
    /// Public parameterless constructor for materialisation; Create sets the starting status and
    /// step.
    /// </summary>
    public DppOutreachContact() { }

    public static DppOutreachContact Create(
        Guid campaignId,
        Guid collaboratorId)
    {
        // New contacts start as Identified at step 0 with nothing scheduled.
        return new DppOutreachContact
        {
            CampaignId = campaignId,
            CollaboratorId = collaboratorId,
            Status = DppOutreachStatus.Identified,
            CurrentStep = 0,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Sets the time and step together; the step is not checked against the sequence length.
    /// </summary>
    public void ScheduleNextEmail(DateTime nextEmailAt, int step)
    {
        NextEmailAt = nextEmailAt;
        CurrentStep = step;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Only the first send moves Identified to Contacted; later statuses are left alone.
    /// </summary>
    public void RecordEmailSent()
    {
        LastEmailSentAt = DateTime.UtcNow;
        if (Status == DppOutreachStatus.Identified)
            Status = DppOutreachStatus.Contacted;
        UpdatedAt = DateTime.UtcNow;
    }

    public void RecordEmailOpened()
    {
        LastEmailOpenedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    public void RecordLinkClicked()
    {
        LastLinkClickedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// A reply always sets Responded, whatever the earlier status.
    /// </summary>
    public void RecordReply()
    {
        RepliedAt = DateTime.UtcNow;
        Status = DppOutreachStatus.Responded;
        NextEmailAt = null; // Stop sequence on reply
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetStatus(DppOutreachStatus status)
    {
        Status = status;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Pausing leaves NextEmailAt as it is, so the schedule survives a Resume.
    /// </summary>
    public void Pause(string? reason = null)
    {
        IsPaused = true;
        PauseReason = reason;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Resume()
    {
        IsPaused = false;
        PauseReason = null;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetPersonalization(string personalizationJson)
    {
        PersonalizationJson = personalizationJson;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetNotes(string? notes)
    {
        Notes = notes;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Clears the schedule only; status and step stay unchanged.
    /// </summary>
    public void CompleteSequence()
    {
        NextEmailAt = null;
        UpdatedAt = DateTime.UtcNow;
    }
}
