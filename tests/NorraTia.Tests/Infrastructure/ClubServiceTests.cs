/*
 * Tests ClubService membership changes on an in-memory database reached through an
 * InMemoryTenantContexts factory bound to the club's own id. Each test seeds the club with its
 * founder as Owner, calls the service, and then reads the club back through a new context. The
 * expected ClubMemberCount values count active members, and the owner is one of them.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;
using NorraTia.Infrastructure.Services;

namespace NorraTia.Tests.Infrastructure;

/// <summary>
/// Joining and leaving a club keeps its active member count.
/// </summary>
public class ClubServiceTests
{
    [Fact]
    public async Task Members_join_and_leave_but_the_owner_cannot_leave()
    {
        var options = new DbContextOptionsBuilder<TenantDbContext>().UseInMemoryDatabase(Guid.NewGuid().ToString()).Options;
        var founder = Guid.NewGuid();
        var club = Organization.Create("Cascade Model Railroad Club", OrganizationType.Club, "club@example.org");
        club.SetClubDetails(ClubCategory.ModelRailroadClub, ClubPrivacy.Public, "cascade-mrc", founder);
        // The factory is bound to the club's id, not the operator organization, so the seed, the
        // service and the reads all work under the club as tenant.
        var factory = new InMemoryTenantContexts(options, club.Id);
        using (var seed = factory.CreateDbContext())
        {
            seed.Organizations.Add(club);
            seed.OrganizationMemberships.Add(OrganizationMembership.Create(founder, club.Id, OrganizationRole.Owner));
            await seed.SaveChangesAsync();
        }
        var service = new ClubService(factory, NullLogger<ClubService>.Instance, null!, null!);
        var member = Guid.NewGuid();

        var joined = await service.JoinAsync(club.Id, member);
        Assert.True(joined.IsSuccess, joined.Error);
        Assert.Equal(OrganizationRole.Member, joined.Value!.Role);
        // After the join, the count is expected to be two: the founder plus the new member.
        Assert.Equal(2, (await LoadClub()).ClubMemberCount);

        var ownerLeaves = await service.LeaveAsync(club.Id, founder);
        Assert.False(ownerLeaves.IsSuccess);
        // The error text is compared word for word, so changing the service's message breaks this
        // assertion.
        Assert.Equal("Owners cannot leave a club", ownerLeaves.Error);

        Assert.True((await service.LeaveAsync(club.Id, member)).IsSuccess);
        Assert.Equal(1, (await LoadClub()).ClubMemberCount);

        // Joining a club id that does not exist is expected to fail.
        Assert.False((await service.JoinAsync(Guid.NewGuid(), member)).IsSuccess);

        // Each read uses a new context, so it sees what the service saved rather than any entity
        // it still has in memory.
        async Task<Organization> LoadClub()
        {
            using var read = factory.CreateDbContext();
            return await read.Organizations.SingleAsync(o => o.Id == club.Id);
        }
    }

    [Fact]
    public async Task An_approved_member_becomes_active_and_is_counted()
    {
        var (factory, club, service) = await NewClub();
        var pending = OrganizationMembership.Create(Guid.NewGuid(), club.Id, OrganizationRole.Member);
        using (var seed = factory.CreateDbContext())
        {
            seed.OrganizationMemberships.Add(pending);
            // The status is written through the change tracker before the save, so the membership
            // is stored as Pending.
            seed.Entry(pending).Property(m => m.Status).CurrentValue = MemberStatus.Pending;
            await seed.SaveChangesAsync();
        }

        // Approval is expected to make the membership Active and raise the club count from 1 to 2.
        await service.ApproveMemberAsync(club.Id, pending.Id, Guid.NewGuid());

        using var read = factory.CreateDbContext();
        Assert.Equal(MemberStatus.Active, (await read.OrganizationMemberships.SingleAsync(m => m.Id == pending.Id)).Status);
        Assert.Equal(2, (await read.Organizations.SingleAsync(o => o.Id == club.Id)).ClubMemberCount);
    }

    [Fact]
    public async Task Reactivating_and_removing_a_member_keep_the_club_count()
    {
        var (factory, club, service) = await NewClub();
        var joined = await service.JoinAsync(club.Id, Guid.NewGuid());
        // The member is suspended first, so reactivating brings the count back to 2 and removing
        // then drops it to 1.
        await service.SuspendMemberAsync(club.Id, joined.Value!.Id, Guid.NewGuid());

        await service.ReactivateMemberAsync(club.Id, joined.Value.Id, Guid.NewGuid());
        Assert.Equal(2, await Count());

        await service.RemoveMemberAsync(club.Id, joined.Value.Id, Guid.NewGuid());
        Assert.Equal(1, await Count());

        async Task<int?> Count()
        {
            using var read = factory.CreateDbContext();
            return (await read.Organizations.SingleAsync(o => o.Id == club.Id)).ClubMemberCount;
        }
    }

    /// <summary>
    /// Seeds the same club and owner as the first test, on a new database for each call. It returns
    /// the factory so the caller can read the results back.
    /// </summary>
    private static async Task<(InMemoryTenantContexts Factory, Organization Club, ClubService Service)> NewClub()
    {
        var founder = Guid.NewGuid();
        var club = Organization.Create("Cascade Model Railroad Club", OrganizationType.Club, "club@example.org");
        club.SetClubDetails(ClubCategory.ModelRailroadClub, ClubPrivacy.Public, "cascade-mrc", founder);
        var factory = new InMemoryTenantContexts(InMemoryTenantContexts.NewDatabase(), club.Id);
        using (var seed = factory.CreateDbContext())
        {
            seed.Organizations.Add(club);
            seed.OrganizationMemberships.Add(OrganizationMembership.Create(founder, club.Id, OrganizationRole.Owner));
            await seed.SaveChangesAsync();
        }
        return (factory, club, new ClubService(factory, NullLogger<ClubService>.Instance, null!, null!));
    }
}
