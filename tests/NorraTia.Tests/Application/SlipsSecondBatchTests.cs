/*
 * Runs commands and queries through the dispatcher of the desktop service composition over the
 * InMemory TenantDbContext, with every row belonging to the local operator's organization. Host
 * builds the provider, optionally with extra registrations. Seed saves rows, Send and Query
 * dispatch, and Read inspects the database, each in its own scope that is disposed before the
 * helper returns. Each test seeds, dispatches, then checks either the returned result or the
 * stored row.
 */
using System.Reflection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using NorraTia.App.Desktop.Hosting;
using NorraTia.Application.Commands.Achievements;
using NorraTia.Application.Commands.Dpp.Campaign;
using NorraTia.Application.Commands.Kits;
using NorraTia.Application.Commands.Layouts;
using NorraTia.Application.Commands.LayoutTurnouts;
using NorraTia.Application.Commands.Notifications;
using NorraTia.Application.Commands.Photos;
using NorraTia.Application.Commands.Plans;
using NorraTia.Application.Commands.Security;
using NorraTia.Application.Commands.TrafficProfiles;
using NorraTia.Application.Commands.Valuations;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Queries.Dashboard;
using NorraTia.Application.Queries.Maintenance;
using NorraTia.Application.Queries.Marketplace;
using NorraTia.Application.Queries.Notifications;
using NorraTia.Application.Queries.TrafficProfiles;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Identity;
using NorraTia.Domain.ValueObjects;
using NorraTia.Infrastructure.Data;
using NorraTia.Infrastructure.Data.Seeds;
using NorraTia.Infrastructure.Repositories;
using NorraTia.Infrastructure.Services;
using NorraTia.SharedKernel;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace NorraTia.Tests.Application;

/// <summary>
/// Slips, each through the dispatcher of the desktop composition on the device-side
/// TenantDbContext (EF InMemory, operator tenant), with the 008 services a handler needs registered
/// as a host registers them.
/// </summary>
public class SlipsSecondBatchTests
{
    /// <summary>
    /// The organization every seeded row uses; some tests also create an Organization and force its
    /// id to this value.
    /// </summary>
    private static readonly Guid Org = LocalOperatorCurrentUserService.DevOrganizationId;

