/*
 * Seeds two photos for the operator organization in a shared EF InMemory database, only one of
 * them with analysis results, then asks DashboardService for that organization's stats. The
 * seeding context is disposed before the service is built, so the counts come only from what
 * SaveChangesAsync stored.
 */
using System.Reflection;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.App.Desktop.Hosting;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Services;
using NorraTia.Tests.Application;

namespace NorraTia.Tests.Infrastructure;

/// <summary>
/// Dashboard figures from DashboardService on the device-side TenantDbContext (EF InMemory, operator tenant).
/// </summary>
public class DashboardServiceTests
{
    /// <summary>
    /// The fixed operator organization id, so the seeded photos and the stats query name the same
    /// tenant.
    /// </summary>
    private static readonly Guid Org = LocalOperatorCurrentUserService.DevOrganizationId;

    [Fact]
    public async Task Photos_analyzed_counts_only_photos_whose_analysis_completed()
    {
        var factory = new InMemoryTenantContexts(InMemoryTenantContexts.NewDatabase());
        using (var seed = factory.CreateDbContext())
        {
            Photo NewPhoto() => Photo.Create(Org, Guid.NewGuid(), "RollingStock", "https://example.test/p.jpg", "p.jpg",
                "image/jpeg", 1024, PhotoPosition.Left, Guid.NewGuid());
            var analyzed = NewPhoto();
            // Only this photo gets analysis results and the other stays unanalysed, which gives
            // the expected 2 total and 1 analysed.
            analyzed.UpdateAnalysisResults("{}");
            seed.Photos.AddRange(analyzed, NewPhoto());
            await seed.SaveChangesAsync();
        }
        var service = new DashboardService(factory, DispatchProxy.Create<ISubscriptionEnforcementService, StateOrderTests.Quiet>(),
            NullLogger<DashboardService>.Instance);

        var stats = await service.GetDashboardStatsAsync(Org);

        Assert.Equal((2, 1), (stats.TotalPhotos, stats.PhotosAnalyzed));
    }
}
