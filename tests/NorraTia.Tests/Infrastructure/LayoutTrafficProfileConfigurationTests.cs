/*
 * Builds an in-memory SQLite store with only the named tables, saves a traffic profile through
 * SaveTrafficProfileCommandHandler or directly, and reads it back in a new context. Both tests
 * write false or zero values and check that they come back as written rather than replaced by a
 * store default. HandlesManifest, the one field the command leaves out, is expected to read true.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Application.Commands.TrafficProfiles;
using NorraTia.Domain.Entities;
using NorraTia.Infrastructure.Data;
using NorraTia.Infrastructure.Services;

namespace NorraTia.Tests.Infrastructure;

/// <summary>
/// A layout's first traffic profile saved through SaveTrafficProfileCommandHandler to a store that
/// has the mapped column defaults (SQLite, on the tables from the model's own create script).
/// </summary>
public class LayoutTrafficProfileConfigurationTests
{
    [Fact]
    public async Task A_new_profile_keeps_the_traffic_types_turned_off_and_a_zero_yard_capacity()
    {
        // Foreign keys are off so a profile can be stored for a layout id with no row behind it,
        // as the second test does.
        using var connection = new SqliteConnection("DataSource=:memory:;Foreign Keys=False");
        connection.Open();
        var options = new DbContextOptionsBuilder<TenantDbContext>().UseSqlite(connection).Options;
        var organization = Guid.NewGuid();
        Guid layoutId;
        using (var context = new TenantDbContext(options))
        {
            InMemoryTenantContexts.CreateTables(context, "Layouts", "LayoutTrafficProfiles");
            var tenant = new TenantService(context);
            // The tenant is set before the handler runs, with the same organization the layout was
            // created under.
            tenant.SetCurrentTenant(organization);
            var layout = Layout.Create(organization, "Cascade Sub", "HO", LayoutStatus.Planning);
            context.Layouts.Add(layout);
            await context.SaveChangesAsync();
            layoutId = layout.Id;
            var handler = new SaveTrafficProfileCommandHandler(context, tenant, NullLogger<SaveTrafficProfileCommandHandler>.Instance);

            var result = await handler.HandleAsync(new SaveTrafficProfileCommand
            {
                LayoutId = layoutId,
                HandlesIntermodal = false,
                HandlesAutorack = false,
                HandlesLocal = false,
                YardCapacityCars = 0
            });

            Assert.True(result.Success, result.ErrorMessage);
        }

        // A fresh context over the same connection, so the values come from the stored row and not
        // from a tracked entity.
        using var read = new TenantDbContext(options);
        // IgnoreQueryFilters drops the model's global filters, so no tenant has to be set on this
        // reading context.
        var saved = await read.LayoutTrafficProfiles.IgnoreQueryFilters().AsNoTracking().SingleAsync(p => p.LayoutId == layoutId);
        Assert.Equal((false, true, false, false, 0), (saved.HandlesIntermodal, saved.HandlesManifest, saved.HandlesAutorack, saved.HandlesLocal, saved.YardCapacityCars));
    }

    [Fact]
    public async Task A_new_profile_keeps_a_zero_on_time_performance_and_customer_satisfaction()
    {
        using var connection = new SqliteConnection("DataSource=:memory:;Foreign Keys=False");
        connection.Open();
        var options = new DbContextOptionsBuilder<TenantDbContext>().UseSqlite(connection).Options;
        var organization = Guid.NewGuid();
        var profile = LayoutTrafficProfile.Create(Guid.NewGuid(), organization);
        // Zero is written explicitly for both figures, which is the case the test guards against a
        // store default taking its place.
        profile.UpdatePerformance(0m, 0m);
        using (var context = new TenantDbContext(options))
        {
            InMemoryTenantContexts.CreateTables(context, "LayoutTrafficProfiles");
            context.LayoutTrafficProfiles.Add(profile);
            await context.SaveChangesAsync();
        }

        using var read = new TenantDbContext(options);
        var saved = await read.LayoutTrafficProfiles.IgnoreQueryFilters().AsNoTracking().SingleAsync(p => p.Id == profile.Id);
        Assert.Equal((0m, 0m), (saved.OnTimePerformance, saved.CustomerSatisfaction));
    }
}
