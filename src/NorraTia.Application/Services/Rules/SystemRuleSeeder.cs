using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Rules;
using NorraTia.Application.Rules.Parsing;
using NorraTia.Domain.Entities;

namespace NorraTia.Application.Services.Rules;

/// <summary>
/// Counts of one seeding run and the outcome of each rule.
/// </summary>
public sealed record SystemRuleSeederBatchResult(IReadOnlyList<SystemRuleSeederRuleResult> Rules)
{
    /// <summary>
    /// Counts every entry read from the JSON, including ones that failed validation or were
    /// skipped.
    /// </summary>
    public int RulesParsed => Rules.Count;
    public int RulesCreated => Rules.Count(r => r.Outcome == SystemRuleSeederOutcome.Created);
    public int RulesUpdated => Rules.Count(r => r.Outcome == SystemRuleSeederOutcome.Updated);
    public int RulesValidationFailed => Rules.Count(r => r.Outcome == SystemRuleSeederOutcome.ValidationFailed);
    public int RulesHardFailed => Rules.Count(r => r.Outcome == SystemRuleSeederOutcome.HardFailed);
    public int RulesSkipped => Rules.Count(r => r.Outcome == SystemRuleSeederOutcome.SkippedDuplicate);
}

/// <summary>
/// Message is set only for ValidationFailed and HardFailed outcomes.
/// </summary>
public sealed record SystemRuleSeederRuleResult(string RuleNumber, SystemRuleSeederOutcome Outcome, string? Message = null);

/// <summary>
/// Upserts rules (the bundle's rule shape: a JSON array, or an object with a "rules" array) into a
/// system rulebook by rule number. A rule whose condition does not parse is not written; a rule
/// equal to the stored one is skipped.
/// </summary>
public sealed class SystemRuleSeeder : ISystemRuleSeeder
{
    private readonly IApplicationDbContext _context;
    private readonly ExpressionParser _parser;

    public SystemRuleSeeder(IApplicationDbContext context, ExpressionParser parser)
    {
        _context = context;
        _parser = parser;
    }

    /// <summary>
    /// File read errors propagate to the caller, and nothing is written.
    /// </summary>
    public async Task<SystemRuleSeederBatchResult> SeedFromJsonFileAsync(string jsonFilePath, Guid systemRulebookId, CancellationToken ct) =>
        await SeedFromJsonStringAsync(await File.ReadAllTextAsync(jsonFilePath, ct), systemRulebookId, ct);

    public async Task<SystemRuleSeederBatchResult> SeedFromJsonStringAsync(string json, Guid systemRulebookId, CancellationToken ct)
    {
        // An unknown rulebook throws before any rule is read or written.
        var rulebook = await _context.SystemRulebooks.FirstOrDefaultAsync(r => r.Id == systemRulebookId, ct)
            ?? throw new InvalidOperationException($"System rulebook {systemRulebookId} not found");
        var existing = await _context.SystemRules.Where(r => r.SystemRulebookId == systemRulebookId).ToListAsync(ct);
        // If stored rows share a rule number, only the first is compared and updated, and
        // ToDictionary does not throw on the repeated key.
        var byNumber = existing.GroupBy(r => r.RuleNumber).ToDictionary(g => g.Key, g => g.First());
        var results = new List<SystemRuleSeederRuleResult>();

        // Malformed JSON throws from ParseRules before any change is tracked.
        foreach (var rule in ParseRules(json))
        {
            var error = Validate(rule, _parser);
            if (error != null)
            {
                results.Add(new(rule.RuleNumber, SystemRuleSeederOutcome.ValidationFailed, error));
                continue;
            }
            try
            {
                // The raw JSON text is compared exactly, so a whitespace or key-order difference
                // in the action params counts as a change.
                var actionParams = rule.ActionParams?.GetRawText();
                if (byNumber.TryGetValue(rule.RuleNumber, out var stored))
                {
                    // Only name, description, condition and action params decide a change. A
                    // stored rule whose trigger, action type, dates, priority or applies-to differ
                    // is still skipped and keeps its old values. The incoming condition is
                    // compared after Trim.
                    if (stored.Name == rule.Name && stored.Description == rule.Description
                        && stored.ConditionExpressionText == rule.ConditionExpressionText!.Trim() && stored.ActionParamsJson == actionParams)
                    {
                        results.Add(new(rule.RuleNumber, SystemRuleSeederOutcome.SkippedDuplicate));
                        continue;
                    }
                    stored.UpdateContent(rule.Name!, rule.Description, rule.ConditionExpressionText!, actionParams);
                    results.Add(new(rule.RuleNumber, SystemRuleSeederOutcome.Updated));
                }
                else
                {
                    var created = ToEntity(rulebook.OrganizationId, systemRulebookId, rule);
                    _context.SystemRules.Add(created);
                    // Recording the new entity means a later entry with the same number in this
                    // batch updates or skips it instead of adding a second row.
                    byNumber[rule.RuleNumber] = created;
                    results.Add(new(rule.RuleNumber, SystemRuleSeederOutcome.Created));
                }
            }
            catch (ArgumentException ex)
            {
                results.Add(new(rule.RuleNumber, SystemRuleSeederOutcome.HardFailed, ex.Message));
            }
        }
        // One save for the whole batch. A failure here loses every created and updated rule of the
        // run.
        await _context.SaveChangesAsync(ct);
        return new SystemRuleSeederBatchResult(results);
    }

    internal static IReadOnlyList<RuleDto> ParseRules(string json)
    {
        using var doc = JsonDocument.Parse(json);
        // A root object without a "rules" property is passed on as is, and deserializing it as a
        // list then throws JsonException.
        var array = doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("rules", out var r) ? r : doc.RootElement;
        // A JSON null gives an empty list, so the run saves nothing and reports zero rules.
        return array.Deserialize<List<RuleDto>>() ?? new List<RuleDto>();
    }

    /// <summary>The first reason the rule cannot be stored, or null.</summary>
    internal static string? Validate(RuleDto rule, ExpressionParser parser)
    {
        // Checks run in this order, and only the first failure is reported.
        if (string.IsNullOrWhiteSpace(rule.RuleNumber)) return "ruleNumber is required";
        if (string.IsNullOrWhiteSpace(rule.Name)) return "name is required";
        if (string.IsNullOrWhiteSpace(rule.TriggerType)) return "triggerType is required";
        if (string.IsNullOrWhiteSpace(rule.ActionType)) return "actionType is required";
        if (string.IsNullOrWhiteSpace(rule.ConditionExpressionText)) return "conditionExpressionText is required";
        // Equal dates pass. Only one date set is never compared.
        if (rule.EffectiveFrom is { } from && rule.EffectiveTo is { } to && to < from) return "effectiveTo is before effectiveFrom";
        // The parsed tree is discarded; only whether the condition parses matters here.
        return parser.TryParse(rule.ConditionExpressionText, out _, out var parseError) ? null : $"condition does not parse: {parseError}";
    }

    internal static SystemRule ToEntity(Guid organizationId, Guid systemRulebookId, RuleDto rule) => SystemRule.Create(
        organizationId, systemRulebookId, rule.RuleNumber, rule.Name!, rule.TriggerType!, rule.ActionType!,
        rule.ConditionExpressionText!, rule.Description, effectiveFrom: rule.EffectiveFrom, effectiveTo: rule.EffectiveTo,
        priority: rule.Priority, actionParamsJson: rule.ActionParams?.GetRawText(),
        appliesToJson: rule.AppliesTo?.ToStorageJson(), caseyMetadataJson: rule.CaseyMetadataJson);
}
