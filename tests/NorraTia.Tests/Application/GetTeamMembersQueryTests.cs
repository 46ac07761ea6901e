/*
 * Checks that GetTeamMembersQueryHandler, asked for Inactive members with inactive ones included,
 * lists only the member whose membership has ended. Two memberships in one club are seeded: Ann's
 * stays as created and Bo's is ended before saving.
 */
using NorraTia.Application.Queries.Team;
using NorraTia.Application.Services;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Identity;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Tests.Application;

/// <summary>
/// Listing a team through GetTeamMembersQueryHandler on the device-side TenantDbContext (EF InMemory).
/// </summary>
public class GetTeamMembersQueryTests
{
    [Fact]
    public async Task A_status_filter_lists_only_members_with_that_status()
    {
        var club = Organization.Create("Cedar Valley", OrganizationType.Club, "club@example.test");
        using var context = new TenantDbContext(InMemoryTenantContexts.NewDatabase());
        context.SetTenantId(club.Id);
        var (ann, bo) = (new ApplicationUser { Id = Guid.NewGuid(), UserName = "ann@example.org", DisplayName = "Ann" },
            new ApplicationUser { Id = Guid.NewGuid(), UserName = "bo@example.org", DisplayName = "Bo" });
        var left = OrganizationMembership.Create(bo.Id, club.Id, OrganizationRole.Member);
        // EndMembership runs before the save, so Bo's row is stored already ended; the test
        // expects that state to count as Inactive.
        left.EndMembership("Moved away");
        context.AddRange(club, ann, bo, OrganizationMembership.Create(ann.Id, club.Id, OrganizationRole.Member), left);
        await context.SaveChangesAsync();

        var result = await new GetTeamMembersQueryHandler(context, new PlanRoleService())
            .HandleAsync(new GetTeamMembersQuery { Status = "Inactive", IncludeInactive = true }, default);

        // The error message doubles as the assertion message, so a failure shows why the handler
        // refused.
        Assert.True(result.IsSuccess, result.ErrorMessage);
        Assert.Equal("Bo", Assert.Single(result.Members).DisplayName);
    }
}
