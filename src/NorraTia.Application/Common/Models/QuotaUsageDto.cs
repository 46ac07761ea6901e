using NorraTia.Domain.ValueObjects;

namespace NorraTia.Application.Common.Models;

/// <summary>
/// An organization's use of its plan in the current billing period, next to the plan's features.
/// </summary>
public class QuotaUsageDto
{
    public Guid OrganizationId { get; set; }
    public string PlanName { get; set; } = string.Empty;
    public PlanFeatures Features { get; set; } = null!;
    public int CurrentInventoryItems { get; set; }
    public long CurrentStorageBytes { get; set; }
    public int CurrentTeamMembers { get; set; }
    public int AiAnalysesThisMonth { get; set; }
    public DateTime CurrentPeriodStart { get; set; }
    public DateTime CurrentPeriodEnd { get; set; }
}
