/*
 * Runs interactive decision scenarios as a state machine over a dictionary of named world
 * variables. LoadScenario deserializes and checks a template, and StartScenario builds a play
 * state that holds a copy of the template's world dictionary and points at the first scene. Each
 * AdvanceScene call checks a choice's requirement, applies its effects in order, fills in the
 * consequence text, and then either moves to the next scene or ends play by matching endings when
 * the target id names no scene. Text and effect placeholders written as "{{...}}" are resolved by
 * EvaluateExpression, and CalculateScore turns weighted variables into a total and a tier. The
 * play state is changed in place and also returned by each call.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Models.ScenarioEngine;

namespace NorraTia.Infrastructure.Services.PuzzleGeneration;

/// <summary>
/// State-machine engine for interactive decision scenarios.
/// Loads JSON definitions, manages world state, evaluates conditions/expressions,
/// resolves endings, and calculates multi-factor scores.
/// </summary>
public partial class ScenarioEngineService : IScenarioEngineService
{
    private readonly ILogger<ScenarioEngineService> _logger;
    private static JsonSerializerOptions JsonOptions => PuzzleJsonOptions.Default;

    public ScenarioEngineService(ILogger<ScenarioEngineService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Errors raised by the serializer propagate to the caller, and a null result is turned into an
    /// exception. Beyond requiring at least one scene, scene ids and choice targets are not checked
    /// here.
    /// </summary>
    public ScenarioTemplate LoadScenario(string scenarioJson)
    {
        var scenario = JsonSerializer.Deserialize<ScenarioTemplate>(scenarioJson, JsonOptions)
                       ?? throw new InvalidOperationException("Failed to deserialize scenario JSON");

        // Rejecting an empty scene list here means StartScenario's first-scene lookup succeeds for
        // any template that came through this method.
        if (scenario.Scenes.Count == 0)
            throw new InvalidOperationException("Scenario must contain at least one scene");

        _logger.LogInformation(
            "Loaded scenario '{Title}' ({Era}, {SceneCount} scenes)",
            scenario.Metadata.Title, scenario.Metadata.Era, scenario.Scenes.Count);

        return scenario;
    }

    /// <summary>
    /// The first scene in list order is the entry point. The copied dictionary shares its value
    /// objects with the template, but effects replace entries rather than changing the values, so
    /// the template's world state stays as loaded. StartedAtUtc is later used by CalculateScore to
    /// work out the elapsed time.
    /// </summary>
    public ScenarioPlayState StartScenario(ScenarioTemplate scenario)
    {
        // Copy world state to avoid mutating the template
        var initialState = new Dictionary<string, object>(scenario.WorldState);

        var firstScene = scenario.Scenes.FirstOrDefault()
                         ?? throw new InvalidOperationException("Scenario has no scenes");

        var state = new ScenarioPlayState
        {
            Scenario = scenario,
            WorldState = initialState,
            CurrentSceneId = firstScene.Id,
            SceneHistory = [firstScene.Id],
            StartedAtUtc = DateTime.UtcNow,
        };

        _logger.LogInformation("Started scenario '{Title}', first scene: {SceneId}",
            scenario.Metadata.Title, firstScene.Id);

        return state;
    }

    /// <summary>
    /// The steps run in a fixed order: requirement check, effects, history, consequence text, then
    /// scene transition. As a result, both the consequence text and the ending match see the world
    /// after this choice's effects.
    /// </summary>
    public ScenarioPlayState AdvanceScene(ScenarioPlayState state, string choiceId)
    {
        var currentScene = state.Scenario.Scenes.FirstOrDefault(s => s.Id == state.CurrentSceneId)
                           ?? throw new InvalidOperationException(
                               $"Current scene '{state.CurrentSceneId}' not found");

        // When Choices is null, the null-conditional yields null, so the same "not found"
        // exception is thrown as for an unknown id.
        var choice = currentScene.Choices?.FirstOrDefault(c => c.Id == choiceId)
                     ?? throw new InvalidOperationException(
                         $"Choice '{choiceId}' not found in scene '{state.CurrentSceneId}'");

        // The requirement is checked before any effect is applied, so a rejected choice leaves the
        // state untouched.
        if (!IsChoiceAvailable(state, choice))
        {
            throw new InvalidOperationException(
                $"Choice '{choiceId}' is not available with current world state");
        }

        // Apply effects using resolved expressions
        if (choice.Effects is not null)
        {
            // Effects are applied in sequence, so a later effect sees values set by earlier ones
            // in the same choice. For example, with gold at 5, "{{gold + 10}}" followed by "{{gold
            // * 2}}" leaves gold at 30.
            foreach (var effect in choice.Effects)
            {
                ApplyEffect(state.WorldState, effect);
            }
        }

        // The choice is recorded even when it ends the scenario.
        state.ChoiceHistory.Add(choiceId);

        // Resolve consequence String with world state
        state.LastConsequence = InterpolateText(choice.Consequence, state.WorldState);

        // Resolve next scene
        var nextSceneId = choice.NextScene;

        // Check if this scene ID exists — if not, it's an ending trigger
        var nextScene = state.Scenario.Scenes.FirstOrDefault(s => s.Id == nextSceneId);
        // A next-scene id that matches no scene acts as a terminal marker. In that case
        // CurrentSceneId stays on the last real scene and SceneHistory does not grow.
        if (nextScene is not null)
        {
            state.CurrentSceneId = nextSceneId;
            state.SceneHistory.Add(nextSceneId);
        }
        else
        {
            // This is a terminal marker — check endings
            var ending = ResolveEnding(state);
            if (ending is not null)
            {
                state.IsComplete = true;
                state.ResolvedEnding = ending;
            }
            else
            {
                // No ending found — treat as complete anyway
                state.IsComplete = true;
                // Play is marked complete with ResolvedEnding left null, and CalculateScore will
                // try ResolveEnding again.
                _logger.LogWarning(
                    "Scene '{NextScene}' not found and no ending matched. Scenario terminated.",
                    nextSceneId);
            }
        }

        _logger.LogDebug("Advanced: choice={ChoiceId}, nextScene={NextScene}, complete={Complete}",
            choiceId, state.CurrentSceneId, state.IsComplete);

        return state;
    }

    /// <summary>
    /// A choice with no requirement is always available; otherwise availability comes from that
    /// single condition.
    /// </summary>
    public bool IsChoiceAvailable(ScenarioPlayState state, ScenarioChoice choice)
    {
        if (choice.Requires is null)
            return true;

        return EvaluateCondition(state.WorldState, choice.Requires);
    }

    /// <summary>
    /// Each placeholder is resolved on its own: first a direct variable lookup, then
    /// EvaluateExpression. For example, with gold at 10, "{{gold + 5}} coins" becomes "15 coins"
    /// and "{{gold / 4}}" becomes "2.5". Because EvaluateExpression returns unknown text as-is,
    /// "{{foo}}" becomes "foo"; only thrown errors keep the placeholder.
    /// </summary>
    public string InterpolateText(string template, Dictionary<string, object> worldState)
    {
        if (string.IsNullOrEmpty(template))
            return template;

        return ExpressionPattern().Replace(template, match =>
        {
            var expr = match.Groups[1].Value.Trim();

            // Direct variable lookup
            if (worldState.TryGetValue(expr, out var value))
                return FormatValue(value);

            // Try arithmetic: "variable + 10", "variable - 5"
            try
            {
                var result = EvaluateExpression(expr, worldState);
                return FormatValue(result);
            }
            catch
            {
                // This is reached for a missing arithmetic variable or an operand such as "1.2.3",
                // which the regex allows but double.Parse rejects.
                return match.Value; // Leave placeholder if cannot resolve
            }
        });
    }

    /// <summary>
    /// The attempts run in this order: lookup, arithmetic, boolean, number, quoted string, and
    /// finally the raw trimmed text. Nothing is returned as null.
    /// </summary>
    public object EvaluateExpression(string expression, Dictionary<string, object> worldState)
    {
        var trimmed = expression.Trim();

        // Direct lookup
        if (worldState.TryGetValue(trimmed, out var value))
            return value;

        // Arithmetic: "variableName + 10", "variableName - 5", "variableName * 2"
        var arithmeticMatch = ArithmeticPattern().Match(trimmed);
        // The pattern only matches a variable name on the left and an unsigned number on the
        // right. "gold + -5" and "10 + gold" do not match and fall through to the literal checks.
        if (arithmeticMatch.Success)
        {
            var varName = arithmeticMatch.Groups[1].Value.Trim();
            var op = arithmeticMatch.Groups[2].Value.Trim();
            var operand = arithmeticMatch.Groups[3].Value.Trim();

            if (!worldState.TryGetValue(varName, out var varValue))
                throw new InvalidOperationException($"Variable '{varName}' not found in world state");

            var current = ToDouble(varValue);
            var delta = double.Parse(operand, CultureInfo.InvariantCulture);

            // Division by zero leaves the value unchanged instead of producing infinity.
            var result = op switch
            {
                "+" => current + delta,
                "-" => current - delta,
                "*" => current * delta,
                "/" when delta != 0 => current / delta,
                _ => current
            };

            // Results within 0.0001 of a whole number are returned as int. For example, 0.1 * 30
            // gives 3.0000000000000004, which becomes 3, so text shows "3" rather than "3.0" and
            // stored variables stay integral.
            return Math.Abs(result - Math.Round(result)) < 0.0001
                ? (object)(int)Math.Round(result)
                : result;
        }

        // Boolean literal
        if (bool.TryParse(trimmed, out var boolVal))
            return boolVal;

        // Numeric literal
        if (double.TryParse(trimmed, CultureInfo.InvariantCulture, out var numVal))
            return Math.Abs(numVal - Math.Round(numVal)) < 0.0001
                ? (object)(int)Math.Round(numVal)
                : numVal;

        // String literal (quoted)
        if ((trimmed.StartsWith('"') && trimmed.EndsWith('"')) ||
            (trimmed.StartsWith('\'') && trimmed.EndsWith('\'')))
            return trimmed[1..^1];

        // Any unmatched text comes back unchanged, so an unknown variable name resolves to its own
        // name instead of failing.
        return trimmed;
    }

    /// <summary>
    /// A state already marked complete, or one whose scene id matches no scene, counts as finished.
    /// A scene that still has an available choice does not. When no choice is available, the result
    /// depends only on whether some ending matches, so it can return false even though no choice
    /// can be taken.
    /// </summary>
    public bool IsScenarioComplete(ScenarioPlayState state)
    {
        if (state.IsComplete)
            return true;

        // Check if current scene has no valid continuation
        var scene = state.Scenario.Scenes.FirstOrDefault(s => s.Id == state.CurrentSceneId);
        if (scene is null)
            return true;

        // While the scene still offers an available choice, play continues
        if (scene.Choices?.Any(c => IsChoiceAvailable(state, c)) == true)
            return false;

        // If an ending already matches, we're done
        var ending = ResolveEnding(state);
        return ending is not null;
    }

    /// <summary>
    /// Endings are tried in template order. An ending whose condition dictionary is empty matches
    /// any state, so endings listed after it are never reached.
    /// </summary>
    public ScenarioEnding? ResolveEnding(ScenarioPlayState state)
    {
        // Evaluate endings in order — first match wins
        foreach (var ending in state.Scenario.Endings)
        {
            if (EvaluateEndingConditions(state.WorldState, ending.Conditions))
                return ending;
        }

        return null;
    }

    /// <summary>
    /// Missing or non-numeric variables contribute 0. For example, gold 15 with weight 2 and morale
    /// 7 with weight 0.5 give 30 + 3.5 = 33.5, which Math.Round turns into 34. A negative sum is
    /// clamped to 0.
    /// </summary>
    public ScenarioPlayResult CalculateScore(ScenarioPlayState state)
    {
        var scoring = state.Scenario.Scoring;
        var breakdown = new List<ScoreBreakdownItem>();
        double rawScore = 0;

        foreach (var component in scoring.Components)
        {
            double value = 0;
            if (state.WorldState.TryGetValue(component.Variable, out var rawValue))
            {
                value = ToDouble(rawValue);
            }

            double contribution = value * component.Weight;
            rawScore += contribution;

            breakdown.Add(new ScoreBreakdownItem
            {
                Label = component.Label,
                Variable = component.Variable,
                VariableValue = value,
                Weight = component.Weight,
                Contribution = contribution
            });
        }

        var totalScore = Math.Max(0, (int)Math.Round(rawScore));

        // Determine tier
        var scoreTier = "Novice";
        // Tiers are checked from the highest threshold down, and the first threshold at or below
        // the total wins. With tiers Expert 80 and Adept 40, a total of 50 gives Adept and 34
        // stays "Novice".
        foreach (var tier in scoring.Tiers.OrderByDescending(t => t.Value))
        {
            if (totalScore >= tier.Value)
            {
                scoreTier = tier.Key;
                break;
            }
        }

        // When play ended without a stored ending, or is still running, the ending is resolved
        // from the current world state.
        var ending = state.ResolvedEnding ?? ResolveEnding(state);
        // The elapsed time is truncated to whole seconds since StartScenario.
        var elapsed = (int)(DateTime.UtcNow - state.StartedAtUtc).TotalSeconds;

        return new ScenarioPlayResult
        {
            TotalScore = totalScore,
            ScoreTier = scoreTier,
            Ending = ending,
            Breakdown = breakdown,
            Debrief = state.Scenario.Debrief,
            ElapsedSeconds = elapsed
        };
    }

    #region Private Helpers

    private void ApplyEffect(Dictionary<string, object> worldState, ScenarioEffect effect)
    {
        // Resolve effect value:
        // 1. If it's a string that is a single {{...}} placeholder, evaluate it
        // 2. Otherwise use raw value
        object resolvedValue;
        var rawValue = effect.Value;

        if (rawValue is JsonElement element)
        {
            // Numbers become int when they fit Int32 and double otherwise. Objects, arrays and
            // null are stored as their raw JSON text.
            rawValue = element.ValueKind switch
            {
                JsonValueKind.String => ResolveStringValue(element.GetString()!, worldState),
                JsonValueKind.Number => element.TryGetInt32(out var intVal)
                    ? (object)intVal
                    : element.GetDouble(),
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                _ => element.GetRawText()
            };

            resolvedValue = rawValue;
        }
        else if (rawValue is string strValue)
        {
            resolvedValue = ResolveStringValue(strValue, worldState);
        }
        else
        {
            resolvedValue = rawValue;
        }

        // The entry is created or overwritten, and the variable may change type, for example from
        // int to string.
        worldState[effect.Set] = resolvedValue;
    }

    /// <summary>
    /// Only a value that is exactly one placeholder is evaluated. "{{gold}} coins" is stored as
    /// that literal text, braces included.
    /// </summary>
    private object ResolveStringValue(string value, Dictionary<string, object> worldState)
    {
        // If the whole value is a {{...}} placeholder, evaluate it as an expression
        var match = ExpressionPattern().Match(value);
        if (match.Success && match.Value == value)
        {
            return EvaluateExpression(match.Groups[1].Value, worldState);
        }

        return value;
    }

    private bool EvaluateCondition(Dictionary<string, object> worldState, ScenarioCondition condition)
    {
        if (!worldState.TryGetValue(condition.Check, out var currentValue))
            return false;

        var current = ToDouble(currentValue);

        if (condition.Min.HasValue && current < condition.Min.Value)
            return false;

        if (condition.Max.HasValue && current > condition.Max.Value)
            return false;

        // Check equals if specified
        if (condition.Equals is not null)
        {
            var expected = condition.Equals.ToString()!;
            var actual = currentValue.ToString()!;
            if (!string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Every entry must hold, so an empty dictionary always matches. An object sets inclusive min
    /// and max bounds, a number must be within 0.0001, and anything else is compared as text
    /// ignoring case.
    /// </summary>
    private bool EvaluateEndingConditions(
        Dictionary<string, object> worldState,
        Dictionary<string, object> conditions)
    {
        foreach (var (variable, rawExpected) in conditions)
        {
            if (!worldState.TryGetValue(variable, out var currentValue))
                return false;

            var current = ToDouble(currentValue);

            // Handle both exact-match and range conditions
            if (rawExpected is JsonElement expectedElement)
            {
                // JsonElement object: {"min": 100} or {"max": 50}
                if (expectedElement.ValueKind == JsonValueKind.Object)
                {
                    // A "min" or "max" that is not a JSON number makes GetDouble throw, which ends
                    // ResolveEnding with an exception.
                    if (expectedElement.TryGetProperty("min", out var minEl) &&
                        current < minEl.GetDouble())
                        return false;
                    if (expectedElement.TryGetProperty("max", out var maxEl) &&
                        current > maxEl.GetDouble())
                        return false;
                    continue;
                }

                if (expectedElement.ValueKind == JsonValueKind.Number)
                {
                    if (Math.Abs(current - expectedElement.GetDouble()) > 0.0001)
                        return false;
                    continue;
                }

                // String comparison
                if (!string.Equals(currentValue.ToString(), expectedElement.ToString(),
                        StringComparison.OrdinalIgnoreCase))
                    return false;
                continue;
            }

            // Non-JsonElement: direct comparison
            if (!string.Equals(currentValue.ToString(), rawExpected?.ToString(),
                    StringComparison.OrdinalIgnoreCase))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Bools, unparseable strings and any other type become 0; strings are parsed with the
    /// invariant culture.
    /// </summary>
    private static double ToDouble(object value) => value switch
    {
        int i => i,
        long l => l,
        float f => f,
        double d => d,
        decimal m => (double)m,
        JsonElement e when e.ValueKind == JsonValueKind.Number =>
            e.TryGetInt32(out var i) ? i : e.GetDouble(),
        string s when double.TryParse(s, CultureInfo.InvariantCulture, out var d) => d,
        _ => 0
    };

    /// <summary>
    /// Doubles and decimals are shown with one decimal place and bools in lower case. Other values
    /// use their own ToString, which falls back to the empty string when that returns null.
    /// </summary>
    private static string FormatValue(object value) => value switch
    {
        int i => i.ToString(CultureInfo.InvariantCulture),
        double d => d.ToString("F1", CultureInfo.InvariantCulture),
        decimal dm => dm.ToString("F1", CultureInfo.InvariantCulture),
        bool b => b.ToString().ToLowerInvariant(),
        _ => value.ToString() ?? string.Empty
    };

    /// <summary>Matches {{expression}} placeholders</summary>
    [GeneratedRegex(@"\{\{(.+?)\}\}")]
    private static partial Regex ExpressionPattern();

    /// <summary>Matches simple arithmetic: "variable + number"</summary>
    [GeneratedRegex(@"^(\w+)\s*([\+\-\*\/])\s*([\d\.]+)$")]
    private static partial Regex ArithmeticPattern();

    #endregion
}
