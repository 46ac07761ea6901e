/*
 * Carries an update request for one campaign and its outcome; every field except the ids is
 * nullable, so a caller can send only the values to change.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Dpp.Campaign;

/// <summary>
/// Command to update an existing DPP campaign.
/// </summary>
public class UpdateDppCampaignCommand : ICommand<UpdateDppCampaignResult>
{
    public Guid OrganizationId { get; set; }
    public Guid CampaignId { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    /// <summary>
    /// Null leaves the status alone; a value selects one of the entity's state methods.
    /// </summary>
    public DppCampaignStatus? Status { get; set; }
    public decimal? DailyBudget { get; set; }
    public decimal? LifetimeBudget { get; set; }
    public string? Currency { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public string? TargetingCriteria { get; set; }
}

/// <summary>
/// Result of updating a DPP campaign.
/// </summary>
public class UpdateDppCampaignResult
{
    public bool Success { get; set; }
    /// <summary>
    /// Guid.Empty unless set, since the type is not nullable.
    /// </summary>
    public Guid CampaignId { get; set; }
    public string? ErrorMessage { get; set; }
}
