using System;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

/// <summary>One brake test taken in a <see cref="BrakeTestSession"/>; a failed one surfaces as an open incident.</summary>
public class BrakeTestResult : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public Guid SessionId { get; set; }
    public BrakeTestSession Session { get; set; } = null!;
    /// <summary>Era code the test was taken under.</summary>
    public string? ActiveEra { get; set; }
    public DateTime TestDateTime { get; set; }
    public bool Passed { get; set; }
}

/// <summary>The car and train class a brake test was taken for on a layout.</summary>
public class BrakeTestSession : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public Guid LayoutId { get; set; }
    /// <summary>Train class; the Trainmaster matches it against the territory.</summary>
    public string? ClassDescription { get; set; }
    public string? CarNumber { get; set; }
}
