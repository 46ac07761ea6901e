/*
 * Runs handlers and services directly against in-memory TenantDbContext instances. The tests cover
 * a rolling-stock transfer between two organizations that share one database, and the refusal of
 * duplicate prompt-template and plan names. They also cover moderation reports sorted by priority,
 * the Webb spending guard's exemption for the system organization, and a dashboard summary whose
 * cached result must not cross tenants. SignedIn and Notifications build the signed-in user and
 * the notification service that the transfer handlers need.
 */
using System.Security.Claims;
using AutoMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using NorraTia.App.Desktop.Hosting;
using NorraTia.Application.Commands.Plans;
using NorraTia.Application.Commands.PromptManagement;
using NorraTia.Application.Commands.Transfers;
using NorraTia.Application.Common;
using NorraTia.Application.Queries.Dashboard;
using NorraTia.Application.Queries.Moderation;
using NorraTia.Application.Queries.Transfers;
using NorraTia.Application.Services.Webb;
using NorraTia.Domain.Constants;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Identity;
using NorraTia.Domain.ValueObjects;
using NorraTia.Infrastructure.Configuration;
using NorraTia.Infrastructure.Data;
using NorraTia.Infrastructure.Repositories;
using NorraTia.Infrastructure.Services;

namespace NorraTia.Tests.Application;

/// <summary>
/// Transfers, duplicate checks, the moderation queue, the Webb spending guard and cached queries,
/// through the first commit's handlers on TenantDbContext (EF InMemory).
/// </summary>
public class ThirdBatchTests
{
    private static readonly Guid Org = LocalOperatorCurrentUserService.DevOrganizationId;

    [Fact]
    public async Task The_recipient_organization_sees_and_accepts_a_transfer_its_sender_holds()
    {
        // One database is shared by contexts scoped to different tenants. The unscoped setup
        // context stores both organizations, the recipient user and that user's home membership in
        // the receiving club.
        var database = InMemoryTenantContexts.NewDatabase();
        using var setup = new InMemoryTenantContexts(database).CreateDbContext();
        var works = Organization.Create("Cascade Works", OrganizationType.Club, "works@example.org");
        var club = Organization.Create("Everett Club", OrganizationType.Club, "club@example.org");
        var ann = new ApplicationUser { Id = Guid.NewGuid(), Email = "ann@example.org", UserName = "ann@example.org" };
        setup.AddRange(works, club, ann);
        setup.OrganizationMemberships.Add(OrganizationMembership.CreateHomeOrganizationMembership(ann.Id, club.Id));
        await setup.SaveChangesAsync();
        // The stock is created through a context scoped to the sending organization, so it belongs
        // to that organization.
        using var sender = new InMemoryTenantContexts(database, works.Id).CreateDbContext();
        var stock = RollingStock.Create(works.Id, "GN", "Great Northern", RollingStockType.Boxcar, "HO");
        sender.RollingStocks.Add(stock);
        await sender.SaveChangesAsync();
        // The sending user is a random id with no stored user. The recipient is given only by
        // email, which must resolve to the user whose home organization is the club.
        var sent = await new InitiateTransferCommandHandler(sender, SignedIn(Guid.NewGuid(), works.Id), Notifications(sender),
            NullLogger<InitiateTransferCommandHandler>.Instance).HandleAsync(new InitiateTransferCommand { RollingStockId = stock.Id, RecipientEmail = ann.Email, TransferType = TransferType.Gift });
        Assert.True(sent.IsSuccess, sent.ErrorMessage);

        using var recipient = new InMemoryTenantContexts(database, club.Id).CreateDbContext();
        var annSignedIn = SignedIn(ann.Id, club.Id);
        // The recipient lists incoming requests and accepts through a context scoped to the club,
        // signed in as the recipient user.
        var incoming = await new GetTransferRequestsQueryHandler(recipient, annSignedIn).HandleAsync(new GetTransferRequestsQuery { Direction = TransferDirection.Incoming });
        var accepted = await new RespondToTransferCommandHandler(recipient, annSignedIn, Notifications(recipient), NullLogger<RespondToTransferCommandHandler>.Instance)
            .HandleAsync(new RespondToTransferCommand { TransferRequestId = sent.TransferRequestId!.Value, Accept = true });

        Assert.Equal(sent.TransferRequestId, Assert.Single(incoming.Items).Id);
        Assert.True(accepted.IsSuccess, accepted.ErrorMessage);
        // After acceptance, the stock is the only rolling stock visible through the club's
        // context, and its OrganizationId has moved to the club.
        Assert.Equal(club.Id, (await recipient.RollingStocks.SingleAsync()).OrganizationId);
    }

