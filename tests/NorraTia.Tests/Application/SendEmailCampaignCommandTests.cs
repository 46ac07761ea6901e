/*
 * Checks SendEmailCampaignCommandHandler with a counting proxy as the campaign service. A campaign
 * sent with SendImmediately false must be marked Scheduled with no send. One sent without setting
 * SendImmediately must go out once, take its recipient count from the service and be marked Sent.
 */
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Application.Commands.EmailCampaigns;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Tests.Application;

/// <summary>
/// Sending an e-mail campaign through SendEmailCampaignCommandHandler on the device-side
/// TenantDbContext (EF InMemory), with a campaign service that counts the sends.
/// </summary>
public class SendEmailCampaignCommandTests
{
    /// <summary>
    /// DispatchProxy routes every call on the interface through Invoke, which counts it and returns
    /// a completed Task&lt;int&gt; of 2, whatever member was called.
    /// </summary>
    public class CountingCampaignService : DispatchProxy
    {
        /// <summary>
        /// The count is static, so every proxy instance shares it and it has to be reset before
        /// each use.
        /// </summary>
        public static int Sends;

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        {
            Sends++;
            return Task.FromResult(2);
        }
    }

    [Fact]
    public async Task A_campaign_sent_without_send_immediately_is_only_marked_scheduled_and_one_sent_at_once_goes_out()
    {
        using var context = new TenantDbContext(InMemoryTenantContexts.NewDatabase());
        var later = EmailCampaign.Create("Open house", "Come ride", "<p>Saturday</p>", EmailCampaignType.Announcement);
        var now = EmailCampaign.Create("Swap meet", "Bring cars", "<p>Sunday</p>", EmailCampaignType.Announcement);
        context.AddRange(later, now);
        await context.SaveChangesAsync();
        // The count is reset here because the static value outlives any earlier run.
        CountingCampaignService.Sends = 0;
        var handler = new SendEmailCampaignCommandHandler(context, DispatchProxy.Create<IEmailCampaignService, CountingCampaignService>(),
            NullLogger<SendEmailCampaignCommandHandler>.Instance);

        var scheduled = await handler.HandleAsync(new SendEmailCampaignCommand { CampaignId = later.Id, SendImmediately = false });

        Assert.True(scheduled.Success, scheduled.Error);
        Assert.Equal(0, CountingCampaignService.Sends);
        Assert.Equal(EmailCampaignStatus.Scheduled, (await context.EmailCampaigns.AsNoTracking().SingleAsync(c => c.Id == later.Id)).Status);

        var sent = await handler.HandleAsync(new SendEmailCampaignCommand { CampaignId = now.Id });

        // A RecipientCount of 2 is the proxy's fixed return value passed through the handler.
        Assert.Equal((true, 2), (sent.Success, sent.RecipientCount));
        Assert.Equal(1, CountingCampaignService.Sends);
        Assert.Equal(EmailCampaignStatus.Sent, (await context.EmailCampaigns.AsNoTracking().SingleAsync(c => c.Id == now.Id)).Status);
    }
}
