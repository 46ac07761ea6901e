using System.Text.RegularExpressions;
using NorraTia.Application.Interfaces;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Service for prompt analysis and optimization
/// </summary>
public class PromptAnalysisService : IPromptAnalysisService
{
    // Token estimation based on OpenAI rules: ~1 token ≈ 4 characters for English text
    private static readonly decimal CharsPerToken = 4.0m;

    // Cost per 1M tokens (Gemini 2.0 Flash, current pricing)
    private static readonly decimal CostPer1MTokens = 0.075m;

    /// <summary>
    /// Estimate token count for given text
    /// </summary>
    public int EstimateTokens(string systemPrompt, string userPrompt)
    {
        // Null prompts count as zero characters, so two nulls give 0 tokens.
        var totalChars = (systemPrompt?.Length ?? 0) + (userPrompt?.Length ?? 0);
        // Rounds up so any text costs at least one token; 9 characters gives 9 / 4 = 2.25, which
        // becomes 3.
        return (int)Math.Ceiling(totalChars / CharsPerToken);
    }

    /// <summary>
    /// Estimate cost based on token count
    /// </summary>
    public decimal EstimateCost(int tokens, string modelName = "gemini-2.0-flash-latest")
    {
        // Current pricing for Gemini 2.0 Flash (most affordable, fast)
        var costPer1M = CostPer1MTokens;

        // The model name is not used, so every model is priced the same. At this rate 10,000
        // tokens cost 0.01 * 0.075 = 0.00075, rounded to 6 decimal places.
        return Math.Round((tokens / 1_000_000m) * costPer1M, 6);
    }

    /// <summary>
    /// Calculate complexity score (0-100) based on prompt characteristics
    /// </summary>
    public int CalculateComplexityScore(string systemPrompt, string userPrompt)
    {
        // The category caps add up to 100 (30+20+15+10+5+10+10), so the final clamp only guards
        // against future changes.
        var score = 0;

        // Length factor (longer prompts are more complex)
        var totalLength = (systemPrompt?.Length ?? 0) + (userPrompt?.Length ?? 0);
        // Each full 100 characters adds one point; 2,550 characters gives 25, and 3,000 or more
        // gives the cap of 30.
        score += Math.Min(30, totalLength / 100); // Max 30 points

        // Instruction complexity (count sentences)
        var combined = $"{systemPrompt} {userPrompt}";
        // A sentence counts only when its terminator is followed by whitespace, so the last
        // sentence of the prompt is missed unless trailing whitespace follows it.
        var sentenceCount = Regex.Matches(combined, @"[.!?]\s+").Count;
        score += Math.Min(20, sentenceCount); // Max 20 points

        // Variable usage (more variables = more complex)
        var variables = ExtractVariables(userPrompt ?? string.Empty);
        // Variables are read from the user prompt only; five or more distinct names reach the
        // 15-point cap.
        score += Math.Min(15, variables.Count * 3); // Max 15 points

        // Conditional logic presence
        if (Regex.IsMatch(combined, @"\b(if|when|unless|otherwise|depending)\b", RegexOptions.IgnoreCase))
            score += 10; // +10 points

        // Multiple instructions (count conjunctions)
        var conjunctions = Regex.Matches(combined, @"\b(and|or|but|however)\b", RegexOptions.IgnoreCase).Count;
        // Every whole-word match counts, case-insensitively, so "And ... or ... but" gives 3.
        score += Math.Min(5, conjunctions); // Max 5 points

        // Structured output requirements
        if (Regex.IsMatch(combined, @"\b(json|xml|yaml|table|list|format)\b", RegexOptions.IgnoreCase))
            score += 10; // +10 points

        // Multi-step instructions
        if (Regex.IsMatch(combined, @"\b(step|first|second|third|then|next|finally)\b", RegexOptions.IgnoreCase))
            score += 10; // +10 points

        return Math.Min(100, score);
    }

