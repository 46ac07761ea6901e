using System;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

/// <summary>An order on a layout that may pin a locomotive until it is settled.</summary>
public class Order : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public Guid LayoutId { get; set; }
    public OrderStatus Status { get; set; }
    public Guid? LocomotiveId { get; set; }
    /// <summary>Null until a movement order is issued for the order.</summary>
    public string? MovementOrderNumber { get; set; }
    public DateTime? SettledAtUtc { get; set; }
}
