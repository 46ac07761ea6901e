/*
 * Resumes a campaign of the current tenant by calling the entity's Activate, following the same
 * find-then-save steps as the pause handler. Exceptions are not caught here and go to the caller.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Dpp.Campaign;

/// <summary>
/// Command to resume (activate) a paused DPP campaign.
/// </summary>
public class ResumeDppCampaignCommand : ICommand<ResumeDppCampaignResult>
{
    public Guid CampaignId { get; set; }
}

/// <summary>
/// Result of resuming a campaign.
/// </summary>
public class ResumeDppCampaignResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handler for ResumeDppCampaignCommand.
/// </summary>
public class ResumeDppCampaignCommandHandler : ICommandHandler<ResumeDppCampaignCommand, ResumeDppCampaignResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public ResumeDppCampaignCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<ResumeDppCampaignResult> HandleAsync(
        ResumeDppCampaignCommand command,
        CancellationToken cancellationToken = default)
    {
        // The nullable tenant id goes into the filter without a null check.
        var organizationId = _tenantService.CurrentTenantId;

        var campaign = await _context.DppCampaigns
            .FirstOrDefaultAsync(c =>
                c.Id == command.CampaignId &&
                c.OrganizationId == organizationId &&
                c.DeletedAt == null,
                cancellationToken);

        // Reached for an unknown id, another organization's campaign or a soft-deleted one; no
        // change is saved.
        if (campaign == null)
        {
            return new ResumeDppCampaignResult
            {
                Success = false,
                ErrorMessage = "Campaign not found"
            };
        }

        // Any state rules live in Activate; the handler does not check the current status first.
        campaign.Activate();

        await _context.SaveChangesAsync(cancellationToken);

        return new ResumeDppCampaignResult { Success = true };
    }
}
