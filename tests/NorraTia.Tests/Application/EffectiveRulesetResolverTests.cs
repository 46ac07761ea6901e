/*
 * Resolves a layout's effective rule set through the desktop composition. In one scope, a rulebook
 * with one rule is seeded along with two bindings of that same rulebook to one layout, with orders
 * 1 and 2. The scope is then disposed. A new scope's IEffectiveRulesetResolver resolves the layout
 * for a later date and must return rule 6.1 exactly once.
 */
using Microsoft.Extensions.DependencyInjection;
using NorraTia.App.Desktop.Hosting;
using NorraTia.Application.Services.RulebookEngine;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Tests.Application;

/// <summary>
/// The effective rule set of a layout, resolved through the desktop composition on the device-side
/// TenantDbContext (EF InMemory, operator tenant).
/// </summary>
public class EffectiveRulesetResolverTests
{
    /// <summary>
    /// This is the dev organization id of LocalOperatorCurrentUserService, the operator tenant of
    /// the desktop composition.
    /// </summary>
    private static readonly Guid Org = LocalOperatorCurrentUserService.DevOrganizationId;

    [Fact]
    public async Task A_rulebook_bound_twice_to_a_layout_resolves_its_rules_once()
    {
        var layout = Guid.NewGuid();
        var from = new DateOnly(2020, 1, 1);
        using var provider = InMemoryTenantContexts.Desktop().BuildServiceProvider();
        using (var scope = provider.CreateScope())
        {
            var context = scope.ServiceProvider.GetRequiredService<TenantDbContext>();
            var book = SystemRulebook.Create(Org, "GCOR", "8th", "GCOR 2020", RailroadEra.Modern, "US", from);
            // The rulebook, the rule and both bindings start on the same date. The only difference
            // between the bindings is their order.
            context.AddRange(book,
                SystemRule.Create(Org, book.Id, "6.1", "Yard limits", "Movement", "Restrict", "true", effectiveFrom: from),
                LayoutRulesetBinding.Create(Org, layout, book.Id, order: 1, effectiveFrom: from),
                LayoutRulesetBinding.Create(Org, layout, book.Id, order: 2, effectiveFrom: from));
            await context.SaveChangesAsync();
        }

        using var run = provider.CreateScope();
        var rules = await run.ServiceProvider.GetRequiredService<IEffectiveRulesetResolver>()
            .ResolveFreshAsync(layout, new DateOnly(2024, 6, 1), default);

        // Assert.Single fails if the rule comes back once for each binding.
        Assert.Equal("6.1", Assert.Single(rules).RuleNumber);
    }
}
