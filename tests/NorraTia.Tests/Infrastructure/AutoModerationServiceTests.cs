/*
 * Runs AutoModerationService against an EF InMemory TenantDbContext seeded with the organisation's
 * moderation settings, and builds its content-safety client from the same configuration. With no
 * content-safety settings, only the keyword filter judges a post. With an endpoint and key set, a
 * local HttpListener stands in for the service, and its category severities drive the verdict. A
 * third test saves an edited settings object through UpdateSettingsAsync and reads the stored row
 * back.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Infrastructure.Data;
using NorraTia.Infrastructure.Services;

namespace NorraTia.Tests.Infrastructure;

/// <summary>
/// Screening a post: the keyword filter and the Azure Content Safety score.
/// </summary>
public class AutoModerationServiceTests
{
    /// <summary>
    /// Seeds one settings row from the defaults with the given filter mode and with spam detection
    /// off, so only the keyword and content-safety checks shape the results. The context's tenant
    /// is set to the same organisation.
    /// </summary>
    private static async Task<(TenantDbContext Context, Guid Org)> ContextWithSettingsAsync(ProfanityFilterMode mode)
    {
        var org = Guid.NewGuid();
        var context = new TenantDbContext(new DbContextOptionsBuilder<TenantDbContext>().UseInMemoryDatabase(Guid.NewGuid().ToString()).Options);
        context.SetTenantId(org);
        var settings = AutoModerationSettings.CreateDefault(org);
        settings.ProfanityFilterMode = mode;
        settings.SpamDetectionEnabled = false;
        context.AutoModerationSettings.Add(settings);
        await context.SaveChangesAsync();
        return (context, org);
    }

    /// <summary>
    /// The moderation service and its content-safety client get the same configuration, so each
    /// test chooses whether the remote check has an endpoint.
    /// </summary>
    private static AutoModerationService Service(TenantDbContext context, IConfiguration configuration) =>
        new(context, configuration, NullLogger<AutoModerationService>.Instance,
            new AzureContentSafetyService(configuration, NullLogger<AzureContentSafetyService>.Instance));

    [Fact]
    public async Task A_listed_word_in_block_mode_refuses_the_post_and_masks_the_word()
    {
        var (context, org) = await ContextWithSettingsAsync(ProfanityFilterMode.Block);
        var configuration = new ConfigurationBuilder().Build();

        // In block mode the listed word turns into a refusal with the Block recommendation. The
        // word is masked out of FilteredContent, and the toxicity score is 0.75.
        var result = await Service(context, configuration).AnalyzeContentAsync("What the hell happened to the GP9?", Guid.NewGuid(), org);

        Assert.False(result.IsAllowed);
        Assert.True(result.ContainsProfanity);
        Assert.Equal(ModerationActionRecommendation.Block, result.RecommendedAction);
        Assert.DoesNotContain("hell", result.FilteredContent);
        Assert.Equal(0.75m, result.ToxicityScore);
    }

    [Fact]
    public async Task A_high_content_safety_severity_flags_a_post_with_no_listed_word_for_review()
    {
        var (context, org) = await ContextWithSettingsAsync(ProfanityFilterMode.Flag);
        // Binding to port 0 lets the OS choose a free port. The probe is stopped so the
        // HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        string? path = null, key = null;
        // The fake service answers exactly one request and records its path and subscription-key
        // header. Awaiting it after the call ensures both are set before the asserts run.
        var server = Task.Run(async () =>
        {
            var ctx = await listener.GetContextAsync();
            path = ctx.Request.Url!.AbsolutePath;
            key = ctx.Request.Headers["Ocp-Apim-Subscription-Key"];
            var body = Encoding.UTF8.GetBytes("""{"blocklistsMatch":[],"categoriesAnalysis":[{"category":"Hate","severity":6},{"category":"Violence","severity":2}]}""");
            ctx.Response.ContentType = "application/json";
            await ctx.Response.OutputStream.WriteAsync(body);
            ctx.Response.Close();
        });
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Azure:ContentSafety:Endpoint"] = $"http://127.0.0.1:{port}",
            ["Azure:ContentSafety:Key"] = "test-key"
        }).Build();

        // No listed word appears, yet a Hate severity of 6 gives a toxicity score of 1. In Flag
        // mode the post stays allowed but needs review.
        var result = await Service(context, configuration).AnalyzeContentAsync("Those people should not run trains", Guid.NewGuid(), org);
        await server;

        Assert.Equal("/contentsafety/text:analyze", path);
        Assert.Equal("test-key", key);
        Assert.True(result.ContainsProfanity);
        Assert.Equal(1m, result.ToxicityScore);
        Assert.True(result.IsAllowed);
        Assert.Equal(ModerationActionRecommendation.RequireReview, result.RecommendedAction);
    }

    [Fact]
    public async Task Updating_the_settings_stores_the_new_minimum_post_length_and_report_window()
    {
        var (context, org) = await ContextWithSettingsAsync(ProfanityFilterMode.Flag);
        var service = Service(context, new ConfigurationBuilder().Build());
        // The edits go on a new object for the same organisation rather than on the tracked row,
        // and the stored row is read back untracked to see what was saved.
        var changed = AutoModerationSettings.CreateDefault(org);
        changed.MinPostLength = 20;
        changed.ReportTimeWindowDays = 7;

        Assert.True((await service.UpdateSettingsAsync(changed)).IsSuccess);

        var stored = await context.AutoModerationSettings.AsNoTracking().SingleAsync(s => s.OrganizationId == org);
        Assert.Equal((20, 7), (stored.MinPostLength, stored.ReportTimeWindowDays));
    }
}
