/*
 * Applies a partial update to one campaign of the current tenant. The handler finds the campaign
 * by id, tenant and soft-delete flag. It then runs each group of changes (name and description,
 * status, budget, schedule, targeting) only when the command carries a value for it, merging
 * missing pieces with what the campaign already holds, and saves once. Any exception is logged and
 * returned as a failure result.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Commands.Dpp.Campaign;

/// <summary>
/// Update DPP campaign command
/// </summary>
public class UpdateDppCampaignCommand : ICommand<UpdateDppCampaignResult>
{
    /// <summary>
    /// Carried with the request alongside CampaignId; the handler takes the organization from the
    /// tenant service instead.
    /// </summary>
    public Guid OrganizationId { get; set; }
    public Guid CampaignId { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public DppCampaignStatus? Status { get; set; }
    public decimal? DailyBudget { get; set; }
    public decimal? LifetimeBudget { get; set; }
    public string? Currency { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public string? TargetingCriteria { get; set; }
}

/// <summary>
/// Result of updating DPP campaign
/// </summary>
public class UpdateDppCampaignResult
{
    public bool Success { get; set; }
    public Guid? CampaignId { get; set; }
    public string? ErrorMessage { get; set; }
}

public class UpdateDppCampaignCommandHandler : ICommandHandler<UpdateDppCampaignCommand, UpdateDppCampaignResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<UpdateDppCampaignCommandHandler> _logger;

    public UpdateDppCampaignCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<UpdateDppCampaignCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<UpdateDppCampaignResult> HandleAsync(UpdateDppCampaignCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new UpdateDppCampaignResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            var campaign = await _context.DppCampaigns
                .FirstOrDefaultAsync(c => c.Id == command.CampaignId
                    && c.OrganizationId == tenantId.Value
                    && c.DeletedAt == null, cancellationToken);

            // Also covers campaigns of other organizations and soft-deleted ones, which fail the
            // filter above.
            if (campaign == null)
            {
                return new UpdateDppCampaignResult
                {
                    Success = false,
                    ErrorMessage = "Campaign not found"
                };
            }

            // Update properties
            if (!string.IsNullOrWhiteSpace(command.Name) || command.Description != null)
            {
                // Name and Description are passed as sent, so when only Description is given Name
                // goes in as null or blank; an empty-string Description is non-null and still
                // triggers the call.
                campaign.Update(command.Name, command.Description, null);
            }

            if (command.Status.HasValue)
            {
                // Each listed status maps to one entity method; a status value with no case here
                // changes nothing and raises no error.
                switch (command.Status.Value)
                {
                    case DppCampaignStatus.Active:
                        campaign.Activate();
                        break;
                    case DppCampaignStatus.Paused:
                        campaign.Pause();
                        break;
                    case DppCampaignStatus.Completed:
                        campaign.Complete();
                        break;
                    case DppCampaignStatus.Archived:
                        campaign.Archive();
                        break;
                    case DppCampaignStatus.Scheduled:
                        campaign.Schedule();
                        break;
                }
            }

            // Any missing budget piece is taken from the campaign: with a stored 50 daily, 1000
            // lifetime and "USD", and only DailyBudget 80 sent, the call is SetBudget(80, 1000,
            // "USD"). Because null means keep, this command cannot clear a budget to null.
            if (command.DailyBudget.HasValue || command.LifetimeBudget.HasValue || !string.IsNullOrWhiteSpace(command.Currency))
            {
                // ?? replaces only null, so a blank but non-null Currency does not trigger this
                // block on its own, yet is forwarded as is when a budget value does.
                campaign.SetBudget(
                    command.DailyBudget ?? campaign.DailyBudget,
                    command.LifetimeBudget ?? campaign.LifetimeBudget,
                    command.Currency ?? campaign.Currency);
            }

            if (command.StartDate.HasValue || command.EndDate.HasValue)
            {
                // Same merge as the budget: sending only EndDate keeps the stored StartDate, and
                // neither date can be cleared through this command.
                campaign.SetSchedule(command.StartDate ?? campaign.StartDate, command.EndDate ?? campaign.EndDate);
            }

            // Blank or null targeting leaves the stored value, so it cannot be cleared here.
            if (!string.IsNullOrWhiteSpace(command.TargetingCriteria))
            {
                campaign.SetTargeting(command.TargetingCriteria, null);
            }

            await _context.SaveChangesAsync(cancellationToken);

            // Logged only after the save succeeds; a failed save goes to the catch instead.
            _logger.LogInformation("Updated DPP campaign {CampaignId}", command.CampaignId);

            return new UpdateDppCampaignResult
            {
                Success = true,
                CampaignId = campaign.Id
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating DPP campaign {CampaignId}", command.CampaignId);
            return new UpdateDppCampaignResult
            {
                Success = false,
                ErrorMessage = "An error occurred while updating the campaign"
            };
        }
    }
}
