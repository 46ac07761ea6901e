/*
 * Loads the configured rule sets once, when the provider is constructed, into a read-only map
 * keyed by trimmed domain and tenant. Domain matching ignores case. A query returns the shared
 * default rules, stored under tenant Guid.Empty, followed by the rules for the requested tenant.
 * Each stored list is sorted a single time at load, so lookups only concatenate lists.
 */
using Microsoft.Extensions.Options;
using NorraTia.Application.Interfaces;
using NorraTia.Application.RuleEngine;

namespace NorraTia.Application.Services.RuleEngine;

public sealed class InMemoryRuleDefinitionProvider : IRuleDefinitionProvider
{
    private readonly IReadOnlyDictionary<(string Domain, Guid TenantId), IReadOnlyList<RuleDefinition>> _rules;

    public InMemoryRuleDefinitionProvider(IOptions<RuleEngineOptions> options)
    {
        var materialized = new Dictionary<(string Domain, Guid TenantId), IReadOnlyList<RuleDefinition>>(KeyComparer);

        foreach (var set in options.Value.RuleSets)
        {
            // A set with a blank domain is dropped without any error, so its rules can never be
            // returned.
            if (string.IsNullOrWhiteSpace(set.Domain))
            {
                continue;
            }

            // Trimming here and again in GetRulesAsync makes " Billing " and "billing" share one
            // key once the case-insensitive comparer is applied.
            var key = (set.Domain.Trim(), set.TenantId);
            // Higher priority first and Id as tie-breaker, so evaluation order stays stable when
            // priorities match.
            // A later set with the same domain (ignoring case) and tenant replaces an earlier one
            // rather than merging.
            materialized[key] = set.Rules.Where(r => r is not null).OrderByDescending(r => r.Priority).ThenBy(r => r.Id).ToList();
        }

        _rules = materialized;
    }

    public Task<IReadOnlyList<RuleDefinition>> GetRulesAsync(string domain, Guid tenantId, CancellationToken cancellationToken = default)
    {
        // This mirrors the load-time skip of blank domains, so a blank domain always yields an
        // empty list.
        if (string.IsNullOrWhiteSpace(domain))
        {
            return Task.FromResult<IReadOnlyList<RuleDefinition>>(Array.Empty<RuleDefinition>());
        }

        var tenantKey = (domain.Trim(), tenantId);
        var defaultKey = (domain.Trim(), Guid.Empty);

        // A new list is built on every call, so callers can change the result without touching the
        // stored lists.
        var combined = new List<RuleDefinition>();
        // Defaults go first and the combined list is not sorted again. For example, a default rule
        // with priority 1 still comes before a tenant rule with priority 10.
        if (_rules.TryGetValue(defaultKey, out var defaults))
        {
            combined.AddRange(defaults);
        }

        if (_rules.TryGetValue(tenantKey, out var tenantRules))
        {
            combined.AddRange(tenantRules);
        }

        return Task.FromResult<IReadOnlyList<RuleDefinition>>(combined);
    }

    /// <summary>
    /// The comparer must be the one the dictionary was built with, or trimmed keys that differ only
    /// in case would not be found.
    /// </summary>
    private static readonly IEqualityComparer<(string Domain, Guid TenantId)> KeyComparer = new DomainTenantComparer();
}

/// <summary>
/// Equality and hashing both use ordinal ignore-case on the domain, so equal keys always hash
/// alike. A null domain hashes as an empty string.
/// </summary>
internal sealed class DomainTenantComparer : IEqualityComparer<(string Domain, Guid TenantId)>
{
    public bool Equals((string Domain, Guid TenantId) x, (string Domain, Guid TenantId) y)
    {
        return string.Equals(x.Domain, y.Domain, StringComparison.OrdinalIgnoreCase) && x.TenantId.Equals(y.TenantId);
    }

    public int GetHashCode((string Domain, Guid TenantId) obj)
    {
        return HashCode.Combine(StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Domain ?? string.Empty), obj.TenantId);
    }
}
