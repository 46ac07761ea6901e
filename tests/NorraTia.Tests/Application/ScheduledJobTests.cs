/*
 * Runs two scheduled jobs end to end on named InMemory databases, opening a fresh TenantDbContext
 * for each run so that a run sees only what earlier runs saved. The daily puzzle job goes through
 * a Dispatcher over a provider with one handler. The DPP sync job is built directly with Fake
 * connectors, whose calls are answered by lambdas. Fake is public so that other test classes can
 * answer any interface the same way.
 */
using System.Diagnostics.Metrics;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Application.Commands.OperationsGaming;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Dpp;
using NorraTia.Application.Interfaces.Dpp;
using NorraTia.Application.Jobs;
using NorraTia.Application.Jobs.Dpp;
using NorraTia.Domain.Entities.Dpp;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;
using NorraTia.SharedKernel;

namespace NorraTia.Tests.Application;

/// <summary>
/// Scheduled jobs run against the device-side TenantDbContext (EF InMemory).
/// </summary>
public class ScheduledJobTests
{
    /// <summary>
    /// One meter factory is shared by every job built in this class.
    /// </summary>
    private static readonly IMeterFactory Meters = new ServiceCollection().AddMetrics().BuildServiceProvider().GetRequiredService<IMeterFactory>();

    /// <summary>
    /// Contexts opened with the same database name share rows, and SetTenantId sets which tenant
    /// the context acts for.
    /// </summary>
    private static TenantDbContext Open(string database, Guid tenant)
    {
        var context = new TenantDbContext(new DbContextOptionsBuilder<TenantDbContext>().UseInMemoryDatabase(database).Options);
        context.SetTenantId(tenant);
        return context;
    }

    [Fact]
    public async Task Daily_puzzle_job_creates_tomorrows_puzzle_once()
    {
        var database = Guid.NewGuid().ToString();
        // Two runs, each with a new context, provider and tenant id. The second run must find
        // tomorrow's puzzle already present and add nothing.
        for (var run = 0; run < 2; run++)
        {
            using var context = Open(database, Guid.NewGuid());
            var services = new ServiceCollection();
            services.AddSingleton<IApplicationDbContext>(context);
            services.AddScoped<ICommandHandler<GenerateDailyPuzzleCommand, GenerateDailyPuzzleResult>, GenerateDailyPuzzleCommandHandler>();
            using var provider = services.BuildServiceProvider();

            await new DailyPuzzleJob(new Dispatcher(provider), Meters, NullLogger<DailyPuzzleJob>.Instance).ExecuteAsync(CancellationToken.None);
        }

        // The check uses yet another tenant id and still finds the single row, dated tomorrow by
        // UTC and numbered 1.
        using var check = Open(database, Guid.NewGuid());
        var puzzle = Assert.Single(await check.OperationsDailies.ToListAsync());
        Assert.Equal(DateTime.UtcNow.Date.AddDays(1), puzzle.PuzzleDate);
        Assert.Equal(1, puzzle.PuzzleNumber);
    }

    [Fact]
    public async Task Dpp_sync_job_stores_platform_metrics_and_keeps_them_with_the_error_when_the_platform_fails()
    {
        var database = Guid.NewGuid().ToString();
        var organization = Guid.NewGuid();
        using (var seed = Open(database, organization))
        {
            var campaign = DppCampaign.Create(organization, "Spring open house", DppCampaignObjective.Awareness);
            campaign.Activate();
            var connection = DppPlatformConnection.Create(organization, DppPlatform.Meta);
            connection.SetCredentials("token", null, null, null);
            seed.AddRange(campaign, connection);
            var platform = DppCampaignPlatform.Create(campaign.Id, connection.Id, DppPlatform.Meta);
            platform.SetExternalIds("meta-42");
            seed.Add(platform);
            await seed.SaveChangesAsync();
        }

        Exception? metaFailure = null;
        // The lambda reads metaFailure only when it is called, so setting the variable between
        // runs turns the second run's insights call into a faulted Task.
        var meta = Fake<IMetaConnector>.With((method, args) => metaFailure is null
            ? Task.FromResult(new MetaInsightsResponse { Impressions = 1200, Clicks = 40, Spend = 55.5m, Conversions = 3 })
            : Task.FromException<MetaInsightsResponse>(metaFailure));
        var campaigns = Fake<IDppCampaignService>.With((method, args) => Task.FromResult(new PlatformImportResult { Success = true }));
        async Task RunAsync()
        {
            using var context = Open(database, organization);
            // The IGoogleConnector and IRedditConnector fakes throw on any call, and only a Meta
            // platform row is seeded.
            await new DppCampaignSyncJob(context, campaigns, meta, Fake<IGoogleConnector>.With((m, a) => throw new NotSupportedException()),
                Fake<IRedditConnector>.With((m, a) => throw new NotSupportedException()), Meters, NullLogger<DppCampaignSyncJob>.Instance)
                .ExecuteAsync(CancellationToken.None);
        }

        await RunAsync();
        metaFailure = new HttpRequestException("Meta is down");
        await RunAsync();

        // After the failed second run, the first run's metrics stay, the exception message is
        // recorded on the platform row, and the campaign total still shows 1200 impressions.
        using var check = Open(database, organization);
        var synced = await check.DppCampaignPlatforms.SingleAsync();
        Assert.Equal(1200, synced.Impressions);
        Assert.Equal(55.5m, synced.Spend);
        Assert.Equal("Meta is down", synced.LastSyncError);
        Assert.Equal(1200, (await check.DppCampaigns.SingleAsync()).TotalImpressions);
    }

    /// <summary>An interface whose every call is answered by one function.</summary>
    public class Fake<T> : DispatchProxy where T : class
    {
        private Func<MethodInfo, object?[]?, object?> _answer = null!;

        /// <summary>
        /// DispatchProxy.Create returns a generated type that derives from Fake&lt;T&gt; and
        /// implements T, which is why the cast through object can reach _answer. The answer must
        /// return a value of the called method's return type.
        /// </summary>
        public static T With(Func<MethodInfo, object?[]?, object?> answer)
        {
            var proxy = Create<T, Fake<T>>();
            ((Fake<T>)(object)proxy)._answer = answer;
            return proxy;
        }

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) => _answer(targetMethod!, args);
    }
}
