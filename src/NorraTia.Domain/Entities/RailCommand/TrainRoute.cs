using System;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

/// <summary>A train route handed to a crew: assigned, dispatched, then settled.</summary>
public class TrainRoute : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public RouteStatus Status { get; set; }
    public CrewDecisionStatus DecisionStatus { get; set; }
    public DateTime? DispatchedAtUtc { get; set; }
    public DateTime? SettledAtUtc { get; set; }
}
