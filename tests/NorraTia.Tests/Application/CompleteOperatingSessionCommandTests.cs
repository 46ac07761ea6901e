/*
 * Starts a Multiplayer operating session, saves it, and then passes the same completion command to
 * the handler twice. The first call must succeed and leave the stored session Completed with
 * CompletedAtUtc set. The second call must fail because the session is already completed.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Application.Commands.Operations;
using NorraTia.Domain.Entities.Simulation;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Tests.Application;

/// <summary>
/// Completing an operating session through CompleteOperatingSessionCommandHandler on the device-side TenantDbContext (EF InMemory).
/// </summary>
public class CompleteOperatingSessionCommandTests
{
    [Fact]
    public async Task Completing_an_active_session_marks_it_completed_and_a_second_completion_fails()
    {
        var (org, layout) = (Guid.NewGuid(), Guid.NewGuid());
        using var context = new TenantDbContext(InMemoryTenantContexts.NewDatabase());
        context.SetTenantId(org);
        var session = OperatingSession.Create(org, layout, "Tuesday night ops", SessionType.Multiplayer, "host");
        // The session is started before it is saved, so the first completion works on an active
        // session.
        session.Start(1);
        context.Add(session);
        await context.SaveChangesAsync();
        var handler = new CompleteOperatingSessionCommandHandler(context, NullLogger<CompleteOperatingSessionCommandHandler>.Instance);
        var command = new CompleteOperatingSessionCommand { SessionId = session.Id, LayoutId = layout, OrganizationId = org };

        // The same command object is reused for both calls, so only the session's stored state can
        // make the second result differ.
        var first = await handler.HandleAsync(command);
        var second = await handler.HandleAsync(command);

        Assert.True(first.Success, first.ErrorMessage);
        // AsNoTracking reads what was saved instead of the tracked instance.
        var saved = await context.OperatingSessions.AsNoTracking().SingleAsync();
        Assert.Equal(OperatingSessionStatus.Completed, saved.Status);
        Assert.NotNull(saved.CompletedAtUtc);
        Assert.False(second.Success);
    }
}
