using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using NorraTia.App.Desktop.Hosting;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Tests;

/// <summary>
/// Device-side TenantDbContexts on EF InMemory, bound to one tenant (the local operator organization
/// unless given), as the program's context factory binds them.
/// </summary>
internal sealed class InMemoryTenantContexts(DbContextOptions<TenantDbContext> options, Guid? tenant = null) : IDbContextFactory<TenantDbContext>
{
    public TenantDbContext CreateDbContext()
    {
        var context = new TenantDbContext(options);
        context.SetTenantId(tenant ?? LocalOperatorCurrentUserService.DevOrganizationId);
        return context;
    }

    /// <summary>A fresh, empty in-memory database.</summary>
    public static DbContextOptions<TenantDbContext> NewDatabase() =>
        new DbContextOptionsBuilder<TenantDbContext>().UseInMemoryDatabase(Guid.NewGuid().ToString()).Options;

    /// <summary>
    /// Creates only the named tables, from the model's own create script, on a context over SQLite
    /// (a store that has the mapped column defaults).
    /// </summary>
    public static void CreateTables(TenantDbContext db, params string[] names)
    {
        var script = db.Database.GenerateCreateScript();
        foreach (var name in names)
        {
            var table = script.IndexOf($"CREATE TABLE \"{name}\"");
            // SQLite reads nvarchar(max) as a syntax error; the bare type name means the same to it.
            db.Database.ExecuteSqlRaw(script[table..(script.IndexOf(");", table) + 2)].Replace("(max)", ""));
        }
    }

    /// <summary>
    /// The program's desktop composition (AddDesktopApplication) with its contexts made here, on a
    /// fresh database unless one is given.
    /// </summary>
    public static IServiceCollection Desktop(DbContextOptions<TenantDbContext>? options = null, Guid? tenant = null)
    {
        var services = new ServiceCollection().AddDesktopApplication(new ConfigurationBuilder().Build());
        services.AddSingleton<IDbContextFactory<TenantDbContext>>(new InMemoryTenantContexts(options ?? NewDatabase(), tenant));
        return services;
    }
}
