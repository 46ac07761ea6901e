/*
 * Creates a track segment through CreateLayoutTrackSegmentCommandHandler. A TenantService built
 * over the same context sets the current tenant. One layout belongs to that organization and one
 * to a random organization. The command for the foreign layout is sent first and must be refused
 * with "Layout not found or access denied". The command for the organization's own layout must
 * succeed, and the only stored segment must point to that layout.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Application.Commands.LayoutTrackSegments;
using NorraTia.Domain.Entities;
using NorraTia.Infrastructure.Data;
using NorraTia.Infrastructure.Services;

namespace NorraTia.Tests.Application;

/// <summary>
/// Creating a track segment through CreateLayoutTrackSegmentCommandHandler on the device-side
/// TenantDbContext (EF InMemory).
/// </summary>
public class CreateLayoutTrackSegmentCommandHandlerTests
{
    [Fact]
    public async Task A_segment_is_created_on_the_organizations_layout_and_refused_on_another_organizations()
    {
        var organization = Guid.NewGuid();
        using var context = new TenantDbContext(InMemoryTenantContexts.NewDatabase());
        // The TenantService wraps the same context that the handler receives, and the tenant is
        // set through it instead of through context.SetTenantId.
        var tenant = new TenantService(context);
        tenant.SetCurrentTenant(organization);
        var own = Layout.Create(organization, "Cascade Sub", "HO", LayoutStatus.Planning);
        var foreign = Layout.Create(Guid.NewGuid(), "Stampede Pass", "HO", LayoutStatus.Planning);
        context.Layouts.AddRange(own, foreign);
        await context.SaveChangesAsync();
        var handler = new CreateLayoutTrackSegmentCommandHandler(context, tenant, NullLogger<CreateLayoutTrackSegmentCommandHandler>.Instance);

        // Name and EndX are the only fields the test sets. The two commands differ only in
        // LayoutId.
        var refused = await handler.HandleAsync(new CreateLayoutTrackSegmentCommand { LayoutId = foreign.Id, Name = "Main 1", EndX = 10 });
        var created = await handler.HandleAsync(new CreateLayoutTrackSegmentCommand { LayoutId = own.Id, Name = "Main 1", EndX = 10 });

        Assert.Equal((false, "Layout not found or access denied"), (refused.Success, refused.ErrorMessage));
        Assert.True(created.Success, created.ErrorMessage);
        // SingleAsync fails if the refused command stored a segment.
        Assert.Equal(own.Id, (await context.LayoutTrackSegments.SingleAsync()).LayoutId);
    }
}
