/*
 * Creates a turnout through CreateLayoutTurnoutCommandHandler, using a FixedTenant that always
 * reports org. The command carries a random LayoutId that is never stored, a name and a BlockId.
 * The saved turnout must keep the name and block, and must have TurnoutType "RH" even though the
 * command sets no type.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Application.Commands.LayoutTurnouts;
using NorraTia.Application.Common;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Tests.Application;

/// <summary>
/// Creating a layout turnout through CreateLayoutTurnoutCommandHandler on the device-side TenantDbContext (EF InMemory).
/// </summary>
public class CreateLayoutTurnoutCommandTests
{
    /// <summary>
    /// Reports the same tenant id through both getters. SetCurrentTenant and ClearCurrentTenant do
    /// nothing.
    /// </summary>
    private sealed class FixedTenant(Guid tenantId) : ITenantService
    {
        public Guid? CurrentTenantId => tenantId;
        public Guid GetCurrentTenantId() => tenantId;
        public void SetCurrentTenant(Guid id) { }
        public void ClearCurrentTenant() { }
    }

    [Fact]
    public async Task A_turnout_created_with_a_block_id_is_saved_in_that_block()
    {
        var (org, block) = (Guid.NewGuid(), Guid.NewGuid());
        using var context = new TenantDbContext(InMemoryTenantContexts.NewDatabase());
        context.SetTenantId(org);
        var handler = new CreateLayoutTurnoutCommandHandler(context, new FixedTenant(org), NullLogger<CreateLayoutTurnoutCommandHandler>.Instance);

        // No layout with this LayoutId is seeded, yet the test expects the command to succeed.
        var result = await handler.HandleAsync(new CreateLayoutTurnoutCommand { LayoutId = Guid.NewGuid(), Name = "East yard lead", BlockId = block });

        Assert.True(result.Success, result.ErrorMessage);
        var turnout = await context.LayoutTurnouts.SingleAsync();
        // "RH" comes from the handler, because the command gives no turnout type.
        Assert.Equal(("East yard lead", "RH", block), (turnout.Name, turnout.TurnoutType, turnout.BlockId));
    }
}
