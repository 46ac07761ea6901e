/*
 * Reads one DPP campaign through GetDppCampaignQueryHandler with IncludePlatforms set. The Meta
 * connection's account id is act_777. The campaign's single platform link carries the external id
 * meta-42. The tenant service is a Fake that answers the organization for every call. The platform
 * shown must report meta-42 as its ExternalCampaignId, not the account id.
 */
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Application.Common;
using NorraTia.Application.Queries.Dpp.Campaign;
using NorraTia.Domain.Entities.Dpp;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;
using static NorraTia.Tests.Application.ScheduledJobTests;

namespace NorraTia.Tests.Application;

/// <summary>
/// Reading one DPP campaign through GetDppCampaignQueryHandler on the EF InMemory TenantDbContext.
/// </summary>
public class GetDppCampaignQueryTests
{
    [Fact]
    public async Task With_platforms_the_campaign_shows_its_own_external_campaign_id_not_the_ad_account_id()
    {
        var organization = Guid.NewGuid();
        using var context = new TenantDbContext(InMemoryTenantContexts.NewDatabase());
        context.SetTenantId(organization);
        var connection = DppPlatformConnection.Create(organization, DppPlatform.Meta);
        // act_777 is the account id that must not appear as the campaign id.
        connection.SetCredentials("token", null, null, null, externalAccountId: "act_777");
        var campaign = DppCampaign.Create(organization, "Spring open house", DppCampaignObjective.Awareness);
        var platform = DppCampaignPlatform.Create(campaign.Id, connection.Id, DppPlatform.Meta);
        platform.SetExternalIds("meta-42");
        context.AddRange(connection, campaign, platform);
        await context.SaveChangesAsync();

        // The cast boxes the organization as Guid?, the type of ITenantService.CurrentTenantId.
        var result = await new GetDppCampaignQueryHandler(context, Fake<ITenantService>.With((method, args) => (Guid?)organization),
                NullLogger<GetDppCampaignQueryHandler>.Instance)
            .HandleAsync(new GetDppCampaignQuery { OrganizationId = organization, CampaignId = campaign.Id, IncludePlatforms = true });

        Assert.Equal("meta-42", Assert.Single(result!.Platforms!).ExternalCampaignId);
    }
}
