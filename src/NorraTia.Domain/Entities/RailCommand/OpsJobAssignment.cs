/*
 * Records a participant holding a role within an ops session and moves that job through Assigned,
 * Active and Completed. Create requires all three ids to be non-empty and starts the job in
 * Assigned, setting AssignedAtUtc and CreatedAt from the current UTC clock. Activate and Complete
 * then move the status forward, and each stamps UpdatedAt.
 */
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

public class OpsJobAssignment : BaseEntity
{
    public Guid OpsSessionId { get; private set; }
    public Guid ParticipantId { get; private set; }
    public Guid RoleDefinitionId { get; private set; }
    public string? AssignedResourceIds { get; private set; }
    public OpsJobStatus Status { get; private set; }
    public DateTime AssignedAtUtc { get; private set; }

    private OpsJobAssignment() { }

    public static OpsJobAssignment Create(Guid opsSessionId, Guid participantId, Guid roleDefinitionId)
    {
        if (opsSessionId == Guid.Empty)
            throw new ArgumentException("OpsSession ID is required", nameof(opsSessionId));
        
        if (participantId == Guid.Empty)
            throw new ArgumentException("Participant ID is required", nameof(participantId));
        
        if (roleDefinitionId == Guid.Empty)
            throw new ArgumentException("RoleDefinition ID is required", nameof(roleDefinitionId));

        return new OpsJobAssignment
        {
            OpsSessionId = opsSessionId,
            ParticipantId = participantId,
            RoleDefinitionId = roleDefinitionId,
            Status = OpsJobStatus.Assigned,
            AssignedAtUtc = DateTime.UtcNow,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Permits only the step from Assigned to Active; calling it on an Active or Completed job
    /// throws.
    /// </summary>
    public void Activate()
    {
        if (Status != OpsJobStatus.Assigned)
            throw new InvalidOperationException("Only assigned jobs can be activated.");

        Status = OpsJobStatus.Active;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Accepts Assigned and Active jobs alike, so a job can be completed without ever being
    /// activated; only a second completion throws.
    /// </summary>
    public void Complete()
    {
        if (Status == OpsJobStatus.Completed)
            throw new InvalidOperationException("Job is already completed.");

        Status = OpsJobStatus.Completed;
        UpdatedAt = DateTime.UtcNow;
    }
}
