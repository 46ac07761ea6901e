/*
 * Checks that TenantDbContext separates rows by organization while contexts share one in-memory
 * database. Open builds a context on a named EF InMemory database and sets its tenant id, so every
 * context opened with the same name sees the same store. A layout written under one tenant reads
 * back under that tenant and not under a new random one.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Domain.Entities;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Tests.Infrastructure;

/// <summary>
/// The desktop's device-side database: TenantDbContext scoped to the operator organization, as
/// DesktopApplication's context factory sets it (SQL Server does not run here; EF InMemory does).
/// </summary>
public class TenantDbContextTests
{
    /// <summary>
    /// The one fixed tenant id used both to write and to read back.
    /// </summary>
    private static readonly Guid OperatorOrganization = Guid.Parse("F6171727-CCB9-4526-84FE-8A69BFBF0EFE");

    private static TenantDbContext Open(string database, Guid tenant)
    {
        var options = new DbContextOptionsBuilder<TenantDbContext>().UseInMemoryDatabase(database).Options;
        var context = new TenantDbContext(options);
        // The tenant is set before any query runs, and the queries below rely on it to filter
        // rows.
        context.SetTenantId(tenant);
        return context;
    }

    [Fact]
    public async Task Layout_saved_under_the_operator_tenant_reads_back_only_for_that_tenant()
    {
        var database = Guid.NewGuid().ToString();
        // Each using block disposes its context, so the read-back goes through a new context and
        // not through tracked entities.
        using (var context = Open(database, OperatorOrganization))
        {
            context.Layouts.Add(Layout.Create(OperatorOrganization, "Cascade Sub", "HO", LayoutStatus.Operational));
            await context.SaveChangesAsync();
        }

        using (var context = Open(database, OperatorOrganization))
        {
            var layout = Assert.Single(await context.Layouts.ToListAsync());
            Assert.Equal("Cascade Sub", layout.Name);
            Assert.Equal(OperatorOrganization, layout.OrganizationId);
        }

        using (var other = Open(database, Guid.NewGuid()))
        {
            // A random tenant sees none of the rows.
            Assert.Empty(await other.Layouts.ToListAsync());
        }
    }
}
