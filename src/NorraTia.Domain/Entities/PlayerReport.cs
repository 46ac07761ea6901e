/*
 * Holds one tenant-scoped moderation report filed by one user against another, and moves it
 * through a small status workflow. Create fixes the parties, category, severity and text, and
 * starts the report as Pending. Assign moves it to Investigating, and Review or MarkAsDuplicate
 * then close it or re-status it, each guarded by the current Status. NotifyReporter, AddEvidence
 * and SetPriority change side fields without touching Status. Every mutating method stamps
 * UpdatedAt from the UTC clock.
 */
using NorraTia.Domain.Enums;
using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

public class PlayerReport : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public virtual Organization Organization { get; set; } = null!;

    // Reporter info (who submitted the report)
    public Guid ReporterId { get; set; }
    public virtual ApplicationUser Reporter { get; set; } = null!;
    /// <summary>
    /// Create stores ReporterId whether or not this is true, so the flag only records the
    /// reporter's choice and does not clear the id.
    /// </summary>
    public bool IsAnonymous { get; set; }
    
    // Reported player
    public Guid ReportedPlayerId { get; set; }
    public virtual ApplicationUser ReportedPlayer { get; set; } = null!;
    
    public PlayerReportCategory Category { get; set; }
    public string? Subcategory { get; set; } // Optional detailed category
    public PlayerReportSeverity Severity { get; set; }
    
    // Context of the report
    public DateTime? IncidentTimestamp { get; set; } = null!; // When the incident occurred
    public Guid? GameSessionId { get; set; } // If reported during a game session
    public Guid? ChatMessageId { get; set; } // If report is about a chat message
    public string? PageUrl { get; set; } // URL where the issue occurred
    public string? ComponentContext { get; set; } // Component where the issue occurred
    
    // Evidence
    public bool HasEvidence { get; set; }
    public string? EvidenceUrls { get; set; } // JSON array of evidence URLs
    public string? ChatLogUrl { get; set; } // URL to chat log if relevant
    public string? SystemSnapshot { get; set; } // JSON snapshot of relevant system state
    
    // Moderation
    public PlayerReportStatus Status { get; set; } = PlayerReportStatus.Pending;
    /// <summary>
    /// Filled only by SetPriority, with one of Critical, High, Normal or Low, and it stays null
    /// until that method is called, since Create does not call it.
    /// </summary>
    public string? Priority { get; set; } // Auto-calculated priority for moderation queue
    public bool AutoModerated { get; set; } // Was this auto-approved/rejected by system
    public string? AutoModerationReason { get; set; }
    
    public Guid? AssignedToModeratorId { get; set; }
    public virtual ApplicationUser? AssignedToModerator { get; set; }
    public DateTime? AssignedAt { get; set; }
    
    public DateTime? ReviewedAt { get; set; }
    public Guid? ReviewedBy { get; set; }
    public virtual ApplicationUser? Reviewer { get; set; }
    
    public string? ActionTaken { get; set; } // What action was taken on the report
    public string? ActionReason { get; set; } // Reason for the action taken
    public string? ModeratorNotes { get; set; } // Internal notes for moderators
    
    // Notification
    public bool ReporterNotified { get; set; }
    public DateTime? ReporterNotifiedAt { get; set; }
    
    // Duplicate Detection
    public Guid? DuplicateOfReportId { get; set; }
    public virtual PlayerReport? DuplicateOfReport { get; set; }
    public bool IsDuplicate { get; set; }
    
    // Audit
    public DateTime SubmittedAt { get; set; }
    public DateTime? ResolvedAt { get; set; }
    
    // Content
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    
    // Factory method
    public static PlayerReport Create(
        Guid organizationId,
        Guid reporterId,
        Guid reportedPlayerId,
        PlayerReportCategory category,
        PlayerReportSeverity severity,
        string title,
        string description,
        bool isAnonymous = false)
    {
        // Self-reports are rejected before any object is built, so a report made through Create
        // always names two different users.
        if (reporterId == reportedPlayerId)
            throw new InvalidOperationException("Reporter and reported player cannot be the same.");

        // Id comes from SequentialGuid, and Status is set to Pending here as well as by the
        // property default.
        return new PlayerReport
        {
            Id = SequentialGuid.NewGuid(),
            OrganizationId = organizationId,
            ReporterId = reporterId,
            ReportedPlayerId = reportedPlayerId,
            Category = category,
            Severity = severity,
            Title = title,
            Description = description,
            IsAnonymous = isAnonymous,
            Status = PlayerReportStatus.Pending,
            SubmittedAt = DateTime.UtcNow,
            CreatedAt = DateTime.UtcNow
        };
    }

    // Business methods
    public void Assign(Guid moderatorId)
    {
        // Only the two closing outcomes block assignment. Any other status is forced to
        // Investigating, and a repeat call replaces the moderator and AssignedAt.
        if (Status == PlayerReportStatus.Dismissed || Status == PlayerReportStatus.ActionTaken)
            throw new InvalidOperationException($"Cannot assign report with status {Status}.");

        AssignedToModeratorId = moderatorId;
        AssignedAt = DateTime.UtcNow;
        Status = PlayerReportStatus.Investigating;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Review(
        Guid reviewerId,
        string actionTaken,
        string actionReason,
        string notes,
        PlayerReportStatus newStatus)
    {
        // Review is allowed straight from Pending, so assignment is not a required step. newStatus
        // is not checked and is stored as given.
        if (Status != PlayerReportStatus.Investigating && Status != PlayerReportStatus.Pending)
            throw new InvalidOperationException($"Cannot review report with status {Status}.");

        ReviewedAt = DateTime.UtcNow;
        ReviewedBy = reviewerId;
        ActionTaken = actionTaken;
        ActionReason = actionReason;
        ModeratorNotes = notes;
        Status = newStatus;

        // ResolvedAt is stamped only for the two closing outcomes. Reviewing into any other status
        // leaves ResolvedAt at its earlier value.
        if (newStatus == PlayerReportStatus.ActionTaken || newStatus == PlayerReportStatus.Dismissed)
            ResolvedAt = DateTime.UtcNow;

        UpdatedAt = DateTime.UtcNow;
    }

    public void MarkAsDuplicate(Guid originalReportId)
    {
        // Allowed only while the report is still open; the report then moves to Duplicate and
        // counts as resolved at once.
        if (Status != PlayerReportStatus.Pending && Status != PlayerReportStatus.Investigating)
            throw new InvalidOperationException($"Cannot mark report as duplicate with status {Status}.");

        DuplicateOfReportId = originalReportId;
        IsDuplicate = true;
        Status = PlayerReportStatus.Duplicate;
        ResolvedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// There is no status guard and the call can be repeated; each call moves ReporterNotifiedAt to
    /// the latest time.
    /// </summary>
    public void NotifyReporter()
    {
        ReporterNotified = true;
        ReporterNotifiedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    public void AddEvidence(string evidenceUrl)
    {
        HasEvidence = true;

        // Example: with EvidenceUrls null, adding a gives ["a"]; adding b then strips the closing
        // bracket and appends, giving ["a","b"].
        if (string.IsNullOrEmpty(EvidenceUrls))
            EvidenceUrls = $"[\"{evidenceUrl}\"]";
        else
            EvidenceUrls = EvidenceUrls.TrimEnd(']') + $",\"{evidenceUrl}\"]";

        UpdatedAt = DateTime.UtcNow;
    }

    // Priority calculation helper
    public void SetPriority()
    {
        // Arms are tried top to bottom, so Critical and High win whatever the category. Example:
        // Medium with Harassment gives High, Medium with any other category falls through to
        // Normal, and Low always gives Low. The result is not recomputed when Severity or Category
        // change later, so this must be called again.
        Priority = (Severity, Category) switch
        {
            (PlayerReportSeverity.Critical, _) => "Critical",
            (PlayerReportSeverity.High, _) => "High",
            (PlayerReportSeverity.Medium, PlayerReportCategory.Harassment or PlayerReportCategory.Cheating) => "High",
            (PlayerReportSeverity.Low, _) => "Low",
            _ => "Normal"
        };
        UpdatedAt = DateTime.UtcNow;
    }
}
