/*
 * Checks the In operator of the rule engine. One all-match rule set comes from options through the
 * in-memory provider, and it is evaluated against anonymous objects whose CarCount is or is not in
 * the comma-separated list.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using NorraTia.Application.RuleEngine;
using NorraTia.Application.Services.RuleEngine;

namespace NorraTia.Tests.Application;

public class RuleEngineTests
{
    [Fact]
    public async Task In_matches_a_numeric_property_listed_in_the_value()
    {
        var rule = new RuleDefinition
        {
            Id = "short-trains",
            MatchType = RuleMatchType.All,
            Conditions = new[] { new RuleCondition { LeftOperand = "CarCount", Operator = RuleOperator.In, Value = "3, 5, 7" } },
        };
        var options = Options.Create(new RuleEngineOptions { RuleSets = { new RuleSetOptions { Domain = "trains", Rules = { rule } } } });
        var engine = new RuleEngine(new InMemoryRuleDefinitionProvider(options), new MemoryCache(new MemoryCacheOptions()), NullLogger<RuleEngine>.Instance);

        // 5 is found in the list even with spaces after the commas; 4 is not, so only the first
        // evaluation matches.
        var listed = await engine.EvaluateAsync("trains", Guid.NewGuid(), new { CarCount = 5 });
        var unlisted = await engine.EvaluateAsync("trains", Guid.NewGuid(), new { CarCount = 4 });

        Assert.True(listed.Matched);
        Assert.False(unlisted.Matched);
    }
}
