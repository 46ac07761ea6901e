using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Application.Commands.Consist;
using NorraTia.Application.Queries.Consist;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.Maintenance;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;
using NorraTia.Infrastructure.Services;

namespace NorraTia.Tests.Application;

/// <summary>
/// Which consist a locomotive runs in, after FormConsistCommand made it (TenantDbContext on EF InMemory).
/// </summary>
public class AssetConsistMembershipQueryTests
{
    [Fact]
    public async Task Member_sees_its_consist_the_leader_and_each_members_inspection_schedules()
    {
        var organization = Guid.NewGuid();
        using var context = new InMemoryTenantContexts(
            new DbContextOptionsBuilder<TenantDbContext>().UseInMemoryDatabase(Guid.NewGuid().ToString()).Options, organization).CreateDbContext();
        var lead = RollingStock.Create(organization, "UP", "Union Pacific", RollingStockType.DieselLocomotive, "HO", "1");
        var second = RollingStock.Create(organization, "UP", "Union Pacific", RollingStockType.DieselLocomotive, "HO", "2");
        var loose = RollingStock.Create(organization, "UP", "Union Pacific", RollingStockType.DieselLocomotive, "HO", "3");
        context.RollingStocks.AddRange(lead, second, loose);
        await context.SaveChangesAsync();
        var disabled = InspectionSchedule.Create(organization, second.Id, "Annual brake test", 12);
        disabled.Deactivate();
        context.InspectionSchedules.AddRange(InspectionSchedule.Create(organization, second.Id, "92-day", 3), disabled);
        await context.SaveChangesAsync();
        var formed = await new FormConsistCommandHandler(context, NullLogger<FormConsistCommandHandler>.Instance).HandleAsync(new FormConsistCommand
        {
            OrganizationId = organization,
            Name = "Overland pair",
            Members = [new ConsistMemberInput { RollingStockId = lead.Id }, new ConsistMemberInput { RollingStockId = second.Id }]
        });
        Assert.True(formed.Success, formed.ErrorMessage);
        var tenants = new TenantService(context);
        tenants.SetCurrentTenant(organization);
        var handler = new GetAssetConsistMembershipQueryHandler(context, tenants, NullLogger<GetAssetConsistMembershipQueryHandler>.Instance);

        var trailing = await handler.HandleAsync(new GetAssetConsistMembershipQuery(second.Id));
        var leader = await handler.HandleAsync(new GetAssetConsistMembershipQuery(lead.Id));
        var outside = await handler.HandleAsync(new GetAssetConsistMembershipQuery(loose.Id));

        Assert.Equal("Overland pair", trailing.GroupName);
        Assert.False(trailing.IsLeader);
        Assert.Equal("UP 2", trailing.AssetName);
        Assert.Equal(lead.Id, trailing.LeaderAssetId);
        Assert.Equal([lead.Id, second.Id], trailing.Members.Select(m => m.AssetId));
        Assert.True(trailing.Members[0].IsLeader);
        Assert.Empty(trailing.Members[0].Schedules);
        Assert.Equal(["92-day"], trailing.Members[1].Schedules.Where(s => s.IsActive).Select(s => s.Name));
        Assert.Equal(2, trailing.Members[1].Schedules.Count);

        Assert.True(leader.IsLeader);
        Assert.Null(leader.LeaderAssetId);
        Assert.Equal("", outside.GroupName);
        Assert.Empty(outside.Members);
    }
}
