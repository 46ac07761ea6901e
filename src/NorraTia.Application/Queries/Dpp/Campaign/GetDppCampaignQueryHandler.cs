/*
 * Loads one campaign that belongs to the current tenant and is not soft-deleted, and maps it into
 * a result. It can also load the campaign's metric rows and platform links. If there is no tenant
 * or no matching row, it returns null. Metric rows are totalled in memory into counts and rates.
 * The platform list comes from the tenant's connections, each paired with this campaign's external
 * id.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Dpp;
using NorraTia.Domain.Entities.Dpp;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Dpp.Campaign;

public class GetDppCampaignQueryHandler : IQueryHandler<GetDppCampaignQuery, GetDppCampaignResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<GetDppCampaignQueryHandler> _logger;

    public GetDppCampaignQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<GetDppCampaignQueryHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<GetDppCampaignResult?> HandleAsync(
        GetDppCampaignQuery query,
        CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.CurrentTenantId;
        // A missing tenant returns the same null as a campaign that is not found, so callers
        // cannot tell the two apart; the warning log is the only sign.
        if (!tenantId.HasValue)
        {
            _logger.LogWarning("No tenant context for GetDppCampaignQuery");
            return null;
        }

        // Id, tenant and DeletedAt are all checked in one filter, so a campaign owned by another
        // organization, or one that was soft-deleted, comes back as null.
        var campaignQuery = _context.DppCampaigns
            .Where(c => c.Id == query.CampaignId && c.OrganizationId == tenantId.Value && c.DeletedAt == null);

        // The related collections are included only when requested, so this query does not load
        // them otherwise.
        if (query.IncludeMetrics)
        {
            campaignQuery = campaignQuery.Include(c => c.Metrics);
        }

        if (query.IncludePlatforms)
        {
            campaignQuery = campaignQuery.Include(c => c.Platforms);
        }

        var campaign = await campaignQuery.FirstOrDefaultAsync(cancellationToken);
        if (campaign == null)
            return null;

        // UpdatedAt falls back to CreatedAt for a campaign that was never updated, so the result
        // always has a value.
        var result = new GetDppCampaignResult
        {
            Id = campaign.Id,
            OrganizationId = campaign.OrganizationId,
            Name = campaign.Name,
            Description = campaign.Description,
            CampaignType = campaign.Type.ToString(),
            Objective = campaign.Objective.ToString(),
            Status = campaign.Status.ToString(),
            DailyBudget = campaign.DailyBudget,
            LifetimeBudget = campaign.LifetimeBudget,
            TotalSpend = campaign.TotalSpend,
            Currency = campaign.Currency,
            StartDate = campaign.StartDate,
            EndDate = campaign.EndDate,
            TargetingCriteria = campaign.TargetingJson,
            CreatedAt = campaign.CreatedAt,
            UpdatedAt = campaign.UpdatedAt ?? campaign.CreatedAt,
        };

        // All metric rows are summed together. Example: 2000 impressions, 50 clicks, 4 conversions
        // and 100 spend give a rate of 50/2000*100 = 2.5, 2 per click and 25 per conversion. The
        // decimal cast keeps the fraction of 50/2000, and each zero denominator yields 0 instead
        // of a divide error. ReturnOnAdSpend is set to 0.
        if (query.IncludeMetrics && campaign.Metrics.Any())
        {
            var metrics = campaign.Metrics.ToList();
            var totalSpend = metrics.Sum(m => m.Spend);
            var totalConversions = metrics.Sum(m => m.Conversions);

            result.Metrics = new CampaignMetricsSummary
            {
                TotalImpressions = metrics.Sum(m => m.Impressions),
                TotalClicks = metrics.Sum(m => m.Clicks),
                TotalConversions = totalConversions,
                ClickThroughRate = metrics.Sum(m => m.Impressions) > 0
                    ? (decimal)metrics.Sum(m => m.Clicks) / metrics.Sum(m => m.Impressions) * 100
                    : 0,
                CostPerClick = metrics.Sum(m => m.Clicks) > 0
                    ? totalSpend / metrics.Sum(m => m.Clicks)
                    : 0,
                CostPerConversion = totalConversions > 0
                    ? totalSpend / totalConversions
                    : 0,
                ReturnOnAdSpend = 0,
            };
        }

        if (query.IncludePlatforms)
        {
            // Connections are filtered by organization only, not by campaign, so every active
            // connection of the tenant is listed against this campaign; the external id is this
            // campaign's id on that connection, null where it has none.
            var connections = await _context.DppPlatformConnections
                .Where(c => c.OrganizationId == tenantId.Value && c.DeletedAt == null)
                .ToListAsync(cancellationToken);

            // Only ConnectionStatus.Connected is shown as "Connected"; every other status is shown
            // as "Disconnected". The external id is taken from the first link whose ConnectionId
            // matches the connection.
            result.Platforms = connections.Select(c => new CampaignPlatformInfo
            {
                Platform = new DppPlatformDto { Name = c.Platform.ToString(), Value = c.Platform.ToString() },
                ExternalCampaignId = campaign.Platforms.FirstOrDefault(p => p.ConnectionId == c.Id)?.ExternalCampaignId,
                Status = c.Status == Domain.Enums.ConnectionStatus.Connected ? "Connected" : "Disconnected",
            }).ToList();
        }

        return result;
    }
}
