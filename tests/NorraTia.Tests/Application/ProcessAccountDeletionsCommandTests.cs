using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Application.Commands.Account;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Tests.Application;

/// <summary>
/// Purging an organization whose deletion grace period has run out, through
/// ProcessAccountDeletionsCommandHandler on a TenantDbContext over SQLite (every table from the
/// model's own create script, foreign keys off).
/// </summary>
public class ProcessAccountDeletionsCommandTests
{
    [Fact]
    public async Task An_organization_that_owns_no_layout_still_loses_its_trains_and_facilities()
    {
        using var connection = new SqliteConnection("DataSource=:memory:;Foreign Keys=False");
        connection.Open();
        using var context = new TenantDbContext(new DbContextOptionsBuilder<TenantDbContext>().UseSqlite(connection).Options);
        InMemoryTenantContexts.CreateTables(context, Regex.Matches(context.Database.GenerateCreateScript(), "CREATE TABLE \"([^\"]+)\"").Select(m => m.Groups[1].Value).Distinct().ToArray());
        var club = Organization.Create("Cedar Valley", OrganizationType.Club, "club@example.test");
        club.UpdateAccountStatus(AccountStatus.PendingDeletion);
        context.Entry(club).Property(o => o.GracePeriodEndDate).CurrentValue = DateTime.UtcNow.AddDays(-1);
        var elsewhere = Guid.NewGuid();
        context.AddRange(club, Train.Create(elsewhere, club.Id, "Local 12"), Facility.Create(club.Id, elsewhere, "Team track", FacilityType.Yard));
        await context.SaveChangesAsync();
        var handler = new ProcessAccountDeletionsCommandHandler(context, null!, null!, null!, NullLogger<ProcessAccountDeletionsCommandHandler>.Instance);

        var result = await handler.HandleAsync(new ProcessAccountDeletionsCommand(), default);

        Assert.Equal((1, 0), (result.AccountsProcessed, result.AccountsFailed));
        Assert.Empty(context.Trains.IgnoreQueryFilters().AsNoTracking());
        Assert.Empty(context.Facilities.IgnoreQueryFilters().AsNoTracking());
    }
}
