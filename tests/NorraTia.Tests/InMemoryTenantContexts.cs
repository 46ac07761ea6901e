using Microsoft.EntityFrameworkCore;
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
}
