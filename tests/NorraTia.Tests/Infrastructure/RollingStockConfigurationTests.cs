/*
 * Writes two RollingStock rows through TenantDbContext to an in-memory SQLite database and reads
 * them back, checking IntroducedEra against the mapped column default. The car given EarlySteam is
 * added first. The car created without an era must read back as Modern. Writing and reading use
 * separate contexts on one open connection, so the values compared come from the table.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using NorraTia.App.Desktop.Hosting;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Tests.Infrastructure;

/// <summary>
/// Rolling stock written through the model's mapping to a store that has the mapped column
/// defaults (SQLite, on the table from the model's own create script).
/// </summary>
public class RollingStockConfigurationTests
{
    [Fact]
    public void A_new_car_keeps_the_era_it_was_given_even_the_first_one()
    {
        // The in-memory database lasts only while this connection stays open, so both contexts
        // share it. Foreign keys are off so RollingStocks can be written without its related
        // tables.
        using var connection = new SqliteConnection("DataSource=:memory:;Foreign Keys=False");
        connection.Open();
        var contexts = new InMemoryTenantContexts(new DbContextOptionsBuilder<TenantDbContext>().UseSqlite(connection).Options);
        var organizationId = LocalOperatorCurrentUserService.DevOrganizationId;
        using (var db = contexts.CreateDbContext())
        {
            InMemoryTenantContexts.CreateTables(db, "RollingStocks");
            db.RollingStocks.Add(RollingStock.Create(organizationId, "CP", "Central Pacific", RollingStockType.Boxcar, "HO", "101", RailroadEra.EarlySteam));
            db.RollingStocks.Add(RollingStock.Create(organizationId, "BNSF", "BNSF Railway", RollingStockType.Boxcar, "HO", "202"));
            db.SaveChanges();
        }

        using var read = contexts.CreateDbContext();
        // Ordering by road number fixes the comparison order: 101 first, then 202.
        Assert.Equal(new[] { ("101", RailroadEra.EarlySteam), ("202", RailroadEra.Modern) },
            read.RollingStocks.AsNoTracking().OrderBy(r => r.RoadNumber).Select(r => new { r.RoadNumber, r.IntroducedEra }).AsEnumerable().Select(r => (r.RoadNumber!, r.IntroducedEra)));
    }
}
