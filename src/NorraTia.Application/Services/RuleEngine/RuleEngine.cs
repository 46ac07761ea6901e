/*
 * Evaluates a tenant's rules for a domain against any context object. The rule list comes from the
 * provider and is cached per trimmed, lowercased domain and tenant, and each enabled rule that has
 * conditions is then tested in order. A condition reads its left value from the context by a
 * dotted property path or dictionary key. It compares that value with a second context path or a
 * literal converted by a type name, using string, IComparable or collection semantics. A rule that
 * throws is logged and passed over, so later rules are still tried.
 */
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Application.RuleEngine;

namespace NorraTia.Application.Services.RuleEngine;

/// <summary>
/// Returns the first matching rule in provider order, or NotMatched.
/// </summary>
public sealed class RuleEngine : IRuleEngine
{
    /// <summary>
    /// The expiry is absolute, so rules changed at the provider are not seen until the cached entry
    /// lapses.
    /// </summary>
    private static readonly TimeSpan CacheDuration = TimeSpan.FromMinutes(5);
    private readonly IRuleDefinitionProvider _provider;
    private readonly IMemoryCache _cache;
    private readonly ILogger<RuleEngine> _logger;

    public RuleEngine(IRuleDefinitionProvider provider, IMemoryCache cache, ILogger<RuleEngine> logger)
    {
        _provider = provider;
        _cache = cache;
        _logger = logger;
    }

