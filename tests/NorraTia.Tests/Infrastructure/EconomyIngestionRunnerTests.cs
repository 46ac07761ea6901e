/*
 * Checks the economy ingestion runner against a named in-memory database that two contexts share.
 * The first test runs the fixture loader twice, once in each context, and compares the counts the
 * runner reports. It then counts the stored node rows. The second test gives the runner a loader
 * whose descriptor carries a share-alike licence string and expects a throw before the loader's
 * batches are read.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Domain.Entities.Economy;
using NorraTia.Infrastructure.Data;
using NorraTia.Infrastructure.Services.Economy.Ingestion;
using NorraTia.Infrastructure.Services.Economy.Ingestion.Loaders;

namespace NorraTia.Tests.Infrastructure;

/// <summary>
/// The OE ingestion runner on the device-side TenantDbContext (EF InMemory): the fixture source
/// lands, a re-run skips the rows it already holds by id, and a source whose licence is not persistable is refused.
/// </summary>
public class EconomyIngestionRunnerTests
{
    /// <summary>
    /// Contexts opened with the same database name share one in-memory store, which the re-run test
    /// relies on. Each call also sets a new random tenant id, so two contexts never carry the same
    /// tenant.
    /// </summary>
    private static TenantDbContext Open(string database)
    {
        var context = new TenantDbContext(new DbContextOptionsBuilder<TenantDbContext>().UseInMemoryDatabase(database).Options);
        context.SetTenantId(Guid.NewGuid());
        return context;
    }

    /// <summary>
    /// The runner gets a real LicenseEnforcementGuard, so the refusal test exercises the guard's
    /// own licence decision and not a stub.
    /// </summary>
    private static EconomyIngestionRunner Runner(TenantDbContext context) =>
        new(context, new LicenseEnforcementGuard(NullLogger<LicenseEnforcementGuard>.Instance));

    [Fact]
    public async Task Fixture_source_is_inserted_once_and_skipped_on_rerun()
    {
        var database = Guid.NewGuid().ToString();
        using (var context = Open(database))
        {
            var first = await Runner(context).RunAsync(new InMemoryFixtureEconomyDataLoader());
            Assert.Equal(3, first.NodesInserted);
            Assert.Equal(1, first.EdgesInserted);
            // A total of 6 against 3 nodes and 1 edge means 6 - 3 - 1 = 2 inserted rows are
            // counted under neither nodes nor edges.
            Assert.Equal(6, first.TotalInserted);
            Assert.Equal(0, first.TotalSkipped);
        }

        using (var context = Open(database))
        {
            var second = await Runner(context).RunAsync(new InMemoryFixtureEconomyDataLoader());
            // Only the nodes carry ids derived from their source reference, so only they are skipped.
            Assert.Equal(0, second.NodesInserted);
            Assert.Equal(3, second.TotalSkipped);
            // IgnoreQueryFilters keeps the count independent of the new tenant id this second
            // context was given. A result of 3 shows that the two runs left no duplicate node
            // rows.
            Assert.Equal(3, await context.Set<EconomyNode>().IgnoreQueryFilters().CountAsync());
        }
    }

    [Fact]
    public async Task Share_alike_source_is_refused_before_anything_is_stored()
    {
        using var context = Open(Guid.NewGuid().ToString());
        var loader = new ShareAlikeLoader();

        // The descriptor sets IsPersistable to true, yet the runner still throws, so that flag
        // alone does not get a source past the guard.
        await Assert.ThrowsAsync<LicenseExclusionException>(() => Runner(context).RunAsync(loader));
        // Loaded is set inside the async iterator body, which only runs once enumeration starts.
        // False therefore proves the licence check came before any call to enumerate LoadAsync.
        Assert.False(loader.Loaded);
    }

    /// <summary>
    /// Test loader that records whether its batches were requested. Its descriptor pairs an ODbL
    /// licence with IsPersistable set to true.
    /// </summary>
    private sealed class ShareAlikeLoader : IEconomyDataLoader
    {
        public bool Loaded { get; private set; }

        public EconomyDataSourceDescriptor Descriptor { get; } = new()
        {
            SourceKey = "osm", DisplayName = "OSM", License = "ODbL-1.0", AttributionText = "OSM", IsPersistable = true,
        };

        public async IAsyncEnumerable<EconomyDataBatch> LoadAsync(CancellationToken cancellationToken = default)
        {
            Loaded = true;
            await Task.Yield();
            yield return new EconomyDataBatch();
        }
    }
}
