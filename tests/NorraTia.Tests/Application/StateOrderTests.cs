/*
 * Runs the loan, blog-digest, 3D-model, bad-order and network-connection handlers against an EF
 * InMemory TenantDbContext and checks how each reads the enum values the test stores. Desktop
 * builds a service provider from the in-memory options, optionally bound to a tenant, and
 * registers a Quiet proxy for loan notifications. Seed saves rows through its own scope. Each test
 * seeds first and then resolves IDispatcher from a separate scope, so the handlers read what was
 * saved rather than the objects the test built.
 */
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.App.Desktop.Hosting;
using NorraTia.Application.Commands.Blog;
using NorraTia.Application.Commands.Loans;
using NorraTia.Application.Commands.Model3D;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Queries.BadOrders;
using NorraTia.Application.Queries.Loans;
using NorraTia.Application.Queries.NetworkConnections;
using NorraTia.Application.Services;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Identity;
using NorraTia.Domain.ValueObjects;
using NorraTia.Infrastructure.Data;
using NorraTia.Infrastructure.Handlers;

namespace NorraTia.Tests.Application;

/// <summary>
/// Enums written here that split a state, lack a name, or order values against the
/// comparisons the first commit's handlers make (loans, blog digest, 3D gate, bad orders, compass).
/// </summary>
public class StateOrderTests
{
    /// <summary>
    /// Tests that call Desktop without a tenant seed their rows under this organization id.
    /// </summary>
    private static readonly Guid Org = LocalOperatorCurrentUserService.DevOrganizationId;

    /// <summary>A service that does nothing: its tasks complete with default results.</summary>
    public class Quiet : DispatchProxy
    {
        /// <summary>
        /// Picks a result from the return type. A plain Task completes at once. A Task&lt;T&gt;
        /// comes from Task.FromResult&lt;T&gt;, built by reflection and given null, which
        /// reflection turns into default(T) for a value type, so a Task&lt;bool&gt; yields false.
        /// Any other value type gets its default, and a reference type gets null.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) =>
            method!.ReturnType == typeof(Task) ? Task.CompletedTask
            : method.ReturnType.IsGenericType && method.ReturnType.GetGenericTypeDefinition() == typeof(Task<>)
                ? typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(method.ReturnType.GenericTypeArguments[0]).Invoke(null, [null])
                : method.ReturnType.IsValueType ? Activator.CreateInstance(method.ReturnType) : null;
    }

