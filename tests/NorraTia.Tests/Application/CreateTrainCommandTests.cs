/*
 * Creates a train on a seeded layout through CreateTrainCommandHandler. The tenant service is a
 * Fake built with the With helper from ScheduledJobTests. The command sets only description, train
 * type, DCC system and brake compensation among the optional fields. The test expects each of
 * these to be stored.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Application.Commands.Trains;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;
using static NorraTia.Tests.Application.ScheduledJobTests;

namespace NorraTia.Tests.Application;

/// <summary>
/// Creating a train through CreateTrainCommandHandler on the device-side TenantDbContext (EF InMemory).
/// </summary>
public class CreateTrainCommandTests
{
    [Fact]
    public async Task Description_train_type_dcc_system_and_brake_compensation_given_alone_are_stored()
    {
        var org = Guid.NewGuid();
        using var context = new TenantDbContext(InMemoryTenantContexts.NewDatabase());
        context.SetTenantId(org);
        var layout = Layout.Create(org, "Valley Sub", "HO", LayoutStatus.Operational);
        context.Add(layout);
        await context.SaveChangesAsync();
        // The lambda ignores the method and its arguments and answers org for every call.
        var handler = new CreateTrainCommandHandler(context, Fake<ITenantService>.With((_, _) => org), NullLogger<CreateTrainCommandHandler>.Instance);

        var created = await handler.HandleAsync(new CreateTrainCommand
        {
            LayoutId = layout.Id, Name = "Valley Turn", Description = "Turn to the mine", TrainType = "Mixed",
            DccSystem = DccSystem.Digitrax, BrakeCompensation = 1.5m,
        });

        Assert.True(created.Success);
        // AsNoTracking reads the stored row instead of the tracked instance.
        var stored = await context.Trains.AsNoTracking().SingleAsync();
        // DccSystem.Digitrax is expected back as the string "Digitrax", its enum name. Brake
        // compensation 1.5m must survive unchanged.
        Assert.Equal(("Turn to the mine", "Mixed", "Digitrax", 1.5m), (stored.Description, stored.TrainType, stored.DccSystem, stored.BrakeCompensation));
    }
}
