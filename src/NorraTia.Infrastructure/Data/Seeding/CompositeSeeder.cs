/*
 * Runs each injected reference-data seeder in the order the sequence yields them, awaiting one
 * before starting the next, unless seedReference is false, and then logs completion with the flag;
 * a seeder that throws ends the loop and the log is not written.
 */
using Microsoft.Extensions.Logging;

namespace NorraTia.Infrastructure.Data.Seeding;

public class CompositeSeeder
{
    private readonly IEnumerable<IReferenceDataSeeder> _referenceSeeders;
    private readonly ILogger<CompositeSeeder> _logger;

    public CompositeSeeder(
        IEnumerable<IReferenceDataSeeder> referenceSeeders,
        ILogger<CompositeSeeder> logger)
    {
        _referenceSeeders = referenceSeeders;
        _logger = logger;
    }

    public async Task SeedAsync(bool seedReference = true)
    {
        if (seedReference)
        {
            foreach (var seeder in _referenceSeeders)
            {
                await seeder.SeedAsync();
            }
        }

        _logger.LogInformation("Seeding pipeline finished (reference={Reference})", seedReference);
    }
}