    /// <summary>
    /// Signs in a user by giving the service a principal whose user_id and org_id claims carry the
    /// two ids.
    /// </summary>
    private static BlazorCurrentUserService SignedIn(Guid user, Guid organization)
    {
        var signedIn = new BlazorCurrentUserService(new HttpContextAccessor());
        signedIn.SetUser(new ClaimsPrincipal(new ClaimsIdentity([new Claim("user_id", user.ToString()), new Claim("org_id", organization.ToString())], "test")));
        return signedIn;
    }

    /// <summary>
    /// Notification service over the given context, with push notifications configured from default
    /// VAPID options.
    /// </summary>
    private static NotificationService Notifications(TenantDbContext context)
        => new(context, new PushNotificationService(context, NullLogger<PushNotificationService>.Instance, Options.Create(new VapidOptions())));

    [Fact]
    public async Task Prompt_template_and_plan_names_are_refused_only_when_taken()
    {
        using var context = new InMemoryTenantContexts(InMemoryTenantContexts.NewDatabase()).CreateDbContext();
        var hobbyist = SubscriptionPlan.Create("Hobbyist", "", SubscriptionTier.Hobbyist, PlanType.Paid, 999, new PlanFeatures());
        context.SubscriptionPlans.AddRange(hobbyist, SubscriptionPlan.Create("Club", "", SubscriptionTier.Club, PlanType.Paid, 2999, new PlanFeatures()));
        await context.SaveChangesAsync();
        var unitOfWork = new UnitOfWork(context);
        // Both handlers share one unit of work over the same context, so each save sees the plans
        // and templates already stored.
        var templates = new CreatePromptTemplateCommandHandler(new GenericRepository<NorraTia.Domain.Entities.PromptTemplate>(context), unitOfWork, context);
        var plans = new UpdatePlanDetailsCommandHandler(new GenericRepository<SubscriptionPlan>(context), unitOfWork);
        var briefing = new CreatePromptTemplateCommand { Name = "Yard briefing", PromptType = "Chat", Category = "Ops", SystemPrompt = "s", UserPromptTemplate = "u" };

        Assert.True((await templates.HandleAsync(briefing)).IsSuccess);
        // Sending the same command a second time is refused, because its name is now taken.
        Assert.False((await templates.HandleAsync(briefing)).IsSuccess);
        // Renaming to an unused name succeeds, while renaming to "Club", the name of the other
        // plan, is refused.
        Assert.True((await plans.HandleAsync(new UpdatePlanDetailsCommand { PlanId = hobbyist.Id, Name = "Hobbyist Plus" })).Success);
        Assert.False((await plans.HandleAsync(new UpdatePlanDetailsCommand { PlanId = hobbyist.Id, Name = "Club" })).Success);
    }

