/*
 * Reads one user's sessions through the query handler with the GeoIP service pointed at a database
 * file that does not exist. Only active sessions come back, newest activity first and each without
 * a location. Display fallbacks then fill in the device and location text.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.App.Desktop.Hosting;
using NorraTia.Application.Queries.Users;
using NorraTia.Domain.Identity;
using NorraTia.Infrastructure.Data;
using NorraTia.Infrastructure.Services;

namespace NorraTia.Tests.Application;

/// <summary>
/// A user's sessions read with the MaxMind GeoIP service configured without a database (none
/// ships): the service is unavailable and the sessions come back without a location.
/// </summary>
public class UserSessionsQueryTests
{
    [Fact]
    public async Task Without_a_geoip_database_active_sessions_come_back_newest_first_without_location()
    {
        using var context = new InMemoryTenantContexts(
            new DbContextOptionsBuilder<TenantDbContext>().UseInMemoryDatabase(Guid.NewGuid().ToString()).Options).CreateDbContext();
        var user = Guid.NewGuid();
        // Two active sessions two hours apart, plus one inactive session that the query must leave
        // out.
        context.UserSessions.AddRange(
            new UserSession { Id = Guid.NewGuid(), UserId = user, IpAddress = "81.2.69.142", DeviceInfo = "Laptop", IsActive = true, LastActivityAt = DateTime.UtcNow.AddHours(-2) },
            new UserSession { Id = Guid.NewGuid(), UserId = user, IpAddress = "81.2.69.160", IsActive = true, LastActivityAt = DateTime.UtcNow },
            new UserSession { Id = Guid.NewGuid(), UserId = user, IpAddress = "81.2.69.161", IsActive = false, LastActivityAt = DateTime.UtcNow });
        await context.SaveChangesAsync();
        // A random file name in the temp folder, so no database is there and the service cannot
        // load one.
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["GeoIP:DatabasePath"] = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".mmdb")
        }).Build();
        using var geoIP = new GeoIPService(config, NullLogger<GeoIPService>.Instance);

        // The handler is given the local operator as current user and asked for the seeded user's
        // sessions.
        var result = await new GetUserSessionsQueryHandler(context, new LocalOperatorCurrentUserService(), geoIP,
            NullLogger<GetUserSessionsQueryHandler>.Instance).HandleAsync(new GetUserSessionsQuery { UserId = user }, default);

        Assert.False(geoIP.IsAvailable);
        Assert.True(result.IsSuccess);
        // The session active now comes before the one active two hours ago, and the inactive one
        // is absent.
        Assert.Equal(new[] { "81.2.69.160", "81.2.69.142" }, result.Value!.Select(s => s.IpAddress));
        Assert.All(result.Value!, s => Assert.Null(s.Location));
        // The newest session was stored without DeviceInfo and is shown as "Unknown Device".
        Assert.Equal("Unknown Device", result.Value![0].DeviceInfo);
        // With no location, the display falls back to the IP address.
        Assert.Equal("IP: 81.2.69.160", result.Value![0].GetLocationDisplay());
    }
}
