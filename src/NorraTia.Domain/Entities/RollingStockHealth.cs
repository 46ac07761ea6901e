using System;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>Health record of one piece of rolling stock, one status per system.</summary>
public class RollingStockHealth : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public Guid RollingStockId { get; set; }
    public HealthStatus DriveSystemStatus { get; set; }
    public HealthStatus BrakingSystemStatus { get; set; }
    public HealthStatus BodyStatus { get; set; }
    public HealthStatus ElectronicsStatus { get; set; }
    public HealthStatus FluidSystemsStatus { get; set; }
}
