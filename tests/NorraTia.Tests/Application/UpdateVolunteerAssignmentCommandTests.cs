/*
 * Checks that hours worked sent with a volunteer assignment update are both returned and saved. A
 * user, a membership and an assignment under the local operator organization are seeded through
 * InMemoryTenantContexts. The handler then runs on a second context with the fixed Tenant service,
 * and a third context confirms the stored value.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.App.Desktop.Hosting;
using NorraTia.Application.Commands.Maintenance;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.Maintenance;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Identity;

namespace NorraTia.Tests.Application;

/// <summary>
/// A volunteer assignment is updated through UpdateVolunteerAssignmentCommandHandler on a
/// TenantDbContext (EF InMemory) bound to the local operator organization.
/// </summary>
public class UpdateVolunteerAssignmentCommandTests
{
    [Fact]
    public async Task The_hours_worked_given_with_an_update_are_stored_and_returned()
    {
        var organizationId = LocalOperatorCurrentUserService.DevOrganizationId;
        var options = InMemoryTenantContexts.NewDatabase();
        var contexts = new InMemoryTenantContexts(options);
        var user = new ApplicationUser { Id = Guid.NewGuid(), UserName = "ann@example.test", Email = "ann@example.test" };
        var membership = OrganizationMembership.Create(user.Id, organizationId, OrganizationRole.Member);
        var assignment = VolunteerMaintenanceAssignment.Create(organizationId, Guid.NewGuid(), membership.Id, "Painter", DateTime.UtcNow);
        using (var seed = contexts.CreateDbContext())
        {
            seed.AddRange(user, membership, assignment);
            await seed.SaveChangesAsync();
        }
        using var context = contexts.CreateDbContext();
        var handler = new UpdateVolunteerAssignmentCommandHandler(context, new Tenant(organizationId),
            NullLogger<UpdateVolunteerAssignmentCommandHandler>.Instance);

        // Role repeats the "Painter" the assignment was created with, so HoursWorked is the only
        // value that changes.
        var result = await handler.HandleAsync(new UpdateVolunteerAssignmentCommand { AssignmentId = assignment.Id, Role = "Painter", HoursWorked = 6.5m });

        Assert.True(result.IsSuccess, result.Error);
        Assert.Equal(6.5m, result.Value!.HoursWorked);
        using var check = contexts.CreateDbContext();
        // A fresh context with AsNoTracking reads what was saved, not the handler's tracked
        // entity.
        Assert.Equal(6.5m, check.VolunteerMaintenanceAssignments.AsNoTracking().Single().HoursWorked);
    }

    /// <summary>
    /// Always reports the given organization. SetCurrentTenant and ClearCurrentTenant do nothing,
    /// so the handler cannot move to another tenant.
    /// </summary>
    private sealed class Tenant(Guid id) : ITenantService
    {
        public Guid? CurrentTenantId => id;
        public Guid GetCurrentTenantId() => id;
        public void SetCurrentTenant(Guid tenantId) { }
        public void ClearCurrentTenant() { }
    }
}
