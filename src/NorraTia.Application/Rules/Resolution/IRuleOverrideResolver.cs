using Microsoft.Extensions.Logging;
using NorraTia.Application.Rules.Evaluation;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Rules.Resolution;

// RuleResolutionContext (the scope vector ScopeMatcher reads) stands once, in RuleResolutionContext.cs.

/// <summary>
/// Resolves the effective outcome of a rule across the scope override chain.
/// </summary>
public interface IRuleOverrideResolver
{
    /// <summary>
    /// Resolve the effective outcome for a rule under a scope context and evaluation context.
    /// Returns RuleResolverResult with the Outcome reflecting which composition step applied.
    /// </summary>
    Task<RuleResolverResult> ResolveAsync(
        SystemRule rule,
        RuleResolutionContext scopeContext,
        RuleEvaluationContext evaluationContext,
        CancellationToken ct = default);
}

/// <summary>
/// NoMatch is 0 and so the default outcome.
/// </summary>
public enum RuleResolverOutcome
{
    /// <summary>Rule did not match (no ThenResult). Engine continues; no override applied.</summary>
    NoMatch,

    /// <summary>OverrideType == Disable somewhere in chain; rule did not fire.</summary>
    Suppressed,

    /// <summary>At least one Override provided a weight or severity replacement.</summary>
    Composed
}
