/*
 * Pauses one campaign of the current tenant: the handler looks it up by id, tenant and soft-delete
 * flag, calls the entity's Pause, and saves. Unlike the create and update handlers it has no
 * try/catch, so exceptions from the lookup, Pause or the save reach the caller.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Dpp.Campaign;

/// <summary>
/// Command to pause a DPP campaign.
/// </summary>
public class PauseDppCampaignCommand : ICommand<PauseDppCampaignResult>
{
    public Guid CampaignId { get; set; }
}

/// <summary>
/// Result of pausing a campaign.
/// </summary>
public class PauseDppCampaignResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handler for PauseDppCampaignCommand.
/// </summary>
public class PauseDppCampaignCommandHandler : ICommandHandler<PauseDppCampaignCommand, PauseDppCampaignResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public PauseDppCampaignCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<PauseDppCampaignResult> HandleAsync(
        PauseDppCampaignCommand command,
        CancellationToken cancellationToken = default)
    {
        // Not checked for null here; the value goes straight into the query filter below.
        var organizationId = _tenantService.CurrentTenantId;

        var campaign = await _context.DppCampaigns
            .FirstOrDefaultAsync(c =>
                c.Id == command.CampaignId &&
                c.OrganizationId == organizationId &&
                c.DeletedAt == null,
                cancellationToken);

        // A campaign of another organization or a soft-deleted one fails the filter and gives the
        // same "Campaign not found" as a wrong id.
        if (campaign == null)
        {
            return new PauseDppCampaignResult
            {
                Success = false,
                ErrorMessage = "Campaign not found"
            };
        }

        campaign.Pause();

        await _context.SaveChangesAsync(cancellationToken);

        return new PauseDppCampaignResult { Success = true };
    }
}
