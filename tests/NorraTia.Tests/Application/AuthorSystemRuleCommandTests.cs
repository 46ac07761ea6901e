/*
 * Authors rule 6.1 a second time through AuthorSystemRuleCommandHandler. The seeded rule has
 * trigger OnMove and action Warn. The command changes the trigger and action, and adds an end date
 * and priority 5. The handler gets a real ExpressionValidator and an EffectiveRulesetCache over a
 * fresh MemoryCache. The test expects an update rather than a new rule, with no validation errors,
 * and one RuleChangeEvent that records the changed fields.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Application.Commands.Rules;
using NorraTia.Application.Rules.Parsing;
using NorraTia.Application.Services.RulebookEngine;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Tests.Application;

/// <summary>
/// Authoring a system rule again through AuthorSystemRuleCommandHandler on the device-side
/// TenantDbContext (EF InMemory).
/// </summary>
public class AuthorSystemRuleCommandTests
{
    [Fact]
    public async Task Authoring_an_existing_rule_again_stores_its_new_trigger_action_priority_and_end_date()
    {
        var org = Guid.NewGuid();
        using var context = new TenantDbContext(InMemoryTenantContexts.NewDatabase());
        context.SetTenantId(org);
        var rulebook = SystemRulebook.Create(org, "Division rules", "1st", "Division timetable 1", RailroadEra.Modern, "US", new DateOnly(2020, 1, 1));
        context.SystemRulebooks.Add(rulebook);
        // Seeds the rule with trigger OnMove, action Warn and the expression block.occupied. The
        // command below keeps the same expression.
        context.SystemRules.Add(SystemRule.Create(org, rulebook.Id, "6.1", "Flag protection", "OnMove", "Warn", "block.occupied"));
        await context.SaveChangesAsync();
        var handler = new AuthorSystemRuleCommandHandler(context, new ExpressionValidator(),
            new EffectiveRulesetCache(new MemoryCache(new MemoryCacheOptions())), NullLogger<AuthorSystemRuleCommandHandler>.Instance);

        // The command uses the same rulebook and the same rule number, 6.1, as the seeded rule.
        // The test expects this to edit that rule, not add a second one.
        var result = await handler.HandleAsync(new AuthorSystemRuleCommand(rulebook.Id, "6.1", "Flag protection", "OnStop", "Block",
            "block.occupied", EffectiveTo: new DateOnly(2030, 12, 31), Priority: 5));

        // Success, no validation errors and Created being false are checked together. result.Error
        // becomes the failure message.
        Assert.True(result.IsSuccess && result.Value!.ValidationErrors.Count == 0 && !result.Value.Created, result.Error);
        var rule = await context.SystemRules.SingleAsync();
        Assert.Equal(("OnStop", "Block", 5, (DateOnly?)new DateOnly(2030, 12, 31)), (rule.TriggerType, rule.ActionType, rule.Priority, rule.EffectiveTo));
        // The search string includes the quotes, so it matches the JSON key triggerType and not
        // just any text containing the word.
        Assert.Contains("\"triggerType\"", (await context.RuleChangeEvents.SingleAsync()).ChangedFieldsJson);
    }
}
