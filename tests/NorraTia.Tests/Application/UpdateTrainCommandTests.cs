/*
 * Runs two partial updates on one train and checks that each stores only the fields it sets. The
 * first changes name, description, type, DCC address, DCC system and operation mode; the second
 * changes only the current speed. The symbol, era and notes seeded by UpdateDetails must survive
 * both.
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
/// A partial update of a train through UpdateTrainCommandHandler on the device-side TenantDbContext (EF InMemory).
/// </summary>
public class UpdateTrainCommandTests
{
    [Fact]
    public async Task Name_description_type_dcc_address_dcc_system_and_operation_mode_are_stored_and_fields_left_out_are_kept()
    {
        var org = Guid.NewGuid();
        using var context = new TenantDbContext(InMemoryTenantContexts.NewDatabase());
        context.SetTenantId(org);
        var layout = Layout.Create(org, "Valley Sub", "HO", LayoutStatus.Operational);
        var train = Train.Create(layout.Id, org, "Local", dccAddress: 12);
        train.UpdateDetails("Local", "L1", 12, "Way freight", "Freight", "1950s", "Runs daily");
        context.AddRange(layout, train);
        await context.SaveChangesAsync();
        var handler = new UpdateTrainCommandHandler(context, Fake<ITenantService>.With((_, _) => org), NullLogger<UpdateTrainCommandHandler>.Instance);

        var renamed = await handler.HandleAsync(new UpdateTrainCommand
        {
            Id = train.Id, Name = "Valley Turn", Description = "Turn to the mine", TrainType = "Mixed", DccAddress = 3801,
            DccSystem = DccSystem.Digitrax, OperationMode = OperationMode.Automatic,
        });
        // If omitted fields overwrote stored ones, this speed-only update would erase the values
        // the first update just set.
        var moved = await handler.HandleAsync(new UpdateTrainCommand { Id = train.Id, CurrentSpeed = 20 });

        Assert.True(renamed.Success && moved.Success);
        // AsNoTracking reads the saved row rather than the train instance the context already
        // tracks.
        var stored = await context.Trains.AsNoTracking().SingleAsync();
        Assert.Equal(("Valley Turn", "Turn to the mine", "Mixed", 3801), (stored.Name, stored.Description, stored.TrainType, stored.DccAddress));
        // DccSystem and OperationMode are stored as text, so their enum names are compared.
        Assert.Equal(("Digitrax", "Automatic"), (stored.DccSystem, stored.OperationMode));
        Assert.Equal(("L1", "1950s", "Runs daily", 20), (stored.Symbol, stored.Era, stored.Notes, stored.CurrentSpeed));
    }
}
