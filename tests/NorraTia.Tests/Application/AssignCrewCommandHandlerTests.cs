/*
 * Assigns crew through the IDispatcher of the desktop composition, built over EF InMemory. One
 * crew member and two trains are seeded: one train belongs to the operator's organization and one
 * to a random organization. The same AssignCrewCommand is sent once for each train. The foreign
 * train must be refused with "Train not found", and only the assignment to the organization's own
 * train may be stored.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using NorraTia.App.Desktop.Hosting;
using NorraTia.Application.Commands.Crew;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Tests.Application;

/// <summary>
/// Assigning crew through the desktop composition's IDispatcher on the device-side TenantDbContext
/// (EF InMemory, operator tenant).
/// </summary>
public class AssignCrewCommandHandlerTests
{
    /// <summary>
    /// This is the dev organization id of LocalOperatorCurrentUserService, which the desktop
    /// composition uses as the operator tenant. Seeded rows use it so that the handler can see
    /// them.
    /// </summary>
    private static readonly Guid Org = LocalOperatorCurrentUserService.DevOrganizationId;

    [Fact]
    public async Task Crew_is_assigned_to_a_train_of_the_organization_and_refused_another_organizations_train()
    {
        using var provider = InMemoryTenantContexts.Desktop().BuildServiceProvider();
        using var scope = provider.CreateScope();
        // The context and the dispatcher come from the same scope as each other.
        var context = scope.ServiceProvider.GetRequiredService<TenantDbContext>();
        var crew = CrewMember.Create(Org, "Dale Ortiz", "DO", [CrewRole.Engineer]);
        var own = Train.Create(Guid.NewGuid(), Org, "Way Freight");
        var foreign = Train.Create(Guid.NewGuid(), Guid.NewGuid(), "Coal Drag");
        context.AddRange(crew, own, foreign);
        await context.SaveChangesAsync();
        var dispatcher = scope.ServiceProvider.GetRequiredService<IDispatcher>();

        // Both commands use the same crew member, DCC address 1402 and role, so the train is the
        // only difference. The refused command is sent first.
        var refused = await dispatcher.SendAsync(new AssignCrewCommand { CrewMemberId = crew.Id, TrainId = foreign.Id, DccAddress = 1402, Role = CrewRole.Engineer });
        var assigned = await dispatcher.SendAsync(new AssignCrewCommand { CrewMemberId = crew.Id, TrainId = own.Id, DccAddress = 1402, Role = CrewRole.Engineer });

        Assert.Equal("Train not found", refused.Error);
        Assert.True(assigned.IsSuccess, assigned.Error);
        // SingleAsync also fails if the refused command stored a row, so this assert checks that
        // no extra assignment was written.
        Assert.Equal(own.Id, (await context.CrewAssignments.SingleAsync()).TrainId);
    }
}