    /// <summary>
    /// The Quiet registration comes after the shared ones, and Microsoft DI resolves the last
    /// registration of a service, so the handlers receive the proxy for ILoanNotificationService.
    /// </summary>
    private static ServiceProvider Desktop(DbContextOptions<TenantDbContext> options, Guid? tenant = null)
    {
        var services = InMemoryTenantContexts.Desktop(options, tenant);
        services.AddSingleton(DispatchProxy.Create<ILoanNotificationService, Quiet>());
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// All rows of one call are added to a single context and saved together; the scope and its
    /// context are disposed when the method returns.
    /// </summary>
    private static async Task Seed(ServiceProvider provider, params object[] rows)
    {
        using var scope = provider.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<TenantDbContext>();
        context.AddRange(rows);
        await context.SaveChangesAsync();
    }

    [Fact]
    public async Task A_loan_checked_out_is_listed_active_and_returned()
    {
        // Both providers are built on the same options. The club saved through the untenanted one
        // is therefore visible to the provider bound to club.Id, which seeds the car and member
        // and runs the commands.
        var database = InMemoryTenantContexts.NewDatabase();
        var club = Organization.Create("Cascade Model Railroad Club", OrganizationType.Club, "club@example.org");
        using (var setup = Desktop(database))
            await Seed(setup, club);
        using var provider = Desktop(database, club.Id);
        var car = RollingStock.Create(club.Id, "SP", "Southern Pacific", RollingStockType.BoxCar, "HO", "4521");
        var member = new ApplicationUser { Id = Guid.NewGuid(), Email = "ann@example.org", UserName = "ann@example.org" };
        await Seed(provider, car, member);

        using var run = provider.CreateScope();
        var dispatcher = run.ServiceProvider.GetRequiredService<IDispatcher>();
        var checkout = await dispatcher.SendAsync(new CheckoutEquipmentCommand
        {
            OrganizationId = club.Id, RollingStockId = car.Id, BorrowerId = member.Id, CheckedOutById = member.Id,
            ConditionAtCheckout = EquipmentCondition.Good,
        });
        Assert.True(checkout.IsSuccess, checkout.Error);
        // The checkout must leave exactly one loan listed as active, and that loan's id is what
        // the return command targets.
        var active = await dispatcher.QueryAsync(new GetActiveLoansQuery { OrganizationId = club.Id });
        var loan = Assert.Single(active.Value!);

        var returned = await dispatcher.SendAsync(new ReturnEquipmentCommand
        {
            LoanId = loan.Id, ReturnedToId = member.Id, ConditionAtReturn = EquipmentCondition.Good,
        });

        Assert.True(returned.IsSuccess, returned.Error);
    }

    [Fact]
    public async Task The_blog_digest_reaches_a_blog_posts_subscriber()
    {
        // The handler is built by hand on a context with no tenant set. The post is published
        // before saving and the subscriber opts into BlogPosts, so one email is expected, while
        // the Quiet email service only completes each call with a default result.
        using var context = new TenantDbContext(InMemoryTenantContexts.NewDatabase());
        var post = PlatformBlogPost.Create(Guid.NewGuid(), "Ada", "Spring timetable", "spring-timetable", "New trains.");
        post.Publish();
        context.AddRange(post, EmailSubscription.Create("reader@example.org", SubscriptionSource.Footer, SubscriptionCategories.BlogPosts));
        await context.SaveChangesAsync();

        var result = await new SendBlogDigestCommandHandler(context, DispatchProxy.Create<IEmailService, Quiet>(),
            NullLogger<SendBlogDigestCommandHandler>.Instance).HandleAsync(new SendBlogDigestCommand(), default);

        Assert.Equal(1, result.EmailsSent);
    }

    [Fact]
    public async Task An_Enterprise_subscriber_queues_a_3D_model()
    {
        using var provider = Desktop(InMemoryTenantContexts.NewDatabase());
        var plan = SubscriptionPlan.Create("Enterprise", "All of it", SubscriptionTier.Enterprise, PlanType.Consumer, 9900, PlanFeatures.CreateStarter());
        var car = RollingStock.Create(Org, "SP", "Southern Pacific", RollingStockType.BoxCar, "HO", "4521");
        // Six photos, one for each listed position, are tied to the car through its id and the
        // "RollingStock" type name.
        var photos = new[] { PhotoPosition.Left, PhotoPosition.Right, PhotoPosition.Top, PhotoPosition.Bottom, PhotoPosition.Front, PhotoPosition.Rear }
            .Select(p => (object)Photo.Create(Org, car.Id, "RollingStock", $"file:///{p}.jpg", $"{p}.jpg", "image/jpeg", 1, p, Guid.NewGuid()));
        await Seed(provider, plan, car);
        // The subscription ties Org to the Enterprise plan; the spread puts it and every photo
        // into one params array for a single save.
        await Seed(provider, [OrganizationSubscription.Create(Org, plan.Id, BillingInterval.Monthly), .. photos]);

        using var run = provider.CreateScope();
        var result = await run.ServiceProvider.GetRequiredService<IDispatcher>().SendAsync(
            new RequestModel3DGenerationCommand { RollingStockIds = [car.Id] });

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal(1, result.ItemsQueued);
    }

    [Fact]
    public async Task The_bad_order_summary_shows_the_worst_severity()
    {
        using var provider = Desktop(InMemoryTenantContexts.NewDatabase());
        var car = Guid.NewGuid();
        await Seed(provider,
            BadOrder.Create(Org, car, BadOrderCategory.Other, "Cracked knuckle", BadOrderSeverity.Critical),
            BadOrder.Create(Org, car, BadOrderCategory.Other, "Faded lettering", BadOrderSeverity.Low));

        using var run = provider.CreateScope();
        var summaries = await run.ServiceProvider.GetRequiredService<IDispatcher>().QueryAsync(
            new GetBadOrderSummariesQuery { OrganizationId = Org, RollingStockIds = [car] });

        // Two bad orders on one car collapse into a single summary whose Severity, compared as
        // text, is the worse of Critical and Low.
        Assert.Equal("Critical", Assert.Single(summaries).Severity);
    }

    [Fact]
    public async Task A_connection_facing_east_lists_as_East()
    {
        using var provider = Desktop(InMemoryTenantContexts.NewDatabase());
        var layout = Layout.Create(Org, "Cascade Sub", "HO", LayoutStatus.Draft);
        await Seed(provider, layout);
        // The direction a client sends as its number (2).
        await Seed(provider, LayoutNetworkConnection.Create(layout.Id, Org, "UP Sacramento Interchange",
            NetworkConnectionType.Interchange, "UP_SACRAMENTO", (CardinalDirection)2));

        using var run = provider.CreateScope();
        var listed = await run.ServiceProvider.GetRequiredService<IDispatcher>().QueryAsync(
            new ListNetworkConnectionsQuery { LayoutId = layout.Id });

        // Direction.ToString() must give "East" for the stored value 2, so renaming or renumbering
        // that CardinalDirection member fails this test.
        Assert.Equal("East", Assert.Single(listed.Connections).Direction.ToString());
    }
}
