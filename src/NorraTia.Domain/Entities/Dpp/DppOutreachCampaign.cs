/*
 * Models an organization's outreach campaign as a status, an optional sequence link, targeting
 * filters, a schedule and five running counters. A campaign starts in Draft. Activate, Pause,
 * Complete and Archive set the status directly without checking the current one, so they can be
 * called in any order. The counters either grow by one through the Increment methods or are all
 * overwritten at once by UpdateMetrics, and every change stamps UpdatedAt.
 */
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Dpp;

/// <summary>
/// Outreach campaign - groups contacts and sequences for systematic outreach
/// </summary>
public class DppOutreachCampaign : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public virtual Organization Organization { get; private set; } = null!;

    /// <summary>
    /// Campaign name
    /// </summary>
    public string Name { get; private set; } = string.Empty;

    /// <summary>
    /// Campaign description
    /// </summary>
    public string? Description { get; private set; }

    /// <summary>
    /// Campaign status
    /// </summary>
    public DppCampaignStatus Status { get; private set; }

    /// <summary>
    /// Sequence to use for this campaign
    /// </summary>
    public Guid? SequenceId { get; private set; }
    public virtual DppOutreachSequence? Sequence { get; private set; }

    /// <summary>
    /// Target collaborator types
    /// </summary>
    public DppCollaboratorType? TargetType { get; private set; }

    /// <summary>
    /// Target niche filter
    /// </summary>
    public string? TargetNiche { get; private set; }

    /// <summary>
    /// Minimum followers required
    /// </summary>
    public int? MinFollowers { get; private set; }

    /// <summary>
    /// Maximum followers (for micro/nano targeting)
    /// </summary>
    public int? MaxFollowers { get; private set; }

    /// <summary>
    /// Campaign start date
    /// </summary>
    public DateTime? StartDate { get; private set; }

    /// <summary>
    /// Campaign end date
    /// </summary>
    public DateTime? EndDate { get; private set; }

    /// <summary>
    /// Total contacts in campaign
    /// </summary>
    public int TotalContacts { get; private set; }

    /// <summary>
    /// Emails sent count
    /// </summary>
    public int EmailsSent { get; private set; }

    /// <summary>
    /// Emails opened count
    /// </summary>
    public int EmailsOpened { get; private set; }

    /// <summary>
    /// Responses received count
    /// </summary>
    public int Responses { get; private set; }

    /// <summary>
    /// Successful partnerships count
    /// </summary>
    public int Partnerships { get; private set; }

    // Navigation
    public virtual ICollection<DppOutreachContact> Contacts { get; private set; } = new List<DppOutreachContact>();

    public DppOutreachCampaign() { }

    public static DppOutreachCampaign Create(
        Guid organizationId,
        string name,
        string? description = null)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Campaign name is required", nameof(name));

        // A new campaign always starts as Draft, with every counter at zero and no sequence,
        // targeting or schedule.
        return new DppOutreachCampaign
        {
            OrganizationId = organizationId,
            Name = name.Trim(),
            Description = description,
            Status = DppCampaignStatus.Draft,
            CreatedAt = DateTime.UtcNow
        };
    }

    public void Update(string? name = null, string? description = null)
    {
        // A blank name is ignored. A non-null description, even an empty one, replaces the current
        // one, so the description cannot be set back to null here.
        if (!string.IsNullOrWhiteSpace(name))
            Name = name.Trim();

        if (description != null)
            Description = description;

        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// This takes a non-null id, so once a sequence is linked, this class offers no way to unlink
    /// it.
    /// </summary>
    public void SetSequence(Guid sequenceId)
    {
        SequenceId = sequenceId;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// All four filters are overwritten together, so any omitted argument clears an existing filter
    /// to null. Nothing checks that MinFollowers is at or below MaxFollowers.
    /// </summary>
    public void SetTargeting(DppCollaboratorType? type = null, string? niche = null, int? minFollowers = null, int? maxFollowers = null)
    {
        TargetType = type;
        TargetNiche = niche;
        MinFollowers = minFollowers;
        MaxFollowers = maxFollowers;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Both dates are replaced, so passing null clears a date. Nothing checks that the end comes
    /// after the start.
    /// </summary>
    public void SetSchedule(DateTime? startDate, DateTime? endDate)
    {
        StartDate = startDate;
        EndDate = endDate;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Activate()
    {
        Status = DppCampaignStatus.Active;
        // StartDate is filled only when it is unset. Activating again after Pause keeps the first
        // start time, and a start set by SetSchedule is kept even if it lies in the future.
        if (!StartDate.HasValue)
            StartDate = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Pause()
    {
        Status = DppCampaignStatus.Paused;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Complete()
    {
        Status = DppCampaignStatus.Completed;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Archive()
    {
        Status = DppCampaignStatus.Archived;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Overwrites all five counters with absolute totals, replacing whatever the Increment methods
    /// have added. EmailsOpened changes only through this method.
    /// </summary>
    public void UpdateMetrics(int totalContacts, int emailsSent, int emailsOpened, int responses, int partnerships)
    {
        TotalContacts = totalContacts;
        EmailsSent = emailsSent;
        EmailsOpened = emailsOpened;
        Responses = responses;
        Partnerships = partnerships;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Each Increment method adds one to a single counter without checking the status or any other
    /// counter.
    /// </summary>
    public void IncrementContacts()
    {
        TotalContacts++;
        UpdatedAt = DateTime.UtcNow;
    }

    public void IncrementEmailsSent()
    {
        EmailsSent++;
        UpdatedAt = DateTime.UtcNow;
    }

    public void IncrementResponses()
    {
        Responses++;
        UpdatedAt = DateTime.UtcNow;
    }

    public void IncrementPartnerships()
    {
        Partnerships++;
        UpdatedAt = DateTime.UtcNow;
    }
}
