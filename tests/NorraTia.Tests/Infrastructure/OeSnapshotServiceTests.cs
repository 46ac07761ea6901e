/*
 * Sends the economy reference corpus round the loop through files. One in-memory database is
 * filled by EconomyIngestionRunner from a fixture loader and exported to a temp directory. A
 * second database then imports that directory twice. The first import has to insert all six
 * exported records and the second has to skip all six, keeping the same records. The directory is
 * deleted at the end whether or not the asserts pass.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Domain.Entities.Economy;
using NorraTia.Infrastructure.Data;
using NorraTia.Infrastructure.Services.Economy.Ingestion;
using NorraTia.Infrastructure.Services.Economy.Ingestion.Loaders;

namespace NorraTia.Tests.Infrastructure;

/// <summary>
/// The OE reference-corpus snapshot: what one database exports, a fresh database imports with the
/// same ids, and a second import skips.
/// </summary>
public class OeSnapshotServiceTests
{
    /// <summary>
    /// Each call opens a newly named in-memory database, so source and target share no rows.
    /// </summary>
    private static TenantDbContext Open() =>
        new(new DbContextOptionsBuilder<TenantDbContext>().UseInMemoryDatabase(Guid.NewGuid().ToString()).Options);

    [Fact]
    public async Task Exported_corpus_imports_into_a_fresh_database_once()
    {
        var directory = Path.Combine(Path.GetTempPath(), "oe-snapshot-" + Guid.NewGuid().ToString("N"));
        try
        {
            // The source is disposed before the import, so the target sees only what was written
            // to the directory.
            using (var source = Open())
            {
                await new EconomyIngestionRunner(source, new LicenseEnforcementGuard(NullLogger<LicenseEnforcementGuard>.Instance))
                    .RunAsync(new InMemoryFixtureEconomyDataLoader());
                var exported = await new OeSnapshotService(source).ExportAsync(directory, DateTime.UtcNow, default);
                Assert.Equal(6, exported.TotalInserted);
            }

            using var target = Open();
            var snapshot = new OeSnapshotService(target);
            var imported = await snapshot.ImportAsync(directory, default);
            var again = await snapshot.ImportAsync(directory, default);

            Assert.Equal(6, imported.TotalInserted);
            Assert.Equal(0, again.TotalInserted);
            Assert.Equal(6, again.TotalSkipped);
            // Query filters are bypassed so the imported node is found whatever tenant filter the
            // context applies.
            Assert.Contains(await target.Set<EconomyNode>().IgnoreQueryFilters().ToListAsync(), n => n.Name == "Fixture Port");
        }
        finally
        {
            if (Directory.Exists(directory)) Directory.Delete(directory, recursive: true);
        }
    }
}
