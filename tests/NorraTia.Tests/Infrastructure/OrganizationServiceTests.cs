/*
 * Checks OrganizationService on an in-memory TenantDbContext, with the desktop's local operator as
 * the current user. Creating an organization has to leave exactly one membership: that user as
 * Owner, with a member count of one. The owner cannot be demoted to Member. A second create by the
 * same user fails because the user already has a primary organization.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.App.Desktop.Hosting;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;
using NorraTia.Infrastructure.Services;

namespace NorraTia.Tests.Infrastructure;

/// <summary>
/// Creating an organization makes its creator the one active owner, who cannot be demoted.
/// </summary>
public class OrganizationServiceTests
{
    [Fact]
    public async Task CreateOrganizationAsync_makes_the_creator_the_last_owner_and_only_once()
    {
        // The desktop's local operator seat is the signed-in user.
        var userId = LocalOperatorCurrentUserService.LocalUserId;
        var options = new DbContextOptionsBuilder<TenantDbContext>().UseInMemoryDatabase(Guid.NewGuid().ToString()).Options;
        using var context = new TenantDbContext(options);
        var service = new OrganizationService(context, new LocalOperatorCurrentUserService(), NullLogger<OrganizationService>.Instance);

        var created = await service.CreateOrganizationAsync("Skagit Valley Model Railroad Club");

        Assert.True(created.IsSuccess, created.Error);
        var organizationId = created.Value!.Id;
        var owner = Assert.Single(await context.OrganizationMemberships.Where(m => m.OrganizationId == organizationId).ToListAsync());
        Assert.Equal(userId, owner.UserId);
        Assert.Equal(OrganizationRole.Owner, owner.Role);
        // The count from GetOrganizationAsync has to agree with the single membership row.
        Assert.Equal(1, (await service.GetOrganizationAsync(organizationId))!.MemberCount);

        // This owner is the only one, so demoting them would leave the organization without an
        // owner.
        var demoted = await service.UpdateMemberRoleAsync(organizationId, owner.Id, OrganizationRole.Member);
        Assert.Equal("Cannot remove the last owner", demoted.Error);

        var second = await service.CreateOrganizationAsync("Another Club");
        Assert.Equal("User already has a primary organization", second.Error);
    }
}
