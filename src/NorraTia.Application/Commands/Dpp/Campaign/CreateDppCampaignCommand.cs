/*
 * Creates a campaign for the current tenant and makes sure the tenant has a live connection record
 * for each platform the command targets. The handler reads the tenant from the tenant service and
 * builds the campaign through the entity's factory and setters. It then queues the campaign, adds
 * any missing platform connections and writes everything with one save call. Failures are caught,
 * logged and turned into a result with Success false rather than thrown.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.Dpp;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Dpp.Campaign;

/// <summary>
/// Command to create a new DPP campaign.
/// </summary>
public class CreateDppCampaignCommand : ICommand<CreateDppCampaignResult>, Interfaces.ITrackedCommand
{
    /// <summary>
    /// Not read by the handler; the organization comes from the tenant service.
    /// </summary>
    public Guid OrganizationId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public DppCampaignType CampaignType { get; set; }
    public DppCampaignObjective Objective { get; set; }
    public decimal? DailyBudget { get; set; }
    public decimal? LifetimeBudget { get; set; }
    /// <summary>
    /// Passed to SetBudget as is, so a caller that leaves it out gets this value even when both
    /// budgets are null.
    /// </summary>
    public string Currency { get; set; } = "USD";
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public string? TargetingCriteria { get; set; }
    public List<DppPlatform> TargetPlatforms { get; set; } = new();

    /// <summary>
    /// Fixed code exposed through ITrackedCommand; it is the same for every instance.
    /// </summary>
    public string OperationCode => "DPP_CAMPAIGN_CREATE";
}

/// <summary>
/// Result of creating a DPP campaign.
/// </summary>
public class CreateDppCampaignResult
{
    public bool Success { get; set; }
    public Guid Id { get; set; }
    public string? CampaignName { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Not set by CreateDppCampaignCommandHandler, so its results carry false here and a null
    /// SuggestedUpgradeTier.
    /// </summary>
    public bool QuotaExceeded { get; set; }
    public string? SuggestedUpgradeTier { get; set; }
}

/// <summary>
/// Handler for CreateDppCampaignCommand.
/// </summary>
public class CreateDppCampaignCommandHandler : ICommandHandler<CreateDppCampaignCommand, CreateDppCampaignResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<CreateDppCampaignCommandHandler> _logger;

    public CreateDppCampaignCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<CreateDppCampaignCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<CreateDppCampaignResult> HandleAsync(
        CreateDppCampaignCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            // Without a tenant nothing is built or logged; the caller gets a failure result, not
            // an exception.
            if (tenantId == null)
            {
                return new CreateDppCampaignResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            _logger.LogInformation(
                "Creating DPP campaign for organization {OrganizationId}",
                tenantId.Value);

            // Create campaign
            var campaign = DppCampaign.Create(
                tenantId.Value,
                command.Name,
                command.Objective,
                command.CampaignType);
            campaign.Update(description: command.Description);

            // Called unconditionally, so null daily and lifetime budgets are passed through
            // together with the currency.
            campaign.SetBudget(command.DailyBudget, command.LifetimeBudget, command.Currency);

            // The schedule is set when at least one date is given, and the other side may still be
            // null: StartDate set and EndDate null gives SetSchedule(start, null).
            if (command.StartDate.HasValue || command.EndDate.HasValue)
            {
                campaign.SetSchedule(command.StartDate, command.EndDate);
            }

            if (!string.IsNullOrWhiteSpace(command.TargetingCriteria))
            {
                campaign.SetTargeting(command.TargetingCriteria, null);
            }

            // AddAsync only tracks the campaign; nothing reaches the database until
            // SaveChangesAsync below.
            await _context.DppCampaigns.AddAsync(campaign, cancellationToken);

            // Ensure platform connections exist for each target platform
            foreach (var platform in command.TargetPlatforms)
            {
                // The query reads the database, so connections added earlier in this loop are not
                // yet saved and are not seen; soft-deleted connections (DeletedAt set) do not
                // count as existing.
                var connection = await _context.DppPlatformConnections
                    .FirstOrDefaultAsync(c =>
                        c.OrganizationId == tenantId.Value &&
                        c.Platform == platform &&
                        c.DeletedAt == null,
                        cancellationToken);

                if (connection == null)
                {
                    var newConnection = DppPlatformConnection.Create(tenantId.Value, platform);
                    _context.DppPlatformConnections.Add(newConnection);
                }
            }

            // One call writes the campaign and any new connections together; if it throws, the
            // catch below returns a failure result.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Created DPP campaign {CampaignId} for organization {OrganizationId}",
                campaign.Id,
                tenantId.Value);

            return new CreateDppCampaignResult
            {
                Success = true,
                Id = campaign.Id,
                CampaignName = campaign.Name
            };
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation through the token, is logged with its details,
            // while the caller gets only the generic message.
            _logger.LogError(ex, "Error creating DPP campaign");

            return new CreateDppCampaignResult
            {
                Success = false,
                ErrorMessage = "An error occurred while creating the campaign"
            };
        }
    }
}