    /// <summary>
    /// The unit of work and the open generic repository are added after the desktop composition.
    /// The more callback runs last, so a test can add the services its handler needs.
    /// </summary>
    private static ServiceProvider Host(Action<IServiceCollection>? more = null)
    {
        var services = InMemoryTenantContexts.Desktop();
        services.AddScoped<IUnitOfWork, UnitOfWork>();
        services.AddScoped(typeof(IRepository<>), typeof(GenericRepository<>));
        more?.Invoke(services);
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// Rows go through the untyped AddRange, so any mix of entity types can be saved in one call.
    /// </summary>
    private static async Task Seed(ServiceProvider host, params object[] rows)
    {
        using var scope = host.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<TenantDbContext>();
        context.AddRange(rows);
        await context.SaveChangesAsync();
    }

    /// <summary>
    /// Send and Query resolve IDispatcher from the scope, so handlers and their pipeline are built
    /// the way the desktop composition registers them.
    /// </summary>
    private static async Task<T> Send<T>(ServiceProvider host, ICommand<T> command)
    {
        using var scope = host.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<IDispatcher>().SendAsync(command);
    }

    private static async Task<T> Query<T>(ServiceProvider host, IQuery<T> query)
    {
        using var scope = host.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<IDispatcher>().QueryAsync(query);
    }

    /// <summary>
    /// Reads through the TenantDbContext of a new scope, after the dispatching scope has already
    /// been disposed.
    /// </summary>
    private static async Task<T> Read<T>(ServiceProvider host, Func<TenantDbContext, Task<T>> read)
    {
        using var scope = host.CreateScope();
        return await read(scope.ServiceProvider.GetRequiredService<TenantDbContext>());
    }

    [Fact]
    public async Task The_first_security_save_stores_the_allow_list_single_session_and_retention()
    {
        using var host = Host();
        var club = Organization.Create("Cascade Club", OrganizationType.Club, "club@example.org");
        // OverrideId gives the club the operator organization id, so it matches the tenant the
        // commands run under.
        club.OverrideId(Org);
        await Seed(host, club);

        var result = await Send(host, new UpdateSecuritySettingsCommand
        {
            PasswordMinLength = 10, SessionTimeoutMinutes = 30, MaxLoginAttempts = 5,
            SingleSessionPerUser = true, EnableIpRestrictions = true, AllowedIpAddresses = ["192.0.2.10", "192.0.2.11"],
            AuditRetentionDays = 90,
        });

        Assert.True(result.IsSuccess, result.ErrorMessage);
        var saved = await Read(host, c => c.SecuritySettings.SingleAsync());
        // The two allowed addresses are expected back as one comma-joined string with no spaces.
        Assert.Equal(("192.0.2.10,192.0.2.11", true, 90), (saved.AllowedIpAddresses, saved.SingleSessionPerUser, saved.AuditRetentionDays));
    }

    [Fact]
    public async Task Notification_preferences_are_saved_and_read_back_as_their_dto()
    {
        using var host = Host();
        var user = Guid.NewGuid();

        // Only SMS and the quiet-hours start are set; the query must return the same user id with
        // both values.
        var updated = await Send(host, new UpdateNotificationPreferencesCommand { UserId = user, EnableSmsNotifications = true, QuietHoursStart = "22:00" });
        var read = await Query(host, new GetNotificationPreferencesQuery(user));

        Assert.True(updated.IsSuccess, updated.Error);
        Assert.True(read.IsSuccess, read.Error);
        Assert.Equal((user, true, "22:00"), (read.Value!.UserId, read.Value.EnableSmsNotifications, read.Value.QuietHoursStart));
    }

    [Fact]
    public async Task An_uploaded_photo_is_stored_once_and_returned_as_its_dto()
    {
        // A temporary web root for the local file storage; the finally block removes it with its
        // contents even when an assert fails.
        var webRoot = Directory.CreateTempSubdirectory("slips-photos").FullName;
        try
        {
            using var host = Host(services =>
            {
                services.AddSingleton<IConfiguration>(new ConfigurationBuilder().Build());
                services.AddSingleton<IWebHostEnvironment>(new TempWebRoot(webRoot));
                services.AddIdentityCore<ApplicationUser>().AddRoles<IdentityRole<Guid>>().AddEntityFrameworkStores<TenantDbContext>();
                services.AddScoped<IStorageService, LocalFileStorageService>();
                services.AddScoped<IExifStrippingService, ExifStrippingService>();
                services.AddScoped<ISubscriptionEnforcementService, SubscriptionEnforcementService>();
                // ISubscriptionService is the Unpaid proxy, so every subscription lookup completes
                // with null, yet the upload is still expected to succeed.
                services.AddScoped(_ => DispatchProxy.Create<ISubscriptionService, Unpaid>());
            });
            var stock = RollingStock.Create(Org, "GN", "Great Northern", RollingStockType.Boxcar, "HO");
            await Seed(host, stock);
            // An 8 by 8 blank image encoded as PNG supplies real image bytes for the upload.
            using var image = new Image<Rgba32>(8, 8);
            var png = new MemoryStream();
            await image.SaveAsPngAsync(png);

            var result = await Send(host, new UploadPhotoCommand
            {
                EntityType = "RollingStock", EntityId = stock.Id, Position = PhotoPosition.Left,
                FileName = "boxcar.png", ContentType = "image/png", FileData = png.ToArray(),
            });

            Assert.True(result.Success, result.ErrorMessage);
            var photo = await Read(host, c => c.Photos.SingleAsync());
            // The DTO must describe the single stored row: the same id and entity, the uploaded
            // file name, and a CdnUrl equal to the row's StorageUrl.
            Assert.Equal((photo.Id, stock.Id, "boxcar.png", photo.StorageUrl), (result.Photo!.Id, result.Photo.EntityId, result.Photo.FileName, result.Photo.CdnUrl));
        }
        finally
        {
            Directory.Delete(webRoot, true);
        }
    }

    [Fact]
    public async Task A_layout_update_without_a_description_keeps_it_and_a_new_turnout_is_saved()
    {
        using var host = Host();
        var layout = Layout.Create(Org, "Cascade Sub", "HO", LayoutStatus.Planning, "Stevens Pass in 1956");
        await Seed(host, layout);

        // Description is left unset in the update, and the stored description must keep its
        // original text rather than be cleared.
        var updated = await Send(host, new UpdateLayoutCommand { Id = layout.Id, Name = "Cascade Division" });
        var turnout = await Send(host, new CreateLayoutTurnoutCommand { LayoutId = layout.Id, Name = "Scenic east switch" });

        Assert.True(updated.Success, updated.ErrorMessage);
        Assert.Equal(("Cascade Division", "Stevens Pass in 1956"), await Read(host, async c =>
        {
            var saved = await c.Layouts.SingleAsync();
            return (saved.Name, saved.Description);
        }));
        Assert.True(turnout.Success, turnout.ErrorMessage);
        // A turnout created with only a name starts in the Unknown state.
        Assert.Equal("Unknown", (await Read(host, c => c.LayoutTurnouts.SingleAsync())).CurrentState);
    }

    [Fact]
    public async Task A_saved_traffic_profile_reads_back_its_session_scope()
    {
        using var host = Host();
        var layout = Layout.Create(Org, "Cascade Sub", "HO", LayoutStatus.Operational);
        await Seed(host, layout);

        // The trains per session and session length must come back unchanged through the profile
        // query.
        var saved = await Send(host, new SaveTrafficProfileCommand { LayoutId = layout.Id, TrainsPerSession = 8, TypicalSessionMinutes = 150 });
        var read = await Query(host, new GetTrafficProfileQuery { LayoutId = layout.Id });

        Assert.True(saved.Success, saved.ErrorMessage);
        Assert.Equal((8, 150), (read.Profile!.TrainsPerSession, read.Profile.TypicalSessionMinutes));
    }

    [Fact]
    public async Task Schedule_compliance_counts_completed_work_of_the_scheduled_records_only()
    {
        using var host = Host();
        var stock = RollingStock.Create(Org, "GN", "Great Northern", RollingStockType.Locomotive, "HO");
        await Seed(host, stock);
        // Worked numbers: done and due have scheduled dates, and one of them is completed, so
        // compliance is 1 of 2, which is 50. The two unscheduled records are completed too;
        // counting them would give 3 of 4, which is 75.
        var done = MaintenanceRecord.Create(Org, stock.Id, MaintenanceType.Wheels, "Wheel gauge", DateTime.UtcNow.AddDays(-3));
        done.Complete(10m, null);
        var due = MaintenanceRecord.Create(Org, stock.Id, MaintenanceType.Wheels, "Couplers", DateTime.UtcNow.AddDays(5));
        var unscheduled = new[] { "Lube", "Clean track wheels" }.Select(d => MaintenanceRecord.Create(Org, stock.Id, MaintenanceType.Lubrication, d)).ToList();
        unscheduled.ForEach(r => r.Complete(5m, null));
        await Seed(host, [done, due, .. unscheduled]);

        var report = await Query(host, new GetMaintenanceReportQuery());

        Assert.Equal(50, report.ScheduleCompliance);
    }

    [Fact]
    public async Task Dashboards_count_the_organizations_active_listings_and_its_analysed_photos()
    {
        using var host = Host();
        var stock = RollingStock.Create(Org, "GN", "Great Northern", RollingStockType.Boxcar, "HO");
        var listing = MarketplaceListing.Create(Org, stock.Id, LocalOperatorCurrentUserService.LocalUserId, "GN boxcar", "Weathered", 4500);
        listing.Publish();
        // Seven photos, of which six receive analysis results, so PhotosAnalyzed is expected to be
        // 6, not 7.
        var photos = Enumerable.Range(0, 7).Select(i => Photo.Create(Org, stock.Id, "RollingStock", $"/uploads/{i}.png", $"{i}.png", "image/png", 10, PhotoPosition.Left, Guid.NewGuid())).ToList();
        photos.Take(6).ToList().ForEach(p => p.UpdateAnalysisResults("{}"));
        await Seed(host, [stock, listing, .. photos]);

        var stats = await Query(host, new GetDashboardStatsQuery());
        // The summary query takes the tenant explicitly and the stats query does not; both must
        // count the one published listing.
        var summary = await Query(host, new GetDashboardSummaryQuery { TenantId = Org });

        Assert.Equal((1, 6), (stats.ActiveListings, stats.PhotosAnalyzed));
        Assert.Equal(1, summary.ActiveListings);
    }

    [Fact]
    public async Task A_seeded_achievement_unlocks_once_its_criteria_are_met()
    {
        using var host = Host(services => services.AddScoped<IAchievementProgressService, AchievementProgressService>());
        var user = Guid.NewGuid();
        var attempt = DailyPuzzleAttempt.Create(user, Guid.NewGuid(), 0);
        // One completed daily attempt is seeded together with the default achievements for the
        // organization.
        attempt.Complete(true, 12, "solution", 50, 12, 300);
        await Seed(host, [attempt, .. AchievementSeeds.GetDefaultAchievements(Org)]);

        // Both codes are checked in one command. Only DAILY_FIRST is expected in NewlyUnlocked,
        // and DAILY_7 reports partial progress of 14.
        var result = await Send(host, new CheckAchievementProgressCommand { UserId = user, AchievementCodes = ["DAILY_FIRST", "DAILY_7"] });

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal("DAILY_FIRST", Assert.Single(result.NewlyUnlocked).AchievementCode);
        Assert.Equal(14, result.Progress.Single(p => p.AchievementCode == "DAILY_7").Progress);
    }

    [Fact]
    public async Task A_new_campaign_keeps_its_description()
    {
        using var host = Host();

        // The description passed on create must be stored along with the name.
        var result = await Send(host, new CreateDppCampaignCommand { Name = "Spring open house", Description = "Two days of running sessions" });

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal("Two days of running sessions", (await Read(host, c => c.DppCampaigns.SingleAsync())).Description);
    }

    [Fact]
    public async Task Marketplace_search_lists_active_listings_with_their_shipping_options()
    {
        using var host = Host();
        var seller = new ApplicationUser { Id = Guid.NewGuid(), UserName = "ann@example.org", Email = "ann@example.org", DisplayName = "Ann" };
        var club = Organization.Create("Everett Club", OrganizationType.Club, "club@example.org");
        club.OverrideId(Org);
        var stock = RollingStock.Create(Org, "GN", "Great Northern", RollingStockType.Boxcar, "HO");
        // The seller is a user row whose DisplayName the search hit returns as SellerName.
        await Seed(host, seller, club, stock);
        var listing = MarketplaceListing.Create(Org, stock.Id, seller.Id, "GN boxcar", "Weathered", 4500);
        // Local pickup is set before publishing, and the search hit must still carry it when the
        // listing is read back.
        listing.UpdateShippingOptions(new ShippingOptions { LocalPickupAvailable = true });
        listing.Publish();
        await Seed(host, listing);

        var found = await Query(host, new SearchMarketplaceQuery { SearchText = "boxcar" });

        var hit = Assert.Single(found.Listings);
        Assert.Equal(("GN boxcar", "Ann", true), (hit.Title, hit.SellerName, hit.ShippingOptions.LocalPickupAvailable));
    }

    [Fact]
    public async Task A_comparables_adjustment_reprices_it_from_the_sale()
    {
        using var host = Host();
        // Worked numbers: the comparable is created at 12000 cents. A condition adjustment of -10
        // percent gives 10800 cents, which the DTO returns as 108 dollars and the row stores in
        // cents.
        var sale = MarketPriceHistory.Create("eBay", "Athearn GN boxcar", 12000);
        var comparable = ValuationComparable.Create(Org, Guid.NewGuid(), sale.Id, 0.9m, 12000);
        await Seed(host, sale, comparable);

        var result = await Send(host, new UpdateValuationComparableCommand { ComparableId = comparable.Id, ConditionAdjustmentPct = -10m });

        Assert.True(result.IsSuccess, result.Error);
        Assert.Equal(108m, result.Value!.AdjustedPriceUsd);
        Assert.Equal(10800, (await Read(host, c => c.ValuationComparables.SingleAsync())).AdjustedPriceUsdCents);
    }

    [Fact]
    public async Task A_kit_is_created_through_its_validator()
    {
        using var host = Host();

        // Tags are optional here; the valid command must store one kit under its name.
        var result = await Send(host, new CreateKitCommand { Name = "Ops night locomotives", Tags = ["ops"] });

        Assert.True(result.IsSuccess, result.Error);
        Assert.Equal("Ops night locomotives", (await Read(host, c => c.Kits.SingleAsync())).Name);
        // An empty name is rejected while dispatching: ValidationException is thrown out of Send
        // instead of coming back as a failed result.
        await Assert.ThrowsAsync<NorraTia.Application.Common.Behaviors.ValidationException>(() => Send(host, new CreateKitCommand { Name = "" }));
    }

    [Fact]
    public async Task A_plan_is_created_on_an_empty_table_and_its_name_is_then_taken()
    {
        using var host = Host();
        // A local function so that both sends build an identical command. The second must fail
        // with the duplicate-name message because the first already saved that name.
        CreatePlanCommand Plan() => new() { Name = "Hobbyist", Description = "For one layout", Tier = SubscriptionTier.Hobbyist, MonthlyPriceCents = 900, Features = PlanFeatures.CreateStarter(), IsActive = true };

        var first = await Send(host, Plan());
        var second = await Send(host, Plan());

        Assert.True(first.Success, first.ErrorMessage);
        Assert.Equal("A plan with this name already exists.", second.ErrorMessage);
    }

    /// <summary>The web root the local file storage writes under: a temporary folder.</summary>
    private sealed class TempWebRoot(string root) : IWebHostEnvironment
    {
        /// <summary>
        /// Both the web root and the content root point at the temp folder, and the file providers
        /// are NullFileProvider instances that expose no files.
        /// </summary>
        public string WebRootPath { get; set; } = root;
        public IFileProvider WebRootFileProvider { get; set; } = new NullFileProvider();
        public string ApplicationName { get; set; } = "NorraTia.Tests";
        public IFileProvider ContentRootFileProvider { get; set; } = new NullFileProvider();
        public string ContentRootPath { get; set; } = root;
        public string EnvironmentName { get; set; } = "Development";
    }

    /// <summary>The billing side answers unpaid: no organization has an active subscription.</summary>
    public class Unpaid : DispatchProxy
    {
        /// <summary>
        /// Builds Task.FromResult&lt;T&gt;(null) by reflection, with T taken as the first generic
        /// argument of the called method's return type, so each called member must return
        /// Task&lt;T&gt;. For a value-type T, reflection passes the default value instead of null.
        /// </summary>
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) =>
            typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(targetMethod!.ReturnType.GetGenericArguments()[0]).Invoke(null, [null]);
    }
}