    [Fact]
    public async Task Moderation_queue_by_priority_puts_critical_before_high_before_low()
    {
        using var context = new InMemoryTenantContexts(InMemoryTenantContexts.NewDatabase()).CreateDbContext();
        var (reporter, reported) = (new ApplicationUser { Id = Guid.NewGuid(), UserName = "a" }, new ApplicationUser { Id = Guid.NewGuid(), UserName = "b" });
        context.Users.AddRange(reporter, reported);
        foreach (var severity in new[] { PlayerReportSeverity.Critical, PlayerReportSeverity.High, PlayerReportSeverity.Low })
        {
            // Each report is titled with its severity name and gets its priority from SetPriority
            // before saving; the expected priority strings match the severities.
            var report = PlayerReport.Create(Org, reporter.Id, reported.Id, PlayerReportCategory.Other, severity, severity.ToString(), "");
            report.SetPriority();
            context.PlayerReports.Add(report);
        }
        await context.SaveChangesAsync();
        // The tenant service fixes the current tenant to Org, the organization the reports were
        // filed under.
        var tenant = new TenantService(context);
        tenant.SetCurrentTenant(Org);
        // The mapper loads every AutoMapper profile in the handler's assembly, so the handler gets
        // the same mappings as the application.
        var mapper = new ServiceCollection().AddLogging().AddAutoMapper(cfg => cfg.AddMaps(typeof(GetModerationQueueHandler).Assembly))
            .BuildServiceProvider().GetRequiredService<IMapper>();

        var queue = await new GetModerationQueueHandler(new UnitOfWork(context), mapper, tenant, NullLogger<GetModerationQueueHandler>.Instance)
            .HandleAsync(new GetModerationQueueQuery { SortBy = "priority" });

        // Sorting by "priority" must give the most severe report first and the least severe last.
        Assert.Equal(["Critical", "High", "Low"], queue.Select(r => r.Priority));
    }

    [Fact]
    public async Task Webb_spending_is_capped_for_organizations_but_not_for_the_system_organization()
    {
        using var context = new InMemoryTenantContexts(InMemoryTenantContexts.NewDatabase()).CreateDbContext();
        var guard = new TenantWebbUsageGuard(context);

        // The system organization may spend 500, and recording that cost leaves no usage row at
        // all, even with the query filters ignored.
        Assert.True(await guard.CanProceedAsync(SystemEntityIds.SystemOrganization, 500m, default));
        await guard.RecordCostAsync(SystemEntityIds.SystemOrganization, 500m, default);
        Assert.Empty(await context.TenantWebbUsages.IgnoreQueryFilters().ToListAsync());
        // The same 500 on this fresh database is refused for an ordinary organization.
        Assert.False(await guard.CanProceedAsync(Org, 500m, default));
    }

    [Fact]
    public async Task A_cached_dashboard_summary_is_not_served_to_another_organization()
    {
        var services = InMemoryTenantContexts.Desktop();
        using var provider = services.BuildServiceProvider();
        using (var seed = provider.CreateScope())
        {
            var context = seed.ServiceProvider.GetRequiredService<TenantDbContext>();
            context.RollingStocks.Add(RollingStock.Create(Org, "GN", "Great Northern", RollingStockType.Boxcar, "HO"));
            await context.SaveChangesAsync();
        }
        // The same query, with the same TenantId, is sent from both scopes and only the scope's
        // current tenant differs. A cached result keyed on the query alone would hand the first
        // result to the other tenant and fail the assertion.
        var query = new GetDashboardSummaryQuery { TenantId = Org };

        using var operatorScope = provider.CreateScope();
        var own = await operatorScope.ServiceProvider.GetRequiredService<IDispatcher>().QueryAsync(query);
        using var otherScope = provider.CreateScope();
        // The second scope switches to a new tenant that owns no rolling stock.
        otherScope.ServiceProvider.GetRequiredService<ITenantService>().SetCurrentTenant(Guid.NewGuid());
        var other = await otherScope.ServiceProvider.GetRequiredService<IDispatcher>().QueryAsync(query);

        // Org sees its one boxcar, and the other tenant must see zero.
        Assert.Equal((1, 0), (own.TotalAssets, other.TotalAssets));
    }
}
