/*
 * Runs DppMetricsSyncJob once over one Meta connection with account act_1 and two active
 * campaigns. Each campaign has a platform link with its own external id, meta-1 or meta-2. The
 * fake Meta connector answers impressions by the id passed as its second argument. The Google and
 * Reddit fakes throw on any call. The IMeterFactory comes from a ServiceCollection with
 * AddMetrics. Each campaign's metrics row must hold its own figure, 300 or 700, not the account's
 * 1000.
 */
using System.Diagnostics.Metrics;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Application.DTOs.Dpp;
using NorraTia.Application.Interfaces.Dpp;
using NorraTia.Application.Jobs.Dpp;
using NorraTia.Domain.Entities.Dpp;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;
using static NorraTia.Tests.Application.ScheduledJobTests;

namespace NorraTia.Tests.Application;

/// <summary>
/// The DPP metrics sync job on the device-side TenantDbContext (EF InMemory), with a fake Meta connector.
/// </summary>
public class DppMetricsSyncJobTests
{
    [Fact]
    public async Task Two_campaigns_on_one_connected_platform_each_store_their_own_figures()
    {
        var organization = Guid.NewGuid();
        using var context = new TenantDbContext(InMemoryTenantContexts.NewDatabase());
        context.SetTenantId(organization);
        var connection = DppPlatformConnection.Create(organization, DppPlatform.Meta);
        connection.SetCredentials("token", null, null, null, externalAccountId: "act_1");
        context.Add(connection);
        var campaigns = new Dictionary<string, DppCampaign>();
        // Each pass creates a campaign, activates it, and links it to the same connection under
        // one external id. The campaign is kept by that id for the asserts.
        foreach (var externalId in new[] { "meta-1", "meta-2" })
        {
            var campaign = DppCampaign.Create(organization, $"Campaign {externalId}", DppCampaignObjective.Awareness);
            campaign.Activate();
            var platform = DppCampaignPlatform.Create(campaign.Id, connection.Id, DppPlatform.Meta);
            platform.SetExternalIds(externalId);
            context.AddRange(campaign, platform);
            campaigns[externalId] = campaign;
        }
        await context.SaveChangesAsync();
        // The account as a whole had 1000 impressions; each campaign its own share.
        var impressions = new Dictionary<string, long> { ["act_1"] = 1000, ["meta-1"] = 300, ["meta-2"] = 700 };
        // args[1] is looked up in impressions, so only act_1, meta-1 and meta-2 get answers. Any
        // other id throws KeyNotFoundException.
        var meta = Fake<IMetaConnector>.With((method, args) => Task.FromResult(new MetaInsightsResponse { Impressions = impressions[(string)args![1]!] }));
        // Any call to a connector built with this handler throws NotSupportedException.
        var notUsed = (Func<System.Reflection.MethodInfo, object?[]?, object?>)((m, a) => throw new NotSupportedException());

        await new DppMetricsSyncJob(context, meta, Fake<IGoogleConnector>.With(notUsed), Fake<IRedditConnector>.With(notUsed),
            new ServiceCollection().AddMetrics().BuildServiceProvider().GetRequiredService<IMeterFactory>(), NullLogger<DppMetricsSyncJob>.Instance)
            .ExecuteAsync(CancellationToken.None);

        // ToDictionaryAsync throws if one campaign had two metrics rows. If the account figure
        // were stored per campaign, both rows would read 1000 and the asserts would fail.
        var stored = await context.DppCampaignMetrics.ToDictionaryAsync(m => m.CampaignId, m => m.Impressions);
        Assert.Equal(300, stored[campaigns["meta-1"].Id]);
        Assert.Equal(700, stored[campaigns["meta-2"].Id]);
    }
}
