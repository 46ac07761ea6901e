/*
 * Seeds three articles, two of them with context patterns, through an in-memory factory. It then
 * checks search ranking, contextual lookup by route, and a blank query.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Domain.Entities;
using NorraTia.Infrastructure.Data;
using NorraTia.Infrastructure.Services;

namespace NorraTia.Tests.Infrastructure;

/// <summary>
/// Finding help articles: by search terms and by the screen the user is on.
/// </summary>
public class HelpServiceTests
{
    [Fact]
    public async Task Search_ranks_title_hits_first_and_context_patterns_match_by_prefix()
    {
        var factory = new InMemoryTenantContexts(new DbContextOptionsBuilder<TenantDbContext>().UseInMemoryDatabase(Guid.NewGuid().ToString()).Options);
        using (var seed = factory.CreateDbContext())
        {
            seed.HelpArticles.AddRange(
                HelpArticle.Create("decoders", "Programming DCC decoders", "CV basics", "Use the throttle to write CVs.", "operations", contextPattern: "/throttle*"),
                HelpArticle.Create("inventory", "Adding rolling stock", "Your first car", "Scan the box, then pick a DCC decoder if fitted.", "asset-management", contextPattern: "/inventory"),
                HelpArticle.Create("billing", "Plans", "Changing plans", "Upgrade anytime.", "billing"));
            await seed.SaveChangesAsync();
        }
        var service = new HelpService(factory, NullLogger<HelpService>.Instance);

        var found = await service.SearchArticlesAsync("dcc decoder");

        // "Programming DCC decoders" matches in its title. The inventory article matches only in
        // its body, and billing does not match at all. The title hit ranks first.
        Assert.Equal(new[] { "decoders", "inventory" }, found.Select(a => a.Slug));
        // "/Throttle/3" matches "/throttle*" despite the different case, because the trailing star
        // lets anything follow the prefix.
        Assert.Equal(new[] { "decoders" }, (await service.GetContextualArticlesAsync("/Throttle/3")).Select(a => a.Slug));
        // "/inventory" has no star, so the longer route "/inventory/5" finds nothing.
        Assert.Empty(await service.GetContextualArticlesAsync("/inventory/5"));
        // A query of only whitespace returns no articles.
        Assert.Empty(await service.SearchArticlesAsync("   "));
    }
}