    public async Task<RuleEvaluationResult> EvaluateAsync<TContext>(
        string domain,
        Guid tenantId,
        TContext context,
        CancellationToken cancellationToken = default)
    {
        // A blank domain returns NotMatched before the cache or the provider is touched.
        if (string.IsNullOrWhiteSpace(domain))
        {
            return RuleEvaluationResult.NotMatched;
        }

        // Key lowercases the domain so casing variants share one cache entry for five minutes.
        var cacheKey = $"rule-engine::{domain.Trim().ToLowerInvariant()}::{tenantId}";
        // The key uses the normalised domain, but the provider receives the domain as given, so
        // whichever casing fills the entry first is the one fetched.
        var definitions = await _cache.GetOrCreateAsync(cacheKey, async entry =>
        {
            entry.AbsoluteExpirationRelativeToNow = CacheDuration;
            // The token of the first caller is captured into the factory; its cancellation fails
            // the fill for that call.
            return await _provider.GetRulesAsync(domain, tenantId, cancellationToken);
        });

        // A null list from the provider counts as empty and ends in NotMatched.
        foreach (var rule in definitions ?? Array.Empty<RuleDefinition>())
        {
            // A rule with no conditions is skipped rather than treated as always or never
            // matching.
            if (!rule.Enabled || rule.Conditions.Count == 0)
            {
                continue;
            }

            // Any exception from one rule, such as a property getter failing during reflection, is
            // caught here so the remaining rules still get their turn.
            try
            {
                if (EvaluateRule(rule, context))
                {
                    _logger.LogDebug("Rule {RuleId} matched for domain {Domain} and tenant {TenantId}", rule.Id, domain, tenantId);
                    return RuleEvaluationResult.FromRule(rule);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Rule {RuleId} failed evaluation and will be skipped", rule.Id);
            }
        }

        return RuleEvaluationResult.NotMatched;
    }

    private static bool EvaluateRule<TContext>(RuleDefinition rule, TContext context)
    {
        // Any match type other than All, including unset values, falls back to Any.
        return rule.MatchType switch
        {
            RuleMatchType.All => AllConditionsSatisfied(rule.Conditions, context),
            _ => AnyConditionSatisfied(rule.Conditions, context)
        };
    }

    /// <summary>
    /// Stops at the first failing condition. An empty list would return true, but EvaluateAsync
    /// never passes rules without conditions.
    /// </summary>
    private static bool AllConditionsSatisfied<TContext>(IEnumerable<RuleCondition> conditions, TContext context)
    {
        foreach (var condition in conditions)
        {
            if (!EvaluateCondition(condition, context))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Stops at the first satisfied condition, so later conditions, and any errors they would
    /// raise, are not reached.
    /// </summary>
    private static bool AnyConditionSatisfied<TContext>(IEnumerable<RuleCondition> conditions, TContext context)
    {
        foreach (var condition in conditions)
        {
            if (EvaluateCondition(condition, context))
            {
                return true;
            }
        }

        return false;
    }

    private static bool EvaluateCondition<TContext>(RuleCondition condition, TContext context)
    {
        // A null context reaches ResolveValue, which returns null for it, so IsNull matches and
        // most other operators fail.
        var leftValue = ResolveValue(context!, condition.LeftOperand);

        // IsNull and IsNotNull are decided from the left value alone, and no right side is
        // resolved or converted for them.
        if (condition.Operator == RuleOperator.IsNull)
        {
            return leftValue is null;
        }

        if (condition.Operator == RuleOperator.IsNotNull)
        {
            return leftValue is not null;
        }

        // RightOperand, when present, is a second path into the context and wins over the literal
        // Value.
        var right = condition.RightOperand is not null
            ? ResolveValue(context!, condition.RightOperand)
            : ConvertLiteral(condition.Value, condition.ValueType);

        return CompareValues(leftValue, right, condition);
    }

    private static object? ResolveValue(object source, string path)
    {
        // A blank path resolves to null, which IsNull then counts as a match.
        if (source is null || string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        // A dictionary context treats the whole path as one key, so dots are not split there.
        if (source is IReadOnlyDictionary<string, object?> roDict)
        {
            return TryReadDictionary(roDict, path);
        }

        if (source is IDictionary dictionary)
        {
            return TryReadDictionary(dictionary, path);
        }

        // Empty segments are dropped. For example, "a..b" reads the same as "a.b", and path
        // "Order.Customer.Tier" reads property Order, then Customer, then Tier. Once an
        // intermediate value is a dictionary, the next segment is used as a key.
        var segments = path.Split('.', StringSplitOptions.RemoveEmptyEntries);
        object? current = source;

        foreach (var segment in segments)
        {
            // A null partway along, such as Customer being null in "Customer.Tier", ends the
            // lookup with null instead of throwing.
            if (current is null)
            {
                return null;
            }

            if (current is IReadOnlyDictionary<string, object?> dict)
            {
                current = TryReadDictionary(dict, segment);
                continue;
            }

            if (current is IDictionary legacyDictionary)
            {
                current = TryReadDictionary(legacyDictionary, segment);
                continue;
            }

            var type = current.GetType();
            // Property names match case-insensitively; a missing property yields null rather than
            // an error.
            var property = type.GetProperty(segment, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (property is null)
            {
                return null;
            }

            current = property.GetValue(current);
        }

        return current;
    }

    private static object? TryReadDictionary(IReadOnlyDictionary<string, object?> dictionary, string key)
    {
        // Linear scan for case-insensitive lookup, since the dictionary's own comparer may be
        // case-sensitive.
        foreach (var kvp in dictionary)
        {
            if (string.Equals(kvp.Key, key, StringComparison.OrdinalIgnoreCase))
            {
                return kvp.Value;
            }
        }

        return null;
    }

    /// <summary>
    /// Keys that are not strings are never matched, so a dictionary keyed by numbers or enums
    /// yields null for every segment.
    /// </summary>
    private static object? TryReadDictionary(IDictionary dictionary, string key)
    {
        foreach (DictionaryEntry entry in dictionary)
        {
            if (entry.Key is string s && string.Equals(s, key, StringComparison.OrdinalIgnoreCase))
            {
                return entry.Value;
            }
        }

        return null;
    }

    /// <summary>
    /// Unparseable literals become null, which makes every comparison except True and False return
    /// false.
    /// </summary>
    private static object? ConvertLiteral(string? value, string? valueType)
    {
        // A null literal stays null whatever its type name, so apart from the null checks only
        // True and False can still give a result.
        if (value is null)
        {
            return null;
        }

        // Without a type name the literal stays text, and CompareValues may still parse it later
        // as a number or a date.
        if (string.IsNullOrWhiteSpace(valueType))
        {
            return value;
        }

        // Type names match case-insensitively; unknown names leave the literal as a string.
        valueType = valueType!.ToLowerInvariant();

        // For example, "42" with type "Int" becomes int 42, while "4.2" with type "int" fails to
        // parse and becomes null. Dates are read with the invariant culture and returned as UTC.
        return valueType switch
        {
            "int" or "int32" => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : null,
            "long" => long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l) ? l : null,
            "decimal" => decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : null,
            "double" => double.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var dbl) ? dbl : null,
            "bool" or "boolean" => bool.TryParse(value, out var b) ? b : null,
            "date" or "datetime" => DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var dt) ? dt : null,
            _ => value
        };
    }

    /// <summary>
    /// The cases are tried in this order: the boolean operators, the null check, a string left
    /// value, In against a list, a pair of IComparables, and Contains on a collection. Anything
    /// else returns false.
    /// </summary>
    private static bool CompareValues(object? left, object? right, RuleCondition condition)
    {
        switch (condition.Operator)
        {
            // True and False test only the left value and ignore the right operand.
            case RuleOperator.True:
                return ToBoolean(left) ?? false;
            case RuleOperator.False:
                // Null or non-boolean left values are neither True nor False.
                return ToBoolean(left) == false;
        }

        // Past True and False, a null on either side never matches, and this includes NotEquals.
        if (left is null || right is null)
        {
            return false;
        }

        // Right side is stringified invariantly so string operators work against typed literals.
        if (left is string leftString)
        {
            var normalizedRight = Convert.ToString(right, CultureInfo.InvariantCulture) ?? string.Empty;
            var comparison = condition.IgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            // Operators that are not text operators, such as GreaterThan, parse both sides as
            // decimal, then as date, then fall back to string comparison. For example, "10" > "9"
            // compares 10m with 9m and is true.
            return condition.Operator switch
            {
                RuleOperator.Equals => string.Equals(leftString, normalizedRight, comparison),
                RuleOperator.NotEquals => !string.Equals(leftString, normalizedRight, comparison),
                RuleOperator.Contains => leftString.IndexOf(normalizedRight, comparison) >= 0,
                RuleOperator.NotContains => leftString.IndexOf(normalizedRight, comparison) < 0,
                RuleOperator.StartsWith => leftString.StartsWith(normalizedRight, comparison),
                RuleOperator.EndsWith => leftString.EndsWith(normalizedRight, comparison),
                RuleOperator.In => EvaluateInOperator(leftString, normalizedRight.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries), comparison),
                _ => CompareComparable(ConvertToComparable(leftString), ConvertToComparable(normalizedRight), condition.Operator)
            };
        }

        // For a non-string left value, In splits the right text on commas and compares each
        // trimmed entry as equality. For example, int 5 In "3,5" converts "5" to int and matches.
        if (condition.Operator == RuleOperator.In && right is string rightList && left is IComparable leftItem)
        {
            return rightList.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Any(candidate => CompareComparable(leftItem, candidate, RuleOperator.Equals));
        }

        // Both sides typed and comparable, for example int 5 and long 5L, are compared through
        // CompareComparable, which brings them to one type first.
        if (left is IComparable leftComparable && right is IComparable rightComparable)
        {
            return CompareComparable(leftComparable, rightComparable, condition.Operator);
        }

        // Contains on a non-string collection uses Equals, so types must match: int 5 does not
        // equal long 5.
        if (left is IEnumerable enumerable && condition.Operator == RuleOperator.Contains)
        {
            foreach (var item in enumerable)
            {
                if (item is not null && item.Equals(right))
                {
                    return true;
                }
            }

            return false;
        }

        return false;
    }

    /// <summary>
    /// Candidates come already trimmed and without empty entries, so "a, b,,c" offers a, b and c.
    /// </summary>
    private static bool EvaluateInOperator(string left, IEnumerable<string> candidates, StringComparison comparison)
    {
        foreach (var candidate in candidates)
        {
            if (string.Equals(left, candidate, comparison))
            {
                return true;
            }
        }

        return false;
    }

    private static bool CompareComparable(IComparable left, IComparable right, RuleOperator op)
    {
        if (left is null || right is null)
        {
            return false;
        }

        // Numbers compare as decimal, else right is converted to the left type; failure counts as not matching instead of throwing.
        if (left.GetType() != right.GetType())
        {
            try
            {
                // For example, int 3 and double 3.0 both become 3m and compare equal. A double
                // that decimal cannot hold, or NaN, throws here and gives false.
                if (IsNumeric(left) && IsNumeric(right))
                {
                    left = Convert.ToDecimal(left, CultureInfo.InvariantCulture);
                    right = Convert.ToDecimal(right, CultureInfo.InvariantCulture);
                }
                else
                {
                    // A string right side such as "5" against an int left side is parsed to int,
                    // and text that will not parse throws and gives false.
                    right = Convert.ChangeType(right, left.GetType(), CultureInfo.InvariantCulture) as IComparable;
                }
            }
            catch
            {
                return false;
            }
        }

        var comparison = left.CompareTo(right);
        // In reaches this point with a single candidate, so for it equality alone decides.
        return op switch
        {
            RuleOperator.Equals => comparison == 0,
            RuleOperator.NotEquals => comparison != 0,
            RuleOperator.GreaterThan => comparison > 0,
            RuleOperator.GreaterThanOrEqual => comparison >= 0,
            RuleOperator.LessThan => comparison < 0,
            RuleOperator.LessThanOrEqual => comparison <= 0,
            RuleOperator.In => comparison == 0,
            _ => false
        };
    }

    private static bool IsNumeric(object value)
    {
        return value is byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal;
    }

    private static IComparable? ConvertToComparable(string value)
    {
        // Decimal is tried before date so numeric strings never parse as dates.
        if (decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var dec))
        {
            return dec;
        }

        if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var dt))
        {
            return dt;
        }

        // Text that parses as neither number nor date stays a string and is compared as text.
        return value;
    }

    /// <summary>
    /// For example, "TRUE" yields true, while int 1 yields null because its text "1" is not boolean
    /// text.
    /// </summary>
    private static bool? ToBoolean(object? value)
    {
        if (value is null)
        {
            return null;
        }

        if (value is bool b)
        {
            return b;
        }

        // Accepts the text "true" or "false" in any casing from non-bool values.
        if (bool.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out var parsed))
        {
            return parsed;
        }

        return null;
    }
}
