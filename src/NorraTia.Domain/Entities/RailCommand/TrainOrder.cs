/*
 * Represents a tenant-scoped train order inside an ops session, which moves one step at a time
 * through Issued, Delivered, Acknowledged and Completed. Annulled can be reached from any status
 * except Completed or Annulled. Create checks the required ids and the text, then starts the order
 * at Issued. The optional fields are filled in later by the setters, and every setter and
 * transition stamps UpdatedAt. A transition called out of order throws InvalidOperationException
 * and leaves the status unchanged.
 */
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

public class TrainOrder : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public Guid OpsSessionId { get; private set; }
    /// <summary>
    /// OrderNumber is not validated here, so zero, negative or repeated numbers within a session
    /// are accepted.
    /// </summary>
    public int OrderNumber { get; private set; }
    public TrainOrderType Type { get; private set; }
    public TrainOrderStatus Status { get; private set; }
    public Guid IssuedByParticipantId { get; private set; }
    public Guid? EffectiveAtBlockId { get; private set; }
    public TimeSpan IssuedAtOpsTime { get; private set; }
    public TimeSpan? ExpiresAtOpsTime { get; private set; }
    /// <summary>
    /// The JSON in AffectedTrainNames is stored exactly as SetAffectedTrainNames receives it, with
    /// no parsing or validation.
    /// </summary>
    public string AffectedTrainNames { get; private set; } = string.Empty; // JSON
    public string OrderText { get; private set; } = string.Empty;

    private TrainOrder() { }

    public static TrainOrder Create(
        Guid organizationId, Guid opsSessionId, int orderNumber,
        TrainOrderType type, Guid issuedByParticipantId, string orderText)
    {
        if (organizationId == Guid.Empty) throw new ArgumentException("Organization ID is required", nameof(organizationId));
        if (opsSessionId == Guid.Empty) throw new ArgumentException("OpsSession ID is required", nameof(opsSessionId));
        if (issuedByParticipantId == Guid.Empty) throw new ArgumentException("Issuing participant ID is required", nameof(issuedByParticipantId));
        if (string.IsNullOrWhiteSpace(orderText)) throw new ArgumentException("Order text is required", nameof(orderText));

        // IssuedAtOpsTime starts at zero until SetIssuedAtOpsTime is called, and
        // EffectiveAtBlockId, ExpiresAtOpsTime and AffectedTrainNames stay at their defaults until
        // their setters run.
        return new TrainOrder
        {
            OrganizationId = organizationId,
            OpsSessionId = opsSessionId,
            OrderNumber = orderNumber,
            Type = type,
            Status = TrainOrderStatus.Issued,
            IssuedByParticipantId = issuedByParticipantId,
            OrderText = orderText,
            IssuedAtOpsTime = TimeSpan.Zero,
            CreatedAt = DateTime.UtcNow
        };
    }

    public void SetAffectedTrainNames(string trainNamesJson)
    {
        AffectedTrainNames = trainNamesJson;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetEffectiveAtBlock(Guid? blockId)
    {
        EffectiveAtBlockId = blockId;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetIssuedAtOpsTime(TimeSpan opsTime)
    {
        IssuedAtOpsTime = opsTime;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Passing null clears the expiry. The new value is not compared with IssuedAtOpsTime, so it
    /// may fall before the issue time.
    /// </summary>
    public void SetExpiresAtOpsTime(TimeSpan? opsTime)
    {
        ExpiresAtOpsTime = opsTime;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Each transition accepts exactly one prior status, so the steps cannot be skipped: for
    /// example, Acknowledge on an Issued order throws.
    /// </summary>
    public void Deliver()
    {
        if (Status != TrainOrderStatus.Issued)
            throw new InvalidOperationException("Only issued orders can be delivered.");
        Status = TrainOrderStatus.Delivered;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Acknowledge()
    {
        if (Status != TrainOrderStatus.Delivered)
            throw new InvalidOperationException("Only delivered orders can be acknowledged.");
        Status = TrainOrderStatus.Acknowledged;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Complete()
    {
        if (Status != TrainOrderStatus.Acknowledged)
            throw new InvalidOperationException("Only acknowledged orders can be completed.");
        Status = TrainOrderStatus.Completed;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Issued, Delivered and Acknowledged orders can all be annulled directly, without passing
    /// through the later steps.
    /// </summary>
    public void Annul()
    {
        if (Status == TrainOrderStatus.Annulled)
            throw new InvalidOperationException("Order is already annulled.");
        if (Status == TrainOrderStatus.Completed)
            throw new InvalidOperationException("Completed orders cannot be annulled.");
        Status = TrainOrderStatus.Annulled;
        UpdatedAt = DateTime.UtcNow;
    }
}
