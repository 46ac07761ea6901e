namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for seeding default railroads from a YAML file into the database.
/// </summary>
public interface IRailroadSeedService
{
    /// <summary>
    /// Seeds the default railroads. Only runs if the database has no railroads yet.
    /// </summary>
    /// <returns>The number of railroads seeded, or 0 if skipped.</returns>
    Task<int> SeedAsync(CancellationToken cancellationToken = default);
}
