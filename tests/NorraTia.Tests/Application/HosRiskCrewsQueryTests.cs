/*
 * Seeds two crew members whose assignments are both backdated 13 hours, releases the second
 * assignment, then runs GetHosRiskCrewsQuery through the dispatcher and expects only the member
 * who is still assigned, with their callsign. Seeding and querying use separate scopes from one
 * provider, so the query sees only what SaveChangesAsync stored.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using NorraTia.App.Desktop.Hosting;
using NorraTia.Application.Common;
using NorraTia.Application.Queries.RailCommand.Roles;
using NorraTia.Domain.Entities;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Tests.Application;

/// <summary>
/// The dispatcher's HOS-risk list, through the desktop composition on the device-side TenantDbContext
/// (EF InMemory, operator tenant): it asks for Assigned crews, the state CrewAssignment.Create sets.
/// </summary>
public class HosRiskCrewsQueryTests
{
    /// <summary>
    /// Crew rows and assignments are created under the desktop operator's fixed organization, which
    /// is the tenant the desktop composition uses.
    /// </summary>
    private static readonly Guid Org = LocalOperatorCurrentUserService.DevOrganizationId;

    [Fact]
    public async Task Lists_crews_assigned_by_Create_and_drops_released_ones()
    {
        var services = InMemoryTenantContexts.Desktop();
        using var provider = services.BuildServiceProvider();
        // Created outside the seeding scope so that its Id is still available to the assertions
        // after that scope is disposed.
        var onDuty = CrewMember.Create(Org, "Ada", "A1");
        using (var scope = provider.CreateScope())
        {
            var context = scope.ServiceProvider.GetRequiredService<TenantDbContext>();
            var offDuty = CrewMember.Create(Org, "Bo", "B2");
            context.CrewMembers.AddRange(onDuty, offDuty);
            var assigned = CrewAssignment.Create(Org, onDuty.Id, Guid.NewGuid(), 3);
            var released = CrewAssignment.Create(Org, offDuty.Id, Guid.NewGuid(), 4);
            // Released before saving, so this assignment is stored in a state other than Assigned
            // and the query is expected to drop it.
            released.Release();
            context.CrewAssignments.AddRange(assigned, released);
            // Both assignments get the same backdated AssignedAtUtc through the change tracker, so
            // the two differ only in their assignment state.
            foreach (var a in new[] { assigned, released })
                context.Entry(a).Property(x => x.AssignedAtUtc).CurrentValue = DateTime.UtcNow.AddHours(-13);
            await context.SaveChangesAsync();
        }

        // A new scope gives the dispatcher its own context rather than the one that did the
        // seeding.
        using var run = provider.CreateScope();
        var result = await run.ServiceProvider.GetRequiredService<IDispatcher>().QueryAsync(new GetHosRiskCrewsQuery());

        Assert.True(result.IsSuccess);
        var crew = Assert.Single(result.Value!);
        Assert.Equal(onDuty.Id, crew.CrewMemberId);
        Assert.Equal("A1", crew.Callsign);
    }
}