    /// <summary>
    /// Extract variables from template (e.g., {variable}, ${variable}, $variable)
    /// </summary>
    public List<string> ExtractVariables(string promptTemplate)
    {
        // Null, empty and whitespace-only templates give an empty list, not null.
        if (string.IsNullOrWhiteSpace(promptTemplate))
            return new List<string>();

        // A set removes duplicates, so a name matched by several patterns, or used several times,
        // appears once.
        var variables = new HashSet<string>();

        // Pattern 1: {variable}
        foreach (Match match in Regex.Matches(promptTemplate, @"\{([a-zA-Z_][a-zA-Z0-9_]*)\}"))
        {
            variables.Add(match.Groups[1].Value);
        }

        // Pattern 2: {{variable}} (Mustache-style)
        foreach (Match match in Regex.Matches(promptTemplate, @"\{\{([a-zA-Z_][a-zA-Z0-9_]*)\}\}"))
        {
            // "{{name}}" already matches the single-brace pattern on its inner braces, so this
            // pass adds nothing new; duplicates fold into the set.
            variables.Add(match.Groups[1].Value);
        }

        // Pattern 3: ${variable}
        foreach (Match match in Regex.Matches(promptTemplate, @"\$\{([a-zA-Z_][a-zA-Z0-9_]*)\}"))
        {
            variables.Add(match.Groups[1].Value);
        }

        // Pattern 4: $variable (end of word or followed by punctuation)
        foreach (Match match in Regex.Matches(promptTemplate, @"\$([a-zA-Z_][a-zA-Z0-9_]*)(?=\s|[.,!?;:]|$)"))
        {
            // The lookahead stops "$price5x" partial matches from being taken as "$price"; a name
            // must end at whitespace, listed punctuation or end of text.
            variables.Add(match.Groups[1].Value);
        }

        // Ordinal-insensitive default ordering gives a stable, sorted result whatever order the
        // patterns found names in.
        return variables.OrderBy(v => v).ToList();
    }

    /// <summary>
    /// Validate template syntax for common issues
    /// </summary>
    public (bool IsValid, List<string> MissingVariables) ValidateTemplate(string promptTemplate)
    {
        var errors = new List<string>();

        if (string.IsNullOrWhiteSpace(promptTemplate))
        {
            errors.Add("Prompt template cannot be empty");
            return (false, errors);
        }

        // Check for unmatched braces
        var openBraces = promptTemplate.Count(c => c == '{');
        var closeBraces = promptTemplate.Count(c => c == '}');

        // Only counts are compared, so "}{" passes this check even though the order is wrong.
        if (openBraces != closeBraces)
        {
            errors.Add($"Unmatched braces: {openBraces} opening, {closeBraces} closing");
        }

        // Treat {{variable}} (Mustache-style) as a single-brace reference for the checks below
        var singleBraceTemplate = Regex.Replace(promptTemplate, @"\{\{([a-zA-Z_][a-zA-Z0-9_]*)\}\}", "{$1}");

        // Check for nested braces (unsupported)
        if (Regex.IsMatch(singleBraceTemplate, @"\{[^}]*\{"))
        {
            errors.Add("Nested braces are not supported");
        }

        // Check for invalid variable names (must start with letter or underscore)
        foreach (Match match in Regex.Matches(singleBraceTemplate, @"\{([^a-zA-Z_][^}]*)\}"))
        {
            var varName = match.Groups[1].Value;
            // Whitespace-only contents are skipped here because the empty-reference check below
            // reports them.
            if (!string.IsNullOrWhiteSpace(varName))
            {
                errors.Add($"Invalid variable name: '{varName}' (must start with letter or underscore)");
            }
        }

        // Check for empty variable references
        var emptyVarMatches = Regex.Matches(promptTemplate, @"\{\s*\}");
        if (emptyVarMatches.Count > 0)
        {
            errors.Add($"Empty variable references found: {emptyVarMatches.Count}");
        }

        // Check for incomplete variable references at end of template
        if (promptTemplate.TrimEnd().EndsWith("{"))
        {
            errors.Add("Unclosed variable reference at end of template");
        }

        // Check for very long templates (performance concern)
        if (promptTemplate.Length > 50_000)
        {
            errors.Add($"Template too long: {promptTemplate.Length} characters (max 50,000)");
        }

        return (errors.Count == 0, errors);
    }
}
