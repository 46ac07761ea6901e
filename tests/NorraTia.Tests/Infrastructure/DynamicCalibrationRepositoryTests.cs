/*
 * Produces a real measurement by driving DynamicCalibrationService through a consist change and
 * two block transitions. It persists that measurement with its locomotive attribution through
 * DynamicCalibrationRepository on SQLite, then reads it back with plain SQL joined on the
 * attribution. The SQLite connection stays open for the whole test, and the test's context and the
 * repository's factory share the same options.
 */
using System.Reflection;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.ValueObjects;
using NorraTia.Infrastructure.Data;
using NorraTia.Infrastructure.Services.Simulation;
using NorraTia.Tests.Application;

namespace NorraTia.Tests.Infrastructure;

/// <summary>
/// A measurement that DynamicCalibrationService takes on a layout, persisted by
/// DynamicCalibrationRepository on a TenantDbContext over SQLite (its dbo tables made here). The
/// repository's own read queries are SQL Server only (TOP, SqlClient parameters), so the rows are
/// read back with their filter: the locomotive's attribution and the layout id.
/// </summary>
public class DynamicCalibrationRepositoryTests
{
    [Fact]
    public async Task A_persisted_measurement_is_found_by_the_layout_it_was_taken_on()
    {
        // An in-memory SQLite database lives only as long as its connection, so the connection is
        // opened here and held until the test ends.
        using var connection = new SqliteConnection("DataSource=:memory:");
        connection.Open();
        var options = new DbContextOptionsBuilder<TenantDbContext>().UseSqlite(connection).Options;
        using var db = new TenantDbContext(options);
        // Attaching a second in-memory database under the name dbo makes dbo-qualified table names
        // resolve on SQLite. The tables below are created without column types, which SQLite
        // accepts.
        db.Database.ExecuteSqlRaw("ATTACH DATABASE ':memory:' AS dbo");
        db.Database.ExecuteSqlRaw("CREATE TABLE dbo.DynamicCalibrationMeasurements (Id, OrganizationId, LayoutId, TrainId, ConsistHash, LeadLocomotiveId, EntryBlockId, ExitBlockId, ZoneDistanceFeet, SpeedStep, IsForward, GradePercent, GradeBucket, EntryTimestampUtc, ExitTimestampUtc, TransitTimeMs, MeasuredSpeedFps, MeasuredSpeedMph, IsAnomaly, AnomalyReason, CreatedAt)");
        db.Database.ExecuteSqlRaw("CREATE TABLE dbo.DynamicCalibrationLocoAttribution (MeasurementId, LocomotiveId, PositionInConsist, Orientation, ConsistRole, WasRunningDccFwd)");
        var (layout, train, loco) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        var service = new DynamicCalibrationService(DispatchProxy.Create<IBlockOccupancyService, StateOrderTests.Quiet>(), NullLogger<DynamicCalibrationService>.Instance);
        service.NotifyConsistChanged(layout, train, ConsistFingerprint.CreateSingleLoco(loco));
        var entered = DateTime.UtcNow;
        // Entering B2 here and leaving it two seconds later completes one transit across B2, which
        // is the single measurement taken below.
        service.OnBlockTransition(layout, train, "B1", "B2", 10, true, entered);
        service.OnBlockTransition(layout, train, "B2", "B3", 10, true, entered.AddSeconds(2));
        var measurement = Assert.Single(service.GetLocomotiveMeasurements(layout, loco));
        var repository = new DynamicCalibrationRepository(new InMemoryTenantContexts(options), NullLogger<DynamicCalibrationRepository>.Instance);

        await repository.PersistMeasurementsAsync(Guid.NewGuid(), [measurement],
            new Dictionary<Guid, IReadOnlyList<LocoAttributionRecord>> { [measurement.Id] = [new LocoAttributionRecord { LocomotiveId = loco, PositionInConsist = 1, ConsistRole = "Lead" }] });

        // The interpolated values become SQL parameters. The column is aliased Value, the name EF
        // Core reads for a scalar SqlQuery.
        var found = await db.Database.SqlQuery<Guid>($"SELECT m.Id AS Value FROM dbo.DynamicCalibrationMeasurements m INNER JOIN dbo.DynamicCalibrationLocoAttribution a ON a.MeasurementId = m.Id WHERE a.LocomotiveId = {loco} AND m.LayoutId = {layout}").ToListAsync();
        Assert.Equal([measurement.Id], found);
    }
}
