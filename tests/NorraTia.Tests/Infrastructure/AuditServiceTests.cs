using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Infrastructure.Data;
using NorraTia.Infrastructure.Services;

namespace NorraTia.Tests.Infrastructure;

/// <summary>
/// A sign-in is audited with its location from the GeoIP service; no GeoIP database ships, so the
/// location stays empty and the row is still written (TenantDbContext on EF InMemory).
/// </summary>
public class AuditServiceTests
{
    [Fact]
    public async Task A_successful_sign_in_is_audited_with_no_location_while_no_geoip_database_is_set()
    {
        var options = new DbContextOptionsBuilder<TenantDbContext>().UseInMemoryDatabase(Guid.NewGuid().ToString()).Options;
        using var context = new TenantDbContext(options);
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["GeoIP:DatabasePath"] = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".mmdb")
        }).Build();
        using var geoIP = new GeoIPService(config, NullLogger<GeoIPService>.Instance);
        var user = Guid.NewGuid();

        await new AuditService(context, NullLogger<AuditService>.Instance, geoIP)
            .LogLoginSuccessAsync(user, "ann@norra.example", "81.2.69.142", "Mozilla/5.0 (Windows NT 10.0)", null, null, true);

        var audit = await context.LoginAudits.AsNoTracking().SingleAsync();
        Assert.Equal((user, true, true, "81.2.69.142"), (audit.UserId, audit.Success, audit.TwoFactorUsed, audit.IpAddress));
        Assert.Equal("", audit.Location);
    }
}
