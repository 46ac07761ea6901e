/*
 * Checks how ProcessAccountDeletionsCommandHandler purges an organization whose grace period ended
 * a day ago. The first test gives the organization a train and a facility but no layout, and
 * expects both gone and the organization counted as processed. The second creates a user through
 * Identity's UserManager, cancels the run as the UserPoints delete is sent, and expects the
 * organization counted as failed. Each test sets up its own database on one open SQLite
 * connection.
 */
using System.Data.Common;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Identity;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Application.Commands.Account;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Domain.Identity;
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
        // A :memory: SQLite database lasts only while its connection is open, so the connection is
        // opened here and handed to the context instead of letting EF open and close it.
        using var connection = new SqliteConnection("DataSource=:memory:;Foreign Keys=False");
        connection.Open();
        using var context = new TenantDbContext(new DbContextOptionsBuilder<TenantDbContext>().UseSqlite(connection).Options);
        // The regex takes each quoted name after CREATE TABLE in the generated script, and
        // Distinct drops repeats before the tables are created.
        InMemoryTenantContexts.CreateTables(context, Regex.Matches(context.Database.GenerateCreateScript(), "CREATE TABLE \"([^\"]+)\"").Select(m => m.Groups[1].Value).Distinct().ToArray());
        var club = Organization.Create("Cedar Valley", OrganizationType.Club, "club@example.test");
        club.UpdateAccountStatus(AccountStatus.PendingDeletion);
        // This is set through the change tracker to a day ago, so the grace period has already
        // ended when the handler runs.
        context.Entry(club).Property(o => o.GracePeriodEndDate).CurrentValue = DateTime.UtcNow.AddDays(-1);
        var elsewhere = Guid.NewGuid();
        // Both rows hold club.Id and elsewhere, an id that no saved row has, so nothing ties them
        // to a layout the club owns.
        context.AddRange(club, Train.Create(elsewhere, club.Id, "Local 12"), Facility.Create(club.Id, elsewhere, "Team track", FacilityType.Yard));
        await context.SaveChangesAsync();
        var handler = new ProcessAccountDeletionsCommandHandler(context, null!, null!, null!, NullLogger<ProcessAccountDeletionsCommandHandler>.Instance);

        var result = await handler.HandleAsync(new ProcessAccountDeletionsCommand(), default);

        Assert.Equal((1, 0), (result.AccountsProcessed, result.AccountsFailed));
        // IgnoreQueryFilters and AsNoTracking make the checks read every stored row, not the
        // tenant-filtered or tracked view.
        Assert.Empty(context.Trains.IgnoreQueryFilters().AsNoTracking());
        Assert.Empty(context.Facilities.IgnoreQueryFilters().AsNoTracking());
    }

    /// <summary>Signals the run's token when the named statement is sent, as a stop request arriving mid-run would.</summary>
    private sealed class CancelAt(string statement, CancellationTokenSource run) : DbCommandInterceptor
    {
        public override ValueTask<InterceptionResult<int>> NonQueryExecutingAsync(DbCommand command, CommandEventData eventData,
            InterceptionResult<int> result, CancellationToken cancellationToken = default)
        {
            // The run is cancelled just before the matching statement is sent, and the base call
            // lets the command go ahead unchanged.
            if (command.CommandText.StartsWith(statement))
                run.Cancel();
            return base.NonQueryExecutingAsync(command, eventData, result, cancellationToken);
        }
    }

    [Fact]
    public async Task A_run_cancelled_while_the_users_rows_are_removed_counts_the_organization_as_failed()
    {
        using var connection = new SqliteConnection("DataSource=:memory:;Foreign Keys=False");
        connection.Open();
        using var run = new CancellationTokenSource();
        using var context = new TenantDbContext(new DbContextOptionsBuilder<TenantDbContext>().UseSqlite(connection)
            .AddInterceptors(new CancelAt("DELETE FROM UserPoints", run)).Options);
        InMemoryTenantContexts.CreateTables(context, Regex.Matches(context.Database.GenerateCreateScript(), "CREATE TABLE \"([^\"]+)\"").Select(m => m.Groups[1].Value).Distinct().ToArray());
        // The context is registered as a singleton, so UserManager's store writes the user into
        // the same SQLite database the handler purges.
        var services = new ServiceCollection().AddLogging().AddSingleton(context);
        services.AddIdentityCore<ApplicationUser>().AddRoles<IdentityRole<Guid>>().AddEntityFrameworkStores<TenantDbContext>();
        using var provider = services.BuildServiceProvider();
        var users = provider.GetRequiredService<UserManager<ApplicationUser>>();
        var member = new ApplicationUser { UserName = "member@example.test", Email = "member@example.test" };
        Assert.True((await users.CreateAsync(member)).Succeeded);
        var home = Organization.Create("Member's layout", OrganizationType.Club, "member@example.test");
        home.MarkAsHomeOrganization(member.Id);
        home.UpdateAccountStatus(AccountStatus.PendingDeletion);
        context.Entry(home).Property(o => o.GracePeriodEndDate).CurrentValue = DateTime.UtcNow.AddDays(-1);
        context.Add(home);
        await context.SaveChangesAsync();
        var handler = new ProcessAccountDeletionsCommandHandler(context, null!, null!, users, NullLogger<ProcessAccountDeletionsCommandHandler>.Instance);

        var result = await handler.HandleAsync(new ProcessAccountDeletionsCommand(), run.Token);

        // The cancellation should show up as one failed organization in the result, not as an
        // exception from HandleAsync.
        Assert.Equal((0, 1), (result.AccountsProcessed, result.AccountsFailed));
    }
}
