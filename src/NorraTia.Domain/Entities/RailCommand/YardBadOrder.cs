using System;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

/// <summary>A car bad-ordered in a yard; an unresolved one surfaces as an open incident.</summary>
public class YardBadOrder : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public Guid LayoutId { get; set; }
    /// <summary>Era code the bad order was opened under.</summary>
    public string? ActiveEra { get; set; }
    public string? YardAbbreviation { get; set; }
    public string CarNumber { get; set; } = string.Empty;
    public BadOrderSeverity Severity { get; set; }
    public DateTime OpenedAt { get; set; }
    public bool IsResolved { get; set; }
}
