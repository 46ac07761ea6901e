/*
 * Updates a layout through the handler with the tenant service fixed to the owning organization.
 * Only the given name and train limit should change while the scale stays. It then switches the
 * current tenant and expects the same layout to be refused as not found.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Application.Commands.Layouts;
using NorraTia.Domain.Entities;
using NorraTia.Infrastructure.Data;
using NorraTia.Infrastructure.Services;

namespace NorraTia.Tests.Application;

/// <summary>
/// Editing a layout through UpdateLayoutCommandHandler on the device-side TenantDbContext
/// (EF InMemory; SQL Server does not run here).
/// </summary>
public class UpdateLayoutCommandTests
{
    [Fact]
    public async Task Update_applies_the_given_fields_keeps_the_rest_and_refuses_another_organizations_layout()
    {
        var organization = Guid.NewGuid();
        var options = new DbContextOptionsBuilder<TenantDbContext>().UseInMemoryDatabase(Guid.NewGuid().ToString()).Options;
        using var context = new TenantDbContext(options);
        var tenant = new TenantService(context);
        tenant.SetCurrentTenant(organization);
        var layout = Layout.Create(organization, "Cascade Sub", "HO", LayoutStatus.Planning);
        context.Layouts.Add(layout);
        await context.SaveChangesAsync();
        var handler = new UpdateLayoutCommandHandler(context, tenant, NullLogger<UpdateLayoutCommandHandler>.Instance);

        // Only Name and MaxTrains are set, so the unset Scale must keep its stored value.
        var result = await handler.HandleAsync(new UpdateLayoutCommand { Id = layout.Id, Name = "Cascade Division", MaxTrains = 6 });

        Assert.True(result.Success);
        var saved = await context.Layouts.SingleAsync();
        Assert.Equal("Cascade Division", saved.Name);
        Assert.Equal("HO", saved.Scale);
        Assert.Equal(6, saved.MaxTrains);

        // The handler and context stay the same, but the tenant service now names another
        // organization, so the layout no longer belongs to the caller.
        tenant.SetCurrentTenant(Guid.NewGuid());
        var refused = await handler.HandleAsync(new UpdateLayoutCommand { Id = layout.Id, Name = "Taken over" });

        Assert.False(refused.Success);
        // The refusal does not reveal whether the layout exists or belongs to another
        // organization.
        Assert.Equal("Layout not found or access denied", refused.ErrorMessage);
    }
}
