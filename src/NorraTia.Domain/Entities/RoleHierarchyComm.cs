using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;
using System.Text.Json;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Historical communication artifact (GO, SO, TN, OR).
/// The target recipients (ToPersonaIds) are stored as JSON array for simplicity.
/// Historical to historical messages — models organizational accountability and cascading commands.
/// </summary>
public class RoleHierarchyComm : BaseEntity, ITenantEntity
{
    /// <summary>
    /// When the historical event occurred (not when it was recorded).
    /// </summary>
    public DateTime OccurredAt { get; private set; }
    
    /// <summary>
    /// Era selects the period styling applied to the message.
    /// </summary>
    public RailroadEra Era { get; private set; }
    public CommArtifactType ArtifactType { get; private set; }
    
    /// <summary>
    /// Persona from which this communication is issued.
    /// </summary>
    public Guid? FromPersonaId { get; private set; }
    
    /// <summary>
    /// Alternative: User-based sender (for digital communications).
    /// </summary>
    public Guid? FromUserId { get; private set; }
    
    /// <summary>
    /// Personal/Role targets as JSON array (RolePersonaIds or PersonalPersonaIds).
    /// </summary>
    public string ToPersonaIdsJson { get; private set; } = "[]";
    
    public string Subject { get; private set; } = string.Empty;
    
    /// <summary>
    /// Form fields and answers (JSON) based on communication template.
    /// </summary>
    public string BodyJson { get; private set; } = "{}";
    
    /// <summary>
    /// Acknowledgement lifecycle status.
    /// </summary>
    public CommStatus Status { get; private set; }
    
    /// <summary>
    /// When acknowledgement/dispute/action was recorded.
    /// </summary>
    public DateTime? AcknowledgedAt { get; private set; }
    
    public Guid OrganizationId { get; set; }

    private RoleHierarchyComm() { } // EF

    /// <summary>
    /// Send a communication to personal targets within an organization.
    /// </summary>
    /// <param name="organizationId">Owning organization</param>
    /// <param name="artifactType">Type of communication (GO, SO, TN, OR)</param>
    /// <param name="era">Railroad era for period styling</param>
    /// <param name="subject">Communication subject</param>
    /// <param name="bodyJson">Form fields and answers as JSON</param>
    /// <param name="toPersonaIds">List of personal persona targets</param>
    /// <param name="fromPersonaId">Sender persona (optional, mutually exclusive with FromUserId)</param>
    /// <param name="fromUserId">Sender user (optional, mutually exclusive with FromPersonaId)</param>
    /// <param name="occurredAt">When the historical event occurred (defaults to now)</param>
    /// <param name="createdBy">Audit trail</param>
    public static RoleHierarchyComm Send(
        Guid organizationId,
        CommArtifactType artifactType,
        RailroadEra era,
        string subject,
        string bodyJson,
        IEnumerable<Guid> toPersonaIds,
        Guid? fromPersonaId = null,
        Guid? fromUserId = null,
        DateTime? occurredAt = null,
        string? createdBy = null)
    {
        if (organizationId == Guid.Empty)
            throw new ArgumentException("OrganizationId is required", nameof(organizationId));
        if (string.IsNullOrWhiteSpace(subject))
            throw new ArgumentException("Subject is required", nameof(subject));
        // The length limit applies after trimming, and the trimmed subject is what gets stored.
        if (subject.Trim().Length > 500)
            throw new ArgumentException("Subject exceeds 500 characters", nameof(subject));
        
        ValidateBodyJson(bodyJson);

        // A message has at most one sender kind; both may be null for an unattributed message.
        if (fromPersonaId.HasValue && fromUserId.HasValue)
            throw new ArgumentException("FromPersonaId and FromUserId are mutually exclusive", nameof(fromPersonaId));

        // Comparing a nullable to Guid.Empty is false when it is null, so only an explicitly empty
        // id is rejected.
        if (fromPersonaId == Guid.Empty)
            throw new ArgumentException("FromPersonaId cannot be Guid.Empty", nameof(fromPersonaId));
        
        if (fromUserId == Guid.Empty)
            throw new ArgumentException("FromUserId cannot be Guid.Empty", nameof(fromUserId));

        // A null recipient list is treated as empty. Duplicates are removed before counting, so
        // [a, a] counts as one recipient.
        var list = (toPersonaIds ?? Enumerable.Empty<Guid>()).Distinct().ToList();
        if (list.Count == 0)
            throw new ArgumentException("At least one recipient is required", nameof(toPersonaIds));
        if (list.Any(g => g == Guid.Empty))
            throw new ArgumentException("ToPersonaIds cannot contain empty GUIDs", nameof(toPersonaIds));

        var occurred = occurredAt ?? DateTime.UtcNow;
        // The five-minute allowance tolerates clock skew between caller and server. Past times of
        // any age are allowed for historical events.
        if (occurred > DateTime.UtcNow.AddMinutes(5))
            throw new ArgumentException("OccurredAt cannot be more than 5 minutes in the future", nameof(occurredAt));

        // UpdatedAt is not set at creation; it is first set by a status change.
        return new RoleHierarchyComm
        {
            OrganizationId = organizationId,
            OccurredAt = occurred,
            Era = era,
            ArtifactType = artifactType,
            FromPersonaId = fromPersonaId,
            FromUserId = fromUserId,
            ToPersonaIdsJson = JsonSerializer.Serialize(list),
            Subject = subject.Trim(),
            BodyJson = bodyJson.Trim(),
            Status = CommStatus.Sent,
            CreatedAt = DateTime.UtcNow,
            CreatedBy = createdBy
        };
    }

