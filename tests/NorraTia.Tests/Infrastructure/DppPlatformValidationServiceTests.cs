/*
 * Seeds settings for three platforms in a fresh in-memory database and checks that the validation
 * service reports one configuration problem for each of the two enabled platforms, in this order,
 * and none for the disabled one.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Application.Jobs.Dpp;
using NorraTia.Domain.Entities.Dpp;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;
using NorraTia.Infrastructure.Services.Dpp.Core;

namespace NorraTia.Tests.Infrastructure;

/// <summary>
/// The platform configuration check behind the DPP monitor: each enabled platform's known limits.
/// </summary>
public class DppPlatformValidationServiceTests
{
    [Fact]
    public async Task ValidateAllPlatformsAsync_reports_the_x_tier_and_a_missing_google_token_for_enabled_platforms_only()
    {
        using var context = new TenantDbContext(new DbContextOptionsBuilder<TenantDbContext>().UseInMemoryDatabase(Guid.NewGuid().ToString()).Options);
        var x = DppSystemSettings.Create(DppPlatform.X);
        // Configured on the basic tier, which the test expects to be flagged.
        x.SetAdditionalConfig("""{"tier":"basic"}""");
        var google = DppSystemSettings.Create(DppPlatform.Google);
        var tikTok = DppSystemSettings.Create(DppPlatform.TikTok);
        tikTok.SetAdditionalConfig("""{"sandbox":true}""");
        // Has its own configuration but is disabled, so it must add no problem.
        tikTok.SetEnabled(false);
        context.AddRange(x, google, tikTok);
        await context.SaveChangesAsync();

        var problems = await new DppPlatformValidationService(context, null!, NullLogger<DppPlatformValidationService>.Instance)
            .ValidateAllPlatformsAsync();

        // Compared as an exact ordered sequence, so an extra or reordered problem fails.
        Assert.Equal(
            new[] { (DppPlatform.X, ConfigProblemType.XBasicTier), (DppPlatform.Google, ConfigProblemType.GoogleDeveloperTokenMissing) },
            problems.Select(p => (p.Platform, p.ProblemType)));
    }
}
