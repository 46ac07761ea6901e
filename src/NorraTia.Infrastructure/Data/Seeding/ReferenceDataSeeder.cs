/*
 * Seeds subscription plans only when the plan set is empty. The emptiness check runs against the
 * tenant context, and the inserts are handed to SubscriptionPlanSeeder, which gets the same
 * context and a logger created from the injected factory.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Domain.Entities;
using NorraTia.Infrastructure.Data.Seeders;

namespace NorraTia.Infrastructure.Data.Seeding;

/// <summary>
/// ADR-0059 deprecation: This EF-time seeder is retired. Reference data is
/// seeded via plain SQL scripts at
/// <c>NorraTiaSQL/Scripts/Post-Deployment/02-Reference-Data/</c> and deployed
/// via SqlPackage / .dacpac.
///
/// <see cref="SeedAsync"/> only ensures subscription plans exist.
/// </summary>
[Obsolete("Deprecated per ADR-0059 (SQL-First). Reference data is seeded via the SQL project at NorraTiaSQL/Scripts/Post-Deployment/02-Reference-Data/, deployed via SqlPackage / .dacpac. Do not run this EF-based seeder.")]
public class ReferenceDataSeeder : IReferenceDataSeeder
{
    private readonly TenantDbContext _context;
    private readonly ILogger<ReferenceDataSeeder> _logger;
    /// <summary>
    /// Held so the delegated seeder can get a logger under its own category instead of reusing this
    /// class's logger.
    /// </summary>
    private readonly ILoggerFactory _loggerFactory;

    public ReferenceDataSeeder(
        TenantDbContext context,
        ILogger<ReferenceDataSeeder> logger,
        ILoggerFactory loggerFactory)
    {
        _context = context;
        _logger = logger;
        _loggerFactory = loggerFactory;
    }

    public async Task SeedAsync()
    {
        await SeedSubscriptionPlansAsync();
    }

    private async Task SeedSubscriptionPlansAsync()
    {
        // A single existing plan is enough to skip the whole seed, so a partly filled or edited
        // plan set is left as it is.
        if (await _context.Set<SubscriptionPlan>().AnyAsync())
        {
            _logger.LogDebug("Subscription plans already exist - skipping reference seed.");
            return;
        }

        var seeder = new SubscriptionPlanSeeder(_context, _loggerFactory.CreateLogger<SubscriptionPlanSeeder>());
        await seeder.SeedAsync();
        _logger.LogInformation("Reference subscription plans ensured.");
    }
}
