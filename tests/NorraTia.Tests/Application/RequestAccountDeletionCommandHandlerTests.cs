/*
 * Checks RequestAccountDeletionCommandHandler for the local operator: the membership in the home
 * organization is kept active and flagged as home, while the club membership ends as Removed. The
 * user is created through Identity's UserManager over the same in-memory context the handler uses.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.App.Desktop.Hosting;
using NorraTia.Application.Commands.Account;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Identity;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Tests.Application;

/// <summary>
/// The signed-in user asks for their account's deletion through RequestAccountDeletionCommandHandler,
/// with Identity's UserManager over the tenant database (EF InMemory).
/// </summary>
public class RequestAccountDeletionCommandHandlerTests
{
    [Fact]
    public async Task A_home_membership_that_lacked_its_flag_is_kept_while_the_other_memberships_end()
    {
        var userId = LocalOperatorCurrentUserService.LocalUserId;
        var home = Organization.Create("Ann's Collection", OrganizationType.Personal, "ann@example.test");
        // Only the organization is marked as home for this user; the membership created below is a
        // plain Owner membership with no home argument.
        home.MarkAsHomeOrganization(userId);
        var club = Organization.Create("Cedar Valley", OrganizationType.Club, "club@example.test");
        // The context is built with home.Id and registered as a singleton, so the handler and
        // UserManager share this one instance.
        var context = new InMemoryTenantContexts(InMemoryTenantContexts.NewDatabase(), home.Id).CreateDbContext();
        var services = new ServiceCollection().AddLogging().AddSingleton(context);
        services.AddIdentityCore<ApplicationUser>().AddRoles<IdentityRole<Guid>>().AddEntityFrameworkStores<TenantDbContext>();
        using var provider = services.BuildServiceProvider();
        var users = provider.GetRequiredService<UserManager<ApplicationUser>>();
        Assert.True((await users.CreateAsync(new ApplicationUser { Id = userId, UserName = "ann@example.test", Email = "ann@example.test" })).Succeeded);
        var homeMembership = OrganizationMembership.Create(userId, home.Id, OrganizationRole.Owner);
        var clubMembership = OrganizationMembership.Create(userId, club.Id, OrganizationRole.Member);
        context.AddRange(home, club, homeMembership, clubMembership);
        await context.SaveChangesAsync();
        var handler = new RequestAccountDeletionCommandHandler(context, new LocalOperatorCurrentUserService(), null!, users,
            NullLogger<RequestAccountDeletionCommandHandler>.Instance);

        var result = await handler.HandleAsync(new RequestAccountDeletionCommand(), default);

        Assert.True(result.IsSuccess, result.ErrorMessage);
        // Memberships are read past the query filters and the tracker and keyed by organization,
        // so both rows are checked as stored.
        var stored = context.OrganizationMemberships.IgnoreQueryFilters().AsNoTracking().ToDictionary(m => m.OrganizationId);
        Assert.Equal((true, MemberStatus.Active), (stored[home.Id].IsHomeOrganization, stored[home.Id].Status));
        // The club membership is expected to stay in the table marked Removed, not to be deleted.
        Assert.Equal(MemberStatus.Removed, stored[club.Id].Status);
    }
}
