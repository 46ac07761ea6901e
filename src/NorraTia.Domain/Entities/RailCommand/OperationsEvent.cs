/*
 * Represents one entry in a layout's operations event log. Create supplies the event type, an
 * optional source node and raw JSON data. The sequence number, source edge, train, session and
 * user are assigned afterwards through setters.
 */
using System;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

public class OperationsEvent : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public Guid LayoutId { get; private set; }
    /// <summary>
    /// Stays 0 until SetSequenceNumber is called, because Create does not assign it.
    /// </summary>
    public long SequenceNumber { get; private set; }
    public OperationsEventType EventType { get; private set; }
    public Guid? SourceNodeId { get; private set; }
    public Guid? SourceEdgeId { get; private set; }
    public Guid? TrainId { get; private set; }
    public string? DataJson { get; private set; }
    public Guid? SessionId { get; private set; }
    public string? UserId { get; private set; }
    public DateTime? ScheduledStart { get; private set; }
    public Guid? TriggeredById { get; private set; }
    public virtual NorraTia.Domain.Identity.ApplicationUser? TriggeredBy { get; private set; }
    /// <summary>Era code the event was recorded under.</summary>
    public string? ActiveEra { get; private set; }

    private OperationsEvent() { }

    /// <summary>
    /// No argument is checked here; empty ids and null data are stored as given.
    /// </summary>
    public static OperationsEvent Create(
        Guid layoutId,
        Guid organizationId,
        OperationsEventType eventType,
        Guid? sourceNodeId = null,
        string? eventData = null)
    {
        return new OperationsEvent
        {
            LayoutId = layoutId,
            OrganizationId = organizationId,
            EventType = eventType,
            SourceNodeId = sourceNodeId,
            DataJson = eventData,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// This setter and the ones after it leave UpdatedAt unchanged.
    /// </summary>
    public void SetSequenceNumber(long sequenceNumber)
    {
        SequenceNumber = sequenceNumber;
    }

    /// <summary>
    /// Each nullable setter accepts null to clear a value assigned earlier.
    /// </summary>
    public void SetSourceEdge(Guid? edgeId)
    {
        SourceEdgeId = edgeId;
    }

    public void SetTrain(Guid? trainId)
    {
        TrainId = trainId;
    }

    public void SetSession(Guid? sessionId)
    {
        SessionId = sessionId;
    }

    public void SetUser(string? userId)
    {
        UserId = userId;
    }
}