    /// <summary>
    /// Mark a communication as read by the recipient.
    /// </summary>
    public void MarkRead()
    {
        // Repeating a read is a no-op. Reading is allowed only from Sent, so a read after
        // acknowledgement throws.
        if (Status == CommStatus.Read) return; // Idempotent
        if (Status != CommStatus.Sent) 
            throw new InvalidOperationException($"Cannot mark Read from status {Status}");
        Status = CommStatus.Read;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Acknowledge receipt of a communication.
    /// </summary>
    /// <param name="acknowledgedAt">When acknowledgement occurred (defaults to now)</param>
    public void Acknowledge(DateTime? acknowledgedAt = null)
    {
        // Acknowledge is allowed from Sent, Read or Acknowledged, so repeating it just moves the
        // timestamp.
        EnsureNotTerminal();
        var ackTime = ValidateActionTimestamp(acknowledgedAt, nameof(acknowledgedAt));
        Status = CommStatus.Acknowledged;
        AcknowledgedAt = ackTime;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Dispute a communication (profile-based disagreement).
    /// </summary>
    /// <param name="disputedAt">When dispute occurred (defaults to now)</param>
    public void Dispute(DateTime? disputedAt = null)
    {
        EnsureNotTerminal();
        var disputeTime = ValidateActionTimestamp(disputedAt, nameof(disputedAt));
        Status = CommStatus.Disputed;
        // Dispute and act share AcknowledgedAt as the single action time. Which action it was is
        // told only by Status.
        AcknowledgedAt = disputeTime;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Mark a communication as having been acted upon by the recipient.
    /// </summary>
    /// <param name="actedAt">When action occurred (defaults to now)</param>
    public void MarkActed(DateTime? actedAt = null)
    {
        EnsureNotTerminal();
        var actTime = ValidateActionTimestamp(actedAt, nameof(actedAt));
        Status = CommStatus.Acted;
        AcknowledgedAt = actTime;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Check if communication is in a terminal status (no further state changes allowed).
    /// </summary>
    public bool IsTerminal() => Status is CommStatus.Disputed or CommStatus.Acted;

    private void EnsureNotTerminal()
    {
        if (IsTerminal())
            throw new InvalidOperationException($"Cannot transition from terminal status {Status}");
    }

    private DateTime ValidateActionTimestamp(DateTime? value, string paramName)
    {
        var actionTime = value ?? DateTime.UtcNow;
        if (actionTime > DateTime.UtcNow.AddMinutes(5))
            throw new ArgumentException($"{paramName} cannot be more than 5 minutes in the future", paramName);
        // An action may not predate the event it responds to. For example, an event at 09:00
        // cannot be acknowledged at 08:59.
        if (actionTime < OccurredAt)
            throw new ArgumentException($"{paramName} cannot precede OccurredAt", paramName);
        return actionTime;
    }

    private static void ValidateBodyJson(string bodyJson)
    {
        if (string.IsNullOrWhiteSpace(bodyJson))
            throw new ArgumentException("BodyJson is required", nameof(bodyJson));
        var trimmed = bodyJson.Trim();
        try
        {
            using var doc = JsonDocument.Parse(trimmed);
            // Only a JSON object is accepted, because the body holds named form fields. Arrays and
            // scalars are rejected.
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                throw new ArgumentException("BodyJson must be a JSON object", nameof(bodyJson));
        }
        catch (JsonException ex)
        {
            throw new ArgumentException("BodyJson must be valid JSON: " + ex.Message, nameof(bodyJson), ex);
        }
    }
}
