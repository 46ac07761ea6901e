/*
 * Checks that sensor readings reported through BlockOccupancyService reach the aspect that
 * SignalMastLogicService calculates for a mast. An in-memory TenantDbContext holds two masts and
 * one logic rule that ties the first mast to a watched block and to the next mast, which shows
 * Clear. The logic service reads the rule from the database and reads occupancy through the
 * occupancy service, which writes into the simulation engine. Each report is followed by a fresh
 * calculation, so the order of the reports sets each expected aspect.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.App.Desktop.Hosting;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.PanelPro;
using NorraTia.Domain.ValueObjects;
using NorraTia.Infrastructure.Data;
using NorraTia.Infrastructure.Services.PanelPro;
using NorraTia.Infrastructure.Services.Simulation;

namespace NorraTia.Tests.Infrastructure.Simulation;

/// <summary>
/// Block occupancy reported by sensors into the simulation state, as the signal mast logic reads it to pick an aspect.
/// </summary>
public class BlockOccupancyServiceTests
{
    [Fact]
    public async Task Signal_mast_drops_to_stop_while_its_watched_block_reports_occupied()
    {
        var org = LocalOperatorCurrentUserService.DevOrganizationId;
        var layoutId = Guid.NewGuid();
        var block = Guid.NewGuid();
        // A fresh database name keeps rows from other tests out of this context.
        var options = new DbContextOptionsBuilder<TenantDbContext>().UseInMemoryDatabase(Guid.NewGuid().ToString()).Options;
        using var context = new InMemoryTenantContexts(options).CreateDbContext();
        var mast = LayoutSignalMast.Create(layoutId, org, "SM1", "Searchlight");
        var next = LayoutSignalMast.Create(layoutId, org, "SM2", "Searchlight");
        next.SetAspect("Clear");
        context.LayoutSignalMasts.AddRange(mast, next);
        context.SignalLogicRules.Add(SignalLogicRule.Create(org, layoutId, mast.Id, null, block, next.Id, false, 1));
        await context.SaveChangesAsync();
        var engine = new SimulationEngine(NullLogger<SimulationEngine>.Instance);
        var occupancy = new BlockOccupancyService(engine);
        var logic = new SignalMastLogicService(context, occupancy, NullLogger<SignalMastLogicService>.Instance);

        // ACTIVE marks the block occupied, so the mast shows Stop even though the next mast is
        // Clear.
        occupancy.ReportSensorValue(layoutId, block.ToString(), "ACTIVE");
        Assert.Equal("Stop", (await logic.CalculateAspectAsync(mast.Id, layoutId)).Value);

        occupancy.ReportSensorValue(layoutId, block.ToString(), "Unknown");   // no reading: still occupied
        Assert.Equal("Stop", (await logic.CalculateAspectAsync(mast.Id, layoutId)).Value);

        // INACTIVE frees the block, and the mast follows the next mast's Clear.
        occupancy.ReportSensorValue(layoutId, block.ToString(), "INACTIVE");
        Assert.Equal("Clear", (await logic.CalculateAspectAsync(mast.Id, layoutId)).Value);

        // An approach lock is set directly on the engine state, keyed by the block id as a string,
        // and it gives Approach although the block is clear.
        engine.GetState(layoutId)!.ApproachLocks[block.ToString()] = new CtcApproachLock
        {
            ElementId = block.ToString(), IsLocked = true, ApproachingFromBlockId = "B0"
        };
        Assert.Equal("Approach", (await logic.CalculateAspectAsync(mast.Id, layoutId)).Value);
    }
}
