/*
 * Checks that PrototypeMergeService, when merging one duplicate into another, keeps the winner's
 * museum country and both URLs and takes the loser's museum location only where the winner's is
 * blank. The two records share builder and builder number, and both name the same museum.
 */
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Services.PrototypeResearch;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Tests.Application;

/// <summary>
/// Merging a duplicate prototype into its winner through PrototypeMergeService on the device-side
/// TenantDbContext (EF InMemory).
/// </summary>
public class PrototypeMergeServiceTests
{
    [Fact]
    public async Task A_merge_keeps_the_winners_museum_country_and_urls_while_filling_a_blank_location()
    {
        using var context = new TenantDbContext(InMemoryTenantContexts.NewDatabase());
        var winner = PrototypeEquipment.Create(IdentificationSystem.AAR);
        var loser = PrototypeEquipment.Create(IdentificationSystem.AAR);
        winner.SetBuilderIdentity("ALCO", "69001");
        loser.SetBuilderIdentity("ALCO", "69001");
        winner.SetMuseumInformation("Rail Museum", null, "USA", "Static display", "https://example.org/roster", "https://example.org/photos");
        // The loser supplies only a location, so any country or URL on the winner after the merge
        // must be the winner's own.
        loser.SetMuseumInformation("Rail Museum", "Sacramento");
        context.AddRange(winner, loser);
        await context.SaveChangesAsync();

        var outcome = await new PrototypeMergeService(context, NullLogger<PrototypeMergeService>.Instance).MergeAsync(loser.Id, winner.Id);

        Assert.Equal(MergeOutcomeStatus.Merged, outcome.Status);
        // The values are read from the winner object the context already tracks, not from a
        // reloaded row.
        Assert.Equal(("Sacramento", "USA", "https://example.org/roster", "https://example.org/photos"),
            (winner.MuseumLocation, winner.MuseumCountry, winner.RosterUrl, winner.PhotoAlbumUrl));
    }
}
