using System.Text.Json;
using NorraTia.Application.DTOs.Rules;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Rules.Parsing;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Services.Rules;

/// <summary>
/// Authoring-side checks of an uploaded rulebook bundle: it parses, names its citation, each rule
/// is complete with a parsing condition and a unique number, each referenced section exists, and
/// no section text leaks protected source material.
/// </summary>
public sealed class RuleImportValidator : IRuleImportValidator
{
    private readonly ExpressionParser _parser;
    private readonly IIpLeakageChecker _leakageChecker;

    public RuleImportValidator(ExpressionParser parser, IIpLeakageChecker leakageChecker)
    {
        _parser = parser;
        _leakageChecker = leakageChecker;
    }

    public async Task<RuleImportValidationResult> ValidateAsync(string uploadedJson, CancellationToken ct)
    {
        var issues = new List<RuleValidationIssueDto>();
        RulebookBundleDto? bundle;
        try
        {
            bundle = JsonSerializer.Deserialize<RulebookBundleDto>(uploadedJson);
        }
        catch (JsonException ex)
        {
            issues.Add(new("$", RuleImportValidationSeverity.Error, "json.invalid", ex.Message));
            // Invalid JSON stops here. The result has an empty bundle and the single json.invalid
            // issue.
            return new RuleImportValidationResult(new RulebookBundleDto(), issues);
        }
        // A JSON literal null is treated as an empty bundle, which then fails the citation check.
        bundle ??= new RulebookBundleDto();

        if (string.IsNullOrWhiteSpace(bundle.Rulebook.Citation))
            issues.Add(new("$.rulebook.citation", RuleImportValidationSeverity.Error, "citation.missing", "The rulebook citation is required."));

        // Section numbers match ignoring case, like the duplicate check on rule numbers.
        var sectionNumbers = bundle.Sections.Select(s => s.SectionNumber).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < bundle.Rules.Count; i++)
        {
            var rule = bundle.Rules[i];
            var path = $"$.rules[{i}]";
            if (SystemRuleSeeder.Validate(rule, _parser) is { } error)
                issues.Add(new(path, RuleImportValidationSeverity.Error, "rule.invalid", error));
            // Blank rule numbers are left out of the duplicate check.
            if (!string.IsNullOrWhiteSpace(rule.RuleNumber) && !seen.Add(rule.RuleNumber))
                issues.Add(new(path, RuleImportValidationSeverity.Error, "rule.duplicate", $"Rule number {rule.RuleNumber} appears more than once."));
            // An unknown section is only a warning.
            if (rule.PrimarySourceSectionNumber is { } section && !sectionNumbers.Contains(section))
                issues.Add(new(path, RuleImportValidationSeverity.Warning, "section.unknown", $"Section {section} is not in the bundle."));
        }

        for (var i = 0; i < bundle.Sections.Count; i++)
        {
            // Blank bodies are skipped, so the leakage checker never gets empty text.
            if (string.IsNullOrWhiteSpace(bundle.Sections[i].BodyText)) continue;
            var leak = await _leakageChecker.CheckAsync(bundle.Sections[i].BodyText!, ct);
            if (leak.HasMatch)
                issues.Add(new($"$.sections[{i}].bodyText", RuleImportValidationSeverity.Error, "ip.leakage",
                    $"Text matches {leak.MatchedSourceName} ({leak.HighestSimilarity:P0})."));
        }
        return new RuleImportValidationResult(bundle, issues);
    }
}
